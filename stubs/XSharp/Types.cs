// Stand-in for the X# runtime: __Array, __Symbol, __Date, __Float, Codeblock, Error, IIndexer, WrappedException,
// CompilerServices, ClipperCallingConventionAttribute and the DbOrder_Info numbers.
using System;
using System.Collections.Generic;

namespace XSharp
{
    public interface IIndexer
    {
        __Usual this[int index] { get; set; }
        __Usual this[params int[] indices] { get; set; }
    }

    /// <summary>A VO array: a list of usuals; C# indexers are 0-based and descend into nested arrays.</summary>
    public class __Array : IIndexer, IEnumerable<__Usual>
    {
        internal readonly List<__Usual> Items;

        public __Array() { Items = new List<__Usual>(); }
        public __Array(__Usual[] elements) { Items = new List<__Usual>(elements ?? new __Usual[0]); }
        internal __Array(IEnumerable<__Usual> elements) { Items = new List<__Usual>(elements); }

        public int Length => Items.Count;

        public __Usual this[int index]
        {
            get { Check(index); return Items[index]; }
            set { Check(index); Items[index] = value; }
        }

        public __Usual this[params int[] indices]
        {
            get { __Usual u = this[indices[0]]; for (int i = 1; i < indices.Length; i++) u = u[indices[i]]; return u; }
            set
            {
                __Array a = this;
                for (int i = 0; i < indices.Length - 1; i++) a = (__Array)a[indices[i]];
                a[indices[indices.Length - 1]] = value;
            }
        }

        private void Check(int index)
        {
            if (index < 0 || index >= Items.Count)
                throw new Error("Array index " + (index + 1) + " out of range 1.." + Items.Count) { GenCode = 36 };
        }

        public IEnumerator<__Usual> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Items.GetEnumerator();
        public override string ToString() => "{[" + Items.Count + "]}";
    }

    /// <summary>A VO symbol: an upper-cased name compared without case.</summary>
    public struct __Symbol : IEquatable<__Symbol>
    {
        private readonly string _name;
        public __Symbol(string name) { _name = name?.ToUpperInvariant(); }

        public override string ToString() => _name ?? "";
        public bool Equals(__Symbol other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is __Symbol s && Equals(s);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(__Symbol a, __Symbol b) => a.Equals(b);
        public static bool operator !=(__Symbol a, __Symbol b) => !a.Equals(b);
        public static explicit operator string(__Symbol s) => s._name;
        public static explicit operator __Symbol(string s) => new __Symbol(s);
    }

    /// <summary>A VO date; default is the null date.</summary>
    public struct __Date : IComparable<__Date>
    {
        private readonly DateTime _date;   // DateTime.MinValue = null date
        public __Date(DateTime d) { _date = d.Date; }
        public __Date(int year, int month, int day) { _date = new DateTime(year, month, day); }

        public static __Date NullDate() => default;
        public bool IsEmpty => _date == DateTime.MinValue;
        public DateTime Value => _date;
        public int Year => _date.Year;
        public int Month => _date.Month;
        public int Day => _date.Day;

        public int CompareTo(__Date other) => _date.CompareTo(other._date);
        public override bool Equals(object obj) => obj is __Date d && d._date == _date;
        public override int GetHashCode() => _date.GetHashCode();
        /// <summary>
        /// Dates always print as month/day/year here, and the null date prints as a fixed blank
        /// picture. X# instead follows the runtime's current date format setting.
        /// </summary>
        public override string ToString() => IsEmpty ? "  /  /    " : _date.ToString("MM'/'dd'/'yyyy");

        public static __Date operator +(__Date d, int days) => d.IsEmpty ? d : new __Date(d._date.AddDays(days));
        public static __Date operator -(__Date d, int days) => d.IsEmpty ? d : new __Date(d._date.AddDays(-days));
        public static int operator -(__Date a, __Date b) => (int)(a._date - b._date).TotalDays;
        public static bool operator ==(__Date a, __Date b) => a._date == b._date;
        public static bool operator !=(__Date a, __Date b) => a._date != b._date;
        public static bool operator <(__Date a, __Date b) => a._date < b._date;
        public static bool operator >(__Date a, __Date b) => a._date > b._date;
        public static bool operator <=(__Date a, __Date b) => a._date <= b._date;
        public static bool operator >=(__Date a, __Date b) => a._date >= b._date;
    }

    /// <summary>A VO float: a double with display width and decimals (-1 = default).</summary>
    public struct __Float
    {
        public readonly double Value;
        private readonly int _digits, _decimals;   // stored +1 so default(__Float) means "not set"

        public __Float(double value, int digits = -1, int decimals = -1) { Value = value; _digits = digits + 1; _decimals = decimals + 1; }

