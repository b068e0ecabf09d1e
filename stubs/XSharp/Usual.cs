// Stand-in for the X# runtime: __Usual, the tagged value of the VO dialect, and __UsualType (its type codes).
using System;

namespace XSharp
{
    /// <summary>
    /// Only a subset of the X# runtime's type codes: that runtime also has codes such as Int64,
    /// Decimal and DateTime, none of which this stub produces, and here every integer type becomes
    /// Long.
    /// </summary>
    public enum __UsualType : uint
    {
        Void = 0, Long = 1, Date = 2, Float = 3, Array = 5, Object = 6, String = 7, Logic = 8,
        Codeblock = 9, Symbol = 10, Ptr = 18
    }

    public struct __Usual : IIndexer
    {
        private readonly __UsualType _type;
        private readonly object _value;

        public static readonly __Usual _NIL = default;

        private __Usual(__UsualType type, object value) { _type = type; _value = value; }

        public __Usual(object o)
        {
            switch (o)
            {
                case null: this = default; break;
                case __Usual u: this = u; break;
                case bool: _type = __UsualType.Logic; _value = o; break;
                case int or uint or long or short or ushort or byte or sbyte or ulong:
                    _type = __UsualType.Long; _value = Convert.ToInt64(o); break;
                case double d: _type = __UsualType.Float; _value = new __Float(d); break;
                case float f: _type = __UsualType.Float; _value = new __Float(f); break;
                case decimal m: _type = __UsualType.Float; _value = new __Float((double)m); break;
                case __Float: _type = __UsualType.Float; _value = o; break;
                case string: _type = __UsualType.String; _value = o; break;
                case __Date: _type = __UsualType.Date; _value = o; break;
                case __Symbol: _type = __UsualType.Symbol; _value = o; break;
                case __Array: _type = __UsualType.Array; _value = o; break;
                case Codeblock: _type = __UsualType.Codeblock; _value = o; break;
                case IntPtr: _type = __UsualType.Ptr; _value = o; break;
                default: _type = __UsualType.Object; _value = o; break;
            }
        }

        public __UsualType Type => _type;
        public bool IsNil => _type == __UsualType.Void;
        public bool IsNumeric => _type == __UsualType.Long || _type == __UsualType.Float;
        internal object Value => _value;
        internal long LongValue => _type == __UsualType.Long ? (long)_value : (long)ToDouble();
        internal string StringValue => _type == __UsualType.Symbol ? ((__Symbol)_value).ToString() : _value as string;

        internal double ToDouble()
        {
            switch (_type)
            {
                case __UsualType.Void: return 0;
                case __UsualType.Long: return (long)_value;
                case __UsualType.Float: return ((__Float)_value).Value;
                case __UsualType.Ptr: return ((IntPtr)_value).ToInt64();
                default: throw TypeError("numeric");
            }
        }

        internal Error TypeError(string wanted) =>
            new Error("Data type error: " + wanted + " expected, got " + RT.Functions.ValType(this)) { GenCode = 33 };

        public static object ToObject(__Usual u) => u._value;

        public override string ToString() => RT.Functions.AsString(this);
        public override bool Equals(object obj) => obj is __Usual u ? ExactEquals(this, u) : ExactEquals(this, new __Usual(obj));
        public override int GetHashCode() => _value == null ? 0 : IsNumeric ? ToDouble().GetHashCode() : _value.GetHashCode();

        // ---- comparisons ----
        private static bool ExactEquals(__Usual a, __Usual b)
        {
            if (a.IsNil || b.IsNil) return a.IsNil && b.IsNil;
            if (a.IsNumeric && b.IsNumeric)
                return a._type == __UsualType.Long && b._type == __UsualType.Long ? (long)a._value == (long)b._value : a.ToDouble() == b.ToDouble();
            if (IsText(a) && IsText(b))
                return a._type == b._type ? string.Equals(a.StringValue, b.StringValue, StringComparison.Ordinal)
                    : string.Equals(a.StringValue, b.StringValue, StringComparison.OrdinalIgnoreCase);
            if (a._type != b._type) return false;
            if (a._type == __UsualType.Logic || a._type == __UsualType.Date || a._type == __UsualType.Ptr) return a._value.Equals(b._value);
            return ReferenceEquals(a._value, b._value);
        }

        private static bool IsText(__Usual u) => u._type == __UsualType.String || u._type == __UsualType.Symbol;

