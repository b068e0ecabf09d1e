// Stand-in for the X# runtime: XSharp.RT.Functions (arrays, type tests, conversions, numbers, codeblocks,
// errors, late binding, FWriteText). The work-area functions (VoDb*, DbCreate and the like) live in stubs/VO/.
using System;
using System.Globalization;
using System.Linq;

namespace XSharp.RT
{
    public static partial class Functions
    {
        // ---------------- arrays ----------------
        public static __Usual AAdd(__Array a, __Usual value) { a.Items.Add(value); return value; }

        public static __Array AClone(__Array a) =>
            a == null ? null : new __Array(a.Items.Select(u => u.Type == __UsualType.Array ? AClone((__Array)u) : u));

        public static __Array ACloneShallow(__Array a) => a == null ? null : new __Array(a.Items);

        public static __Array ADel(__Array a, uint dwPos)
        {
            if (dwPos >= 1 && dwPos <= a.Items.Count) { a.Items.RemoveAt((int)dwPos - 1); a.Items.Add(default); }
            return a;
        }

        public static __Array AIns(__Array a, uint dwPos)
        {
            if (dwPos >= 1 && dwPos <= a.Items.Count) { a.Items.Insert((int)dwPos - 1, default); a.Items.RemoveAt(a.Items.Count - 1); }
            return a;
        }

        public static __Array ASize(__Array a, uint dwLen)
        {
            while (a.Items.Count > dwLen) a.Items.RemoveAt(a.Items.Count - 1);
            while (a.Items.Count < dwLen) a.Items.Add(default);
            return a;
        }

        public static uint ALen(__Array a) => a == null ? 0u : (uint)a.Items.Count;

        // 0-based [first, last) range for the optional 1-based start and count
        private static (int, int) Range(__Array a, __Usual nStart, __Usual nCount)
        {
            int first = nStart.IsNil ? 0 : Math.Max(0, (int)nStart - 1);
            int last = nCount.IsNil ? a.Items.Count : Math.Min(a.Items.Count, first + Math.Max(0, (int)nCount));
            return (first, last);
        }

        public static __Array AFill(__Array a, __Usual value, __Usual nStart = default, __Usual nCount = default)
        {
            var (first, last) = Range(a, nStart, nCount);
            for (int i = first; i < last; i++) a.Items[i] = value;
            return a;
        }

        public static __Array AEval(__Array a, __Usual block, __Usual nStart = default, __Usual nCount = default)
        {
            var (first, last) = Range(a, nStart, nCount);
            for (int i = first; i < last; i++) Eval(block, a.Items[i], i + 1);
            return a;
        }

        public static __Array AEvalA(__Array a, __Usual block, __Usual nStart = default, __Usual nCount = default)
        {
            var (first, last) = Range(a, nStart, nCount);
            for (int i = first; i < last; i++) a.Items[i] = Eval(block, a.Items[i], i + 1);
            return a;
        }

        private static uint Scan(__Array a, __Usual value, __Usual nStart, __Usual nCount, bool lExact)
        {
            if (a == null) return 0;
            var (first, last) = Range(a, nStart, nCount);
            for (int i = first; i < last; i++)
            {
                __Usual u = a.Items[i];
                bool found = value.Type == __UsualType.Codeblock ? (bool)Eval(value, u, i + 1)
                    : lExact ? u == value : __Usual.__InexactEquals(u, value);
                if (found) return (uint)(i + 1);
            }
            return 0;
        }

        public static uint AScan(__Array a, __Usual value, __Usual nStart = default, __Usual nCount = default) => Scan(a, value, nStart, nCount, false);
        public static uint AScanExact(__Array a, __Usual value, __Usual nStart = default, __Usual nCount = default) => Scan(a, value, nStart, nCount, true);

        /// <summary>Sorts in place (merge sort); the block answers "x comes before y"; without a block ascending.</summary>
        public static __Array ASort(__Array a, __Usual nStart = default, __Usual nCount = default, __Usual block = default)
        {
            var (first, last) = Range(a, nStart, nCount);
            Func<__Usual, __Usual, bool> before = block.IsNil ? (x, y) => x <= y : (x, y) => (bool)Eval(block, x, y);
            var part = a.Items.GetRange(first, Math.Max(0, last - first)).ToArray();
            MergeSort(part, new __Usual[part.Length], 0, part.Length, before);
            for (int i = 0; i < part.Length; i++) a.Items[first + i] = part[i];
            return a;
        }

        private static void MergeSort(__Usual[] v, __Usual[] tmp, int lo, int hi, Func<__Usual, __Usual, bool> before)
        {
            if (hi - lo < 2) return;
            int mid = (lo + hi) / 2;
            MergeSort(v, tmp, lo, mid, before);
            MergeSort(v, tmp, mid, hi, before);
            int i = lo, j = mid, k = lo;
            while (i < mid && j < hi) tmp[k++] = before(v[j], v[i]) && !before(v[i], v[j]) ? v[j++] : v[i++];
            while (i < mid) tmp[k++] = v[i++];
            while (j < hi) tmp[k++] = v[j++];
            Array.Copy(tmp, lo, v, lo, hi - lo);
        }