        public int Digits => _digits - 1;
        public int Decimals => _decimals - 1;

        public override string ToString() => RT.Functions.NTrim(this);
        public override bool Equals(object obj) => obj is __Float f && f.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();

        private static int Dec(__Float a, __Float b) => Math.Max(a.Decimals, b.Decimals);
        public static explicit operator __Float(int v) => new __Float(v, -1, 0);
        public static explicit operator __Float(double v) => new __Float(v);
        public static explicit operator double(__Float f) => f.Value;
        public static __Float operator +(__Float a, __Float b) => new __Float(a.Value + b.Value, -1, Dec(a, b));
        public static __Float operator -(__Float a, __Float b) => new __Float(a.Value - b.Value, -1, Dec(a, b));
        public static __Float operator *(__Float a, __Float b) => new __Float(a.Value * b.Value, -1, Dec(a, b));
        public static __Float operator /(__Float a, __Float b) => new __Float(a.Value / b.Value, -1, Dec(a, b));
        public static __Float operator -(__Float a) => new __Float(-a.Value, a.Digits, a.Decimals);
        public static bool operator ==(__Float a, __Float b) => a.Value == b.Value;
        public static bool operator !=(__Float a, __Float b) => a.Value != b.Value;
        public static bool operator <(__Float a, __Float b) => a.Value < b.Value;
        public static bool operator >(__Float a, __Float b) => a.Value > b.Value;
        public static bool operator <=(__Float a, __Float b) => a.Value <= b.Value;
        public static bool operator >=(__Float a, __Float b) => a.Value >= b.Value;
    }

    /// <summary>Base of every codeblock: Eval receives the arguments; Functions.Eval pads/trims them to PCount.</summary>
    public abstract class Codeblock
    {
        private readonly int _pCount;
        protected Codeblock(int pCount) { _pCount = pCount; }
        public int PCount => _pCount;
        public abstract __Usual Eval(params __Usual[] args);
        public override string ToString() => "{|...| ...}";
    }

    /// <summary>The runtime's error object.</summary>
    public class Error : Exception
    {
        public Error() { }
        public Error(string description) { Description = description; }
        public Error(string description, Exception inner) : base(description, inner) { Description = description; }

        public uint GenCode { get; set; }
        public uint OSCode { get; set; }
        public uint SubCode { get; set; }
        public string SubSystem { get; set; } = "BASE";
        public string FuncSym { get; set; }
        public string CallFuncSym { get; set; }
        public string Description { get; set; }
        public object MethodSelf { get; set; }
        public override string Message => Description ?? base.Message;

        public static Error WrapRawException(Exception e) =>
            e as Error ?? new Error(e.Message, e) { GenCode = 1, SubSystem = e.GetType().Name };
    }
}

namespace XSharp.Internal
{
    /// <summary>Carries the value thrown by _Break / BREAK.</summary>
    public class WrappedException : Exception
    {
        public WrappedException(__Usual value) : base("BREAK") { Value = value; }
        public WrappedException(object value) : this(new __Usual(value)) { }
        public __Usual Value { get; set; }
    }

    public static class CompilerServices
    {
        /// <summary>
        /// Entering and leaving BEGIN SEQUENCE does nothing in this stub. X# itself keeps count of
        /// how deeply BEGIN SEQUENCE blocks are nested.
        /// </summary>
        public static void EnterBeginSequence() { }
        public static void ExitBeginSequence() { }
    }

    /// <summary>Marks a method taking `params __Usual[]` with the names of its CLIPPER parameters.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public sealed class ClipperCallingConventionAttribute : Attribute
    {
        public ClipperCallingConventionAttribute(string[] parameterNames) { ParameterNames = parameterNames; }
        public string[] ParameterNames { get; }
    }
}

namespace XSharp.RDD.Enums
{
    public enum DbOrder_Info
    {
        DBOI_CONDITION = 1, DBOI_EXPRESSION = 2, DBOI_POSITION = 3, DBOI_RECNO = 4, DBOI_NAME = 5, DBOI_NUMBER = 6,
        DBOI_BAGNAME = 7, DBOI_BAGEXT = 8, DBOI_FULLPATH = 20, DBOI_KEYTYPE = 24, DBOI_KEYSIZE = 25, DBOI_KEYCOUNT = 26,
        DBOI_SETCODEBLOCK = 27, DBOI_KEYDEC = 28, DBOI_HPLOCKING = 29, DBOI_LOCKOFFSET = 35, DBOI_KEYVAL = 38,
        DBOI_SCOPETOP = 39, DBOI_SCOPEBOTTOM = 40, DBOI_SCOPETOPCLEAR = 41, DBOI_SCOPEBOTTOMCLEAR = 42, DBOI_CUSTOM = 45
    }
}
