// Stand-in for the X# runtime's work-area functions (VoDb*, DbSeek, DbOrderInfo, OrdKeyVal, IndexOrd, RddName,
// DbCreate): each acts on the currently selected work area (see WorkArea.cs).
using VO;
using XSharp.RDD.Enums;

namespace XSharp.RT
{
    public static partial class Functions
    {
        private static WorkArea CurrentArea => WorkArea.Current;

        /// <summary>Selects area wNew and reports the one selected before.</summary>
        public static bool VoDbSelect(uint wNew, out uint wOld)
        {
            wOld = WorkArea.Selected;
            WorkArea.Selected = wNew;
            return true;
        }

        /// <summary>Selects area n (0: the first free one) and returns the selected area's number.</summary>
        public static uint VoDbSetSelect(int n)
        {
            if (n > 0) WorkArea.Selected = (uint)n;
            else if (n == 0) WorkArea.Selected = WorkArea.FreeNumber();
            return WorkArea.Selected;
        }

        public static bool VoDbGoTop() { CurrentArea?.GoTop(); return CurrentArea != null; }
        public static bool VoDbGoBottom() { CurrentArea?.GoBottom(); return CurrentArea != null; }
        public static bool VoDbGoto(__Usual uRecNo) { CurrentArea?.GoTo((int)uRecNo); return CurrentArea != null; }
        public static bool VoDbSkip(int n) { CurrentArea?.Skip(n); return CurrentArea != null; }
        public static uint VoDbRecno() => CurrentArea == null ? 0u : (uint)CurrentArea.RecNo;
        public static bool VoDbEof() => CurrentArea?.Eof ?? true;
        public static bool VoDbBof() => CurrentArea?.Bof ?? true;
        public static bool VoDbDeleted() => CurrentArea?.Deleted ?? false;
        public static bool VoDbFound() => CurrentArea?.Found ?? false;

        /// <summary>Seeks in the active order; the result tells whether the seek ran, VoDbFound whether it found.</summary>
        public static bool VoDbSeek(__Usual uKey, bool lSoft, bool lLast = false)
        {
            CurrentArea?.Seek(uKey, lSoft, lLast);
            return CurrentArea != null;
        }

        public static bool DbSeek(__Usual uKey, bool lSoft = false, bool lLast = false) => CurrentArea != null && CurrentArea.Seek(uKey, lSoft, lLast);

        /// <summary>Order information (1 FOR, 2 key, 3 key position, 5 name, 6 number, 22 descending, 26 key count,
        /// 38 key value, 39/40 scope top/bottom (set when uValue is given), 41/42 clear them, 44 order count);
        /// uOrder NIL or 0 is the active order. The result comes back through uValue.</summary>
        public static bool VoDbOrderInfo(uint kInfo, string cBag, __Usual uOrder, ref __Usual uValue)
        {
            if (CurrentArea == null) return false;
            // cBag is ignored in this stub, so uOrder alone picks the order; in X# cBag names the
            // order bag that the order is looked up in.
            uValue = CurrentArea.OrderInfo(kInfo, uOrder, uValue);
            return true;
        }

        /// <summary>DbOrderInfo(kInfo [, cBag [, uOrder [, uValue]]]).</summary>
        public static __Usual DbOrderInfo(params __Usual[] args)
        {
            __Usual uValue = args.Length > 3 ? args[3] : __Usual._NIL;
            VoDbOrderInfo((uint)args[0], args.Length > 1 && IsString(args[1]) ? (string)args[1] : "", args.Length > 2 ? args[2] : __Usual._NIL, ref uValue);
            return uValue;
        }

        public static __Usual OrdKeyVal() => CurrentArea == null ? __Usual._NIL : CurrentArea.OrderInfo((uint)DbOrder_Info.DBOI_KEYVAL, __Usual._NIL, __Usual._NIL);
        public static uint IndexOrd() => CurrentArea == null ? 0u : (uint)CurrentArea.Order;
        public static string RddName() => CurrentArea?.Driver ?? "DBFNTX";

        /// <summary>Creates an empty .dbf (".dbf" added when the name has no extension) from rows {name, type, len, dec}.</summary>
        public static bool DbCreate(__Usual cFile, __Usual aStruct, params __Usual[] aRest)
        {
            // The driver and the other trailing arguments in aRest are ignored, and the result is
            // always true, unlike X#, which creates the table with the given driver.
            WorkArea.Create(WorkArea.DbfPath(cFile), (__Array)aStruct);
            return true;
        }

        /// <summary>For the macro evaluator: a bare name is a field of the current work area.</summary>
        internal static bool __FieldGetCurrentArea(string cName, out __Usual uValue)
        {
            WorkArea a = CurrentArea;
            int i = a == null ? -1 : a.FieldIndex(cName);
            uValue = i < 0 ? __Usual._NIL : a.GetValue(i);
            return i >= 0;
        }
    }
}