        public static __Array ArrayCreate(__Usual dwElements) => new __Array(new __Usual[(int)dwElements]);

        public static __Array ArrayNew(params __Usual[] dims) => dims == null || dims.Length == 0 ? new __Array() : NewDim(dims, 0);

        private static __Array NewDim(__Usual[] dims, int level)
        {
            var a = ArrayCreate(dims[level]);
            if (level + 1 < dims.Length)
                for (int i = 0; i < a.Items.Count; i++) a.Items[i] = NewDim(dims, level + 1);
            return a;
        }

        // ---------------- type tests ----------------
        public static bool IsNil(__Usual u) => u.IsNil;
        public static bool IsString(__Usual u) => u.Type == __UsualType.String;
        public static bool IsNumeric(__Usual u) => u.IsNumeric;
        public static bool IsLong(__Usual u) => u.Type == __UsualType.Long;
        public static bool IsLogic(__Usual u) => u.Type == __UsualType.Logic;
        public static bool IsDate(__Usual u) => u.Type == __UsualType.Date;
        public static bool IsArray(__Usual u) => u.Type == __UsualType.Array;
        public static bool IsObject(__Usual u) => u.Type == __UsualType.Object;
        public static bool IsSymbol(__Usual u) => u.Type == __UsualType.Symbol;
        public static bool IsCodeBlock(__Usual u) => u.Type == __UsualType.Codeblock;
        public static uint UsualType(__Usual u) => (uint)u.Type;

        public static bool Empty(__Usual u)
        {
            switch (u.Type)
            {
                case __UsualType.Void: return true;
                case __UsualType.Logic: return !(bool)u.Value;
                case __UsualType.Long:
                case __UsualType.Float: return u.ToDouble() == 0;
                case __UsualType.String: return ((string)u.Value).Trim(' ', '\t', '\r', '\n').Length == 0;
                case __UsualType.Date: return ((__Date)u.Value).IsEmpty;
                case __UsualType.Array: return ((__Array)u.Value).Length == 0;
                case __UsualType.Symbol: return u.Value.ToString().Length == 0;
                case __UsualType.Ptr: return (IntPtr)u.Value == IntPtr.Zero;
                default: return u.Value == null;
            }
        }

        public static string ValType(__Usual u)
        {
            switch (u.Type)
            {
                case __UsualType.Long: case __UsualType.Float: return "N";
                case __UsualType.String: return "C";
                case __UsualType.Date: return "D";
                case __UsualType.Logic: return "L";
                case __UsualType.Array: return "A";
                case __UsualType.Object: return "O";
                case __UsualType.Codeblock: return "B";
                case __UsualType.Symbol: return "#";
                case __UsualType.Ptr: return "-";
                default: return "U";
            }
        }

        public static __Usual EmptyUsual(uint dwType)
        {
            switch ((__UsualType)dwType)
            {
                case __UsualType.String: return "";
                case __UsualType.Long: return 0;
                case __UsualType.Float: return new __Float(0);
                case __UsualType.Date: return __Date.NullDate();
                case __UsualType.Logic: return false;
                case __UsualType.Symbol: return default(__Symbol);
                case __UsualType.Ptr: return (__Usual)IntPtr.Zero;
                default: return __Usual._NIL;
            }
        }

        // ---------------- conversions, numbers, strings ----------------
        private const int DefaultDecimals = 2;

        public static string AsString(__Usual u)
        {
            switch (u.Type)
            {
                case __UsualType.Void: return "NIL";
                case __UsualType.String: case __UsualType.Symbol: return u.StringValue;
                case __UsualType.Logic: return (bool)u.Value ? ".T." : ".F.";
                case __UsualType.Long: case __UsualType.Float: return NTrim(u);
                case __UsualType.Codeblock: return "{|| ... }";
                case __UsualType.Object: return "{" + u.Value.GetType().Name + "}";
                default: return u.Value.ToString();
            }
        }

        public static string Str(__Usual n, __Usual nLen = default, __Usual nDec = default)
        {
            if (!n.IsNumeric) throw n.TypeError("numeric");
            var f = n.Type == __UsualType.Float ? (__Float)n.Value : new __Float(n.ToDouble(), -1, 0);
            // A FLOAT with a negative decimal count falls back to the fixed DefaultDecimals of 2
            // here, where X# uses the SET DECIMALS setting instead.
            int dec = !nDec.IsNil ? Math.Max(0, (int)nDec) : !nLen.IsNil ? 0 : f.Decimals >= 0 ? f.Decimals : DefaultDecimals;
            string s = Math.Round(f.Value, dec, MidpointRounding.AwayFromZero).ToString("F" + dec, CultureInfo.InvariantCulture);
            // Without nLen and a positive digit count, the width is a fixed 10 plus the decimal
            // places and the point. X# starts from the SET DIGITS setting instead of a fixed 10.
            int len = !nLen.IsNil ? (int)nLen : f.Digits > 0 ? f.Digits : Math.Max(10 + (dec > 0 ? dec + 1 : 0), s.Length);
            return s.Length > len ? new string('*', len) : s.PadLeft(len);
        }