        public static bool __InexactEquals(__Usual a, __Usual b)
        {
            // Always a prefix test, as with SET EXACT off; the X# runtime's inexact string
            // comparison honours SetExact().
            if (a._type == __UsualType.String && b._type == __UsualType.String)
                return ((string)a._value).StartsWith((string)b._value, StringComparison.Ordinal);
            return ExactEquals(a, b);
        }

        public static bool __InexactNotEquals(__Usual a, __Usual b) => !__InexactEquals(a, b);

        internal static int Compare(__Usual a, __Usual b)
        {
            if (a.IsNil || b.IsNil) return (a.IsNil ? 0 : 1) - (b.IsNil ? 0 : 1);
            if (a.IsNumeric && b.IsNumeric) return a.ToDouble().CompareTo(b.ToDouble());
            if (IsText(a) && IsText(b)) return RT.Functions.__StringCompare(a.StringValue, b.StringValue);
            if (a._type != b._type) throw new Error("Data type mismatch in comparison: " + RT.Functions.ValType(a) + " and " + RT.Functions.ValType(b)) { GenCode = 33 };
            switch (a._type)
            {
                case __UsualType.Logic: return ((bool)a._value).CompareTo((bool)b._value);
                case __UsualType.Date: return ((__Date)a._value).CompareTo((__Date)b._value);
                case __UsualType.Ptr: return ((IntPtr)a._value).ToInt64().CompareTo(((IntPtr)b._value).ToInt64());
                default: throw new Error("Values of type " + RT.Functions.ValType(a) + " cannot be ordered") { GenCode = 33 };
            }
        }

        public static bool operator ==(__Usual a, __Usual b) => ExactEquals(a, b);
        public static bool operator !=(__Usual a, __Usual b) => !ExactEquals(a, b);
        public static bool operator <(__Usual a, __Usual b) => Compare(a, b) < 0;
        public static bool operator >(__Usual a, __Usual b) => Compare(a, b) > 0;
        public static bool operator <=(__Usual a, __Usual b) => Compare(a, b) <= 0;
        public static bool operator >=(__Usual a, __Usual b) => Compare(a, b) >= 0;

        // ---- arithmetic ----
        private static __Usual Num(__Usual a, __Usual b, double r, long? exact)
        {
            if (exact.HasValue && a._type == __UsualType.Long && b._type == __UsualType.Long) return exact.Value;
            int decA = a._type == __UsualType.Float ? ((__Float)a._value).Decimals : -1;
            int decB = b._type == __UsualType.Float ? ((__Float)b._value).Decimals : -1;
            return new __Float(r, -1, Math.Max(decA, decB));
        }

        public static __Usual operator +(__Usual a, __Usual b)
        {
            if (a._type == __UsualType.String && b._type == __UsualType.String) return (string)a._value + (string)b._value;
            if (a._type == __UsualType.Date && b.IsNumeric) return (__Date)a._value + (int)b.LongValue;
            if (b._type == __UsualType.Date && a.IsNumeric) return (__Date)b._value + (int)a.LongValue;
            if (!a.IsNumeric || !b.IsNumeric) throw new Error("Cannot add " + RT.Functions.ValType(a) + " and " + RT.Functions.ValType(b)) { GenCode = 33 };
            return Num(a, b, a.ToDouble() + b.ToDouble(), a._type == __UsualType.Long && b._type == __UsualType.Long ? (long)a._value + (long)b._value : null);
        }

        public static __Usual operator -(__Usual a, __Usual b)
        {
            if (a._type == __UsualType.Date && b._type == __UsualType.Date) return (__Date)a._value - (__Date)b._value;
            if (a._type == __UsualType.Date && b.IsNumeric) return (__Date)a._value - (int)b.LongValue;
            if (!a.IsNumeric || !b.IsNumeric) throw new Error("Cannot subtract " + RT.Functions.ValType(b) + " from " + RT.Functions.ValType(a)) { GenCode = 33 };
            return Num(a, b, a.ToDouble() - b.ToDouble(), a._type == __UsualType.Long && b._type == __UsualType.Long ? (long)a._value - (long)b._value : null);
        }

        public static __Usual operator *(__Usual a, __Usual b) =>
            Num(a, b, a.ToDouble() * b.ToDouble(), a._type == __UsualType.Long && b._type == __UsualType.Long ? (long)a._value * (long)b._value : null);

        public static __Usual operator /(__Usual a, __Usual b)
        {
            if (b.ToDouble() == 0) throw new Error("Division by zero") { GenCode = 5 };
            long? exact = a._type == __UsualType.Long && b._type == __UsualType.Long && (long)a._value % (long)b._value == 0 ? (long)a._value / (long)b._value : null;
            return Num(a, b, a.ToDouble() / b.ToDouble(), exact);
        }

