// Stand-in for the X# runtime: late-bound access (IVarGet, IVarPut, Send, __InternalSend, ASend, IsMethod,
// IsInstanceOf, IsInstanceOfUsual, ClassName) by reflection, with names compared without case.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace XSharp.RT
{
    public static partial class Functions
    {
        private const BindingFlags Inst = BindingFlags.Public | BindingFlags.Instance;

        private static object Target(object o) => o is __Usual u ? __Usual.ToObject(u) : o;

        private static int Depth(Type t) { int n = 0; for (; t != null; t = t.BaseType) n++; return n; }

        private static bool Named(MemberInfo m, string name) => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase);

        private static MemberInfo Field(Type t, string name) =>
            t.GetProperties(Inst).Where(p => Named(p, name) && p.GetIndexParameters().Length == 0).Cast<MemberInfo>()
             .Concat(t.GetFields(Inst).Where(f => Named(f, name)))
             .OrderByDescending(m => Depth(m.DeclaringType)).FirstOrDefault();

        private static Error NoTarget(string name) => new Error("Late bound access to " + name + " on NIL") { GenCode = 14, FuncSym = name };

        public static __Usual IVarGet(object o, string cName)
        {
            o = Target(o) ?? throw NoTarget(cName);
            switch (Field(o.GetType(), cName))
            {
                case PropertyInfo p when p.CanRead: return new __Usual(Call(() => p.GetValue(o)));
                case FieldInfo f: return new __Usual(f.GetValue(o));
            }
            if (IsMethod(o, "NoIVarGet")) return Send(o, "NoIVarGet", new __Symbol(cName));
            throw new Error("No exported variable " + cName.ToUpperInvariant() + " in class " + o.GetType().Name) { GenCode = 16, FuncSym = cName };
        }

        public static __Usual IVarPut(object o, string cName, __Usual uValue)
        {
            o = Target(o) ?? throw NoTarget(cName);
            switch (Field(o.GetType(), cName))
            {
                case PropertyInfo p when p.CanWrite: Call(() => { p.SetValue(o, ToType(uValue, p.PropertyType)); return null; }); return uValue;
                case FieldInfo f: f.SetValue(o, ToType(uValue, f.FieldType)); return uValue;
            }
            if (IsMethod(o, "NoIVarPut")) return Send(o, "NoIVarPut", new __Symbol(cName), uValue);
            throw new Error("No exported variable " + cName.ToUpperInvariant() + " in class " + o.GetType().Name) { GenCode = 16, FuncSym = cName };
        }

        public static __Usual Send(object o, string cMethod, params __Usual[] args)
        {
            o = Target(o) ?? throw NoTarget(cMethod);
            // A name with no matching method raises an error in this stub, which only falls back
            // to a field when no arguments are given; VO and X# classes can instead answer through
            // a NoMethod method.
            var methods = o.GetType().GetMethods(Inst).Where(m => Named(m, cMethod)).OrderByDescending(m => Depth(m.DeclaringType));
            if (!methods.Any() && (args == null || args.Length == 0) && Field(o.GetType(), cMethod) != null) return IVarGet(o, cMethod);
            return Invoke(methods, o, args ?? new __Usual[0], cMethod);
        }

        public static __Usual __InternalSend(object o, string cMethod, params __Usual[] args) => Send(o, cMethod, args);

        public static __Array ASend(__Array a, string cMethod, params __Usual[] args)
        {
            foreach (var u in a.Items.ToArray()) Send(u, cMethod, args);
            return a;
        }

        public static bool IsMethod(object o, string cMethod) =>
            (o = Target(o)) != null && o.GetType().GetMethods(Inst).Any(m => Named(m, cMethod));

        public static bool IsInstanceOf(object o, string cClassName)
        {
            for (var t = Target(o)?.GetType(); t != null; t = t.BaseType)
                if (Named(t, cClassName)) return true;
            return false;
        }

        public static bool IsInstanceOfUsual(__Usual u, string cClassName) => u.Type == __UsualType.Object && IsInstanceOf(u.Value, cClassName);

        public static __Symbol ClassName(object o) => new __Symbol(Target(o)?.GetType().Name ?? "");

        // ---- invocation helpers (also used by the macro evaluator for function calls) ----
        private static object Call(Func<object> f)
        {
            try { return f(); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        internal static __Usual Invoke(IEnumerable<MethodInfo> candidates, object target, __Usual[] args, string name)
        {
            Exception last = null;
            foreach (var m in candidates.OrderBy(m => m.GetParameters().Length == args.Length ? 0 : 1))
            {
                object[] values;
                try { values = Bind(m, args); }
                catch (Exception e) when (e is InvalidCastException || e is Error || e is FormatException || e is OverflowException) { last = e; continue; }
                if (values == null) continue;
                var result = Call(() => m.Invoke(target, values));
                return m.ReturnType == typeof(void) ? __Usual._NIL : new __Usual(result);
            }
            throw new Error("No matching method or function " + name.ToUpperInvariant() + (target == null ? "" : " in class " + target.GetType().Name)
                + (last == null ? "" : ": " + last.Message)) { GenCode = 15, FuncSym = name };
        }

        private static object[] Bind(MethodInfo m, __Usual[] args)
        {
            var ps = m.GetParameters();
            if (ps.Any(p => p.ParameterType.IsByRef)) return null;
            bool isParams = ps.Length > 0 && ps[ps.Length - 1].IsDefined(typeof(ParamArrayAttribute));
            int nFixed = isParams ? ps.Length - 1 : ps.Length;
            if (!isParams && args.Length > ps.Length) return null;
            var values = new object[ps.Length];
            for (int i = 0; i < nFixed; i++)
            {
                var t = ps[i].ParameterType;
                if (i < args.Length) values[i] = ToType(args[i], t);
                else if (ps[i].HasDefaultValue && ps[i].DefaultValue != null) values[i] = ps[i].DefaultValue;
                else if (ps[i].HasDefaultValue || t == typeof(__Usual)) values[i] = t.IsValueType ? Activator.CreateInstance(t) : null;
                else return null;
            }
            if (isParams)
            {
                var elem = ps[nFixed].ParameterType.GetElementType();
                var rest = Array.CreateInstance(elem, Math.Max(0, args.Length - nFixed));
                for (int i = 0; i < rest.Length; i++) rest.SetValue(ToType(args[nFixed + i], elem), i);
                values[nFixed] = rest;
            }
            return values;
        }

        /// <summary>Converts a usual to a typed parameter / property value.</summary>
        internal static object ToType(__Usual u, Type t)
        {
            if (t == typeof(__Usual)) return u;
            if (t == typeof(object)) return __Usual.ToObject(u);
            if (t == typeof(string)) return u.Type == __UsualType.String || u.Type == __UsualType.Symbol || u.IsNil ? (string)u : AsString(u);
            if (t == typeof(bool)) return (bool)u;
            if (t == typeof(__Float)) return (__Float)u;
            if (t == typeof(__Date)) return (__Date)u;
            if (t == typeof(__Symbol)) return (__Symbol)u;
            if (t == typeof(__Array)) return (__Array)u;
            if (t == typeof(IntPtr)) return (IntPtr)u;
            if (t.IsEnum) return Enum.ToObject(t, (long)u);
            if (t.IsPrimitive || t == typeof(decimal))
                return u.Type == __UsualType.Float ? Convert.ChangeType(u.ToDouble(), t) : Convert.ChangeType((long)u, t);
            var o = __Usual.ToObject(u);
            if (o == null || t.IsInstanceOfType(o)) return o;
            throw new InvalidCastException("Cannot convert " + ValType(u) + " to " + t.Name);
        }
    }
}