        public static string NTrim(__Usual n) => n.Type == __UsualType.Long ? n.Value.ToString() : Str(n).Trim();

        public static string PadR(__Usual u, __Usual nLen, string cFill = " ")
        {
            string s = u.Type == __UsualType.String ? (string)u.Value : AsString(u);
            int len = (int)nLen;
            return s.Length >= len ? s.Substring(0, len) : s.PadRight(len, string.IsNullOrEmpty(cFill) ? ' ' : cFill[0]);
        }

        public static string DToS(__Date d) => d.IsEmpty ? "        " : d.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        public static __Usual Integer(__Usual n) => n.Type == __UsualType.Long ? n : (long)Math.Truncate(n.ToDouble());

        public static __Float FloatFormat(__Float f, int nLen, int nDec) => new __Float(f.Value, nLen, nDec);

        public static __Usual Abs(__Usual n) =>
            n.Type == __UsualType.Long ? (__Usual)Math.Abs((long)n.Value) : new __Float(Math.Abs(n.ToDouble()), -1, ((__Float)n).Decimals);

        public static __Float Pow(__Usual x, __Usual y) => new __Float(Math.Pow(x.ToDouble(), y.ToDouble()));

        public static __Float Frac(__Float f) => new __Float(f.Value - Math.Truncate(f.Value), -1, f.Decimals);

        public static __Usual Min(__Usual a, __Usual b) => b < a ? b : a;
        public static __Usual Max(__Usual a, __Usual b) => b > a ? b : a;
        public static bool Between(__Usual x, __Usual lo, __Usual hi) => x >= lo && x <= hi;
        public static bool InList(__Usual x, params __Usual[] list) => list.Any(u => __Usual.__InexactEquals(x, u));

        public static __Symbol String2Symbol(string c) => new __Symbol(c);
        public static string Symbol2String(__Symbol s) => s.ToString();

        /// <summary>String order under SET EXACT off (the only setting here): only as many characters as the
        /// right-hand string has are compared, so "B07" and "B" are equal.</summary>
        public static int __StringCompare(string a, string b) => Math.Sign(string.CompareOrdinal(a ?? "", 0, b ?? "", 0, (b ?? "").Length));

        // ---------------- codeblocks and errors ----------------
        [ThreadStatic] private static Codeblock oErrorBlock;

        /// <summary>The default error block raises the error, as the runtime's DefError does.</summary>
        private sealed class DefErrorBlock : Codeblock
        {
            public DefErrorBlock() : base(1) { }
            public override __Usual Eval(params __Usual[] args) => throw (args[0].Value as Exception ?? new Internal.WrappedException(args[0]));
        }

        /// <summary>Evaluates a codeblock (args padded with NIL / trimmed to its parameter count) or an object's Eval method.</summary>
        public static __Usual Eval(__Usual block, params __Usual[] args)
        {
            args ??= new __Usual[0];
            if (block.Type == __UsualType.Codeblock)
            {
                var cb = (Codeblock)block.Value;
                if (cb.PCount >= 0 && args.Length != cb.PCount) Array.Resize(ref args, cb.PCount);
                return cb.Eval(args);
            }
            if (block.Type == __UsualType.Object) return Send(block.Value, "Eval", args);
            throw new Error("Eval: codeblock expected, got " + ValType(block)) { GenCode = 33, FuncSym = "EVAL" };
        }

        public static __Usual ErrorBlock() => oErrorBlock ?? new DefErrorBlock();

        public static __Usual ErrorBlock(Codeblock cbNew)
        {
            __Usual uOld = oErrorBlock;
            oErrorBlock = cbNew;
            return uOld;
        }

        public static __Usual _Break(__Usual uValue) => throw new Internal.WrappedException(uValue);

        // ---------------- files ----------------
        public static uint FWriteText(IntPtr pHandle, __Usual cText)
        {
            // Text is always encoded as Latin-1 in this stub, whatever code page the runtime is
            // set to use.
            var bytes = System.Text.Encoding.Latin1.GetBytes(cText.IsNil ? "" : AsString(cText));
            if (!Core.Functions.Files.TryGetValue(pHandle, out var fs)) return 0;
            fs.Write(bytes, 0, bytes.Length);
            return (uint)bytes.Length;
        }
    }
}