        public static __Usual operator %(__Usual a, __Usual b)
        {
            if (b.ToDouble() == 0) throw new Error("Division by zero") { GenCode = 5 };
            return Num(a, b, a.ToDouble() % b.ToDouble(), a._type == __UsualType.Long && b._type == __UsualType.Long ? (long)a._value % (long)b._value : null);
        }

        public static __Usual operator -(__Usual a) => a._type == __UsualType.Long ? -(long)a._value : Num(a, a, -a.ToDouble(), null);
        public static __Usual operator +(__Usual a) => a;
        public static __Usual operator ++(__Usual a) => a + 1;
        public static __Usual operator --(__Usual a) => a - 1;

        public static bool operator !(__Usual a)
        {
            if (a._type != __UsualType.Logic) throw a.TypeError("logic");
            return !(bool)a._value;
        }

        // ---- conversions to __Usual ----
        public static implicit operator __Usual(bool v) => new __Usual(__UsualType.Logic, v);
        public static implicit operator __Usual(int v) => new __Usual(__UsualType.Long, (long)v);
        public static implicit operator __Usual(uint v) => new __Usual(__UsualType.Long, (long)v);
        public static implicit operator __Usual(long v) => new __Usual(__UsualType.Long, v);
        public static implicit operator __Usual(byte v) => new __Usual(__UsualType.Long, (long)v);
        public static implicit operator __Usual(double v) => new __Usual(__UsualType.Float, new __Float(v));
        public static implicit operator __Usual(__Float v) => new __Usual(__UsualType.Float, v);
        public static implicit operator __Usual(string v) => new __Usual(v);
        public static implicit operator __Usual(__Array v) => new __Usual(v);
        public static implicit operator __Usual(__Symbol v) => new __Usual(__UsualType.Symbol, v);
        public static implicit operator __Usual(__Date v) => new __Usual(__UsualType.Date, v);
        public static implicit operator __Usual(Codeblock v) => new __Usual(v);
        public static implicit operator __Usual(Exception v) => new __Usual(v);
        public static explicit operator __Usual(IntPtr v) => new __Usual(__UsualType.Ptr, v);

        // ---- conversions from __Usual ----
        public static implicit operator bool(__Usual u)
        {
            if (u._type == __UsualType.Logic) return (bool)u._value;
            if (u.IsNil) return false;
            throw u.TypeError("logic");
        }

        public static explicit operator long(__Usual u) => u.IsNil ? 0 : u.LongValue;
        public static explicit operator int(__Usual u) => (int)(long)u;
        public static explicit operator uint(__Usual u) => (uint)(long)u;
        public static explicit operator double(__Usual u) => u.ToDouble();

        public static explicit operator __Float(__Usual u) =>
            u._type == __UsualType.Float ? (__Float)u._value : new __Float(u.ToDouble(), -1, u._type == __UsualType.Long ? 0 : -1);

        public static explicit operator string(__Usual u)
        {
            if (u.IsNil || IsText(u)) return u.StringValue;
            throw u.TypeError("string");
        }

        public static explicit operator __Date(__Usual u)
        {
            if (u._type == __UsualType.Date) return (__Date)u._value;
            if (u.IsNil) return default;
            throw u.TypeError("date");
        }

        public static explicit operator __Symbol(__Usual u)
        {
            if (u._type == __UsualType.Symbol) return (__Symbol)u._value;
            if (u._type == __UsualType.String) return new __Symbol((string)u._value);
            if (u.IsNil) return default;
            throw u.TypeError("symbol");
        }

        public static explicit operator __Array(__Usual u)
        {
            if (u._type == __UsualType.Array || u.IsNil) return (__Array)u._value;
            throw u.TypeError("array");
        }

        public static explicit operator Codeblock(__Usual u)
        {
            if (u._type == __UsualType.Codeblock || u.IsNil) return (Codeblock)u._value;
            throw u.TypeError("codeblock");
        }

        public static explicit operator IntPtr(__Usual u) =>
            u._type == __UsualType.Ptr ? (IntPtr)u._value : new IntPtr(u.IsNil ? 0 : u.LongValue);

        // ---- array access ----
        private __Array Arr => _type == __UsualType.Array ? (__Array)_value : throw TypeError("array");

        public __Usual this[int index] { get => Arr[index]; set => Arr[index] = value; }
        public __Usual this[params int[] indices] { get => Arr[indices]; set => Arr[indices] = value; }
    }
}
