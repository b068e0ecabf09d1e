/*
 * Extends the VO DbServer with a record filter, a selective relation, relations to children that
 * are not DbServers, and a buffered record state. A record filter is a list of record numbers that
 * are either the only ones shown or the ones hidden. While a filter is set, GoTop, GoBottom, GoTo,
 * Locate and ClearIndex go through __RecordFilterMove to their RecordFilter* methods. The filter
 * keeps a {recno, key} list per order in auRecordFilterOrder; each list is built when first needed
 * and dropped by RecordFlush after a buffered write touched that order. Most methods select this
 * server's work area with VoDbSelect, work through VoDb* calls, and restore the earlier area with
 * bdbRestoreSelect. A selection restricts the rows to a parent's key value and is reflected in BoF
 * and EoF.
 */
using System;
using XSharp;
using XSharp.Internal;
using static XSharp.RT.Functions;
using static solreTor_bServer.Functions;
using XSharp.RDD.Enums;

namespace solreTor.bServer
{
    public partial class bDBServer : VO.DbServer
    {
        protected __Array aiRecordFilter;             // record numbers of the record filter; null: no record filter
        protected int iRecordFilterMode;              // DBRFM_INCLUDE: only the listed records, DBRFM_EXCLUDE: all but them
        protected __Array auRecordFilterOrder;        // per order: NIL until built, then {recno, key} rows sorted as the order
        protected __Array auRecordFilterOrderChange;  // {iOrder, iRecNo, #UPDATE|#CREATE} waiting for RecordFlush()
        protected int iRecordFilterLastRecNo;         // the record before a filtered Seek, Skip, SetIndex or SetOrder
        protected bDSSelection oSelection;            // selective relation to a parent
        protected __Usual uSBSkip;                    // skip block {|oServer, n| ...}
        protected bool skipAtBof;                     // the last skip stopped at the beginning
        protected __Array auRelation;                 // {child, expression, block} of children that are no DbServer
        protected __Array auProperty;                 // {symProperty, uValue}
        protected __Array auRecordInfo;               // record state, DBR_* items

        public bDBServer(params __Usual[] args) : base(args)
        {
            // After the base constructor runs, the record filter, selection and skip block start
            // unset. RecordInfo(DBRI_INITIALIZE) creates auRecordInfo.
            aiRecordFilter = null;
            iRecordFilterMode = DBRFM_INCLUDE;
            auRecordFilterOrder = null;
            auRecordFilterOrderChange = null;
            iRecordFilterLastRecNo = 0;
            oSelection = null;
            uSBSkip = __Usual._NIL;
            skipAtBof = false;
            auRelation = new __Array();
            auProperty = new __Array();
            RecordInfo(DBRI_INITIALIZE);
        }

        //{{{RecordFilterSet()==================================================
        // aiRecords: record numbers (NIL clears the record filter); iMode: DBRFM_INCLUDE or DBRFM_EXCLUDE;
        // iFlags: DBRFF_SORTRECORDS, DBRFF_REMOVEDUPLICATERECNO. Stands on the first visible record.
        [ClipperCallingConvention(new string[] { "aiRecords", "iMode", "iFlags" })]
        public virtual __Usual RecordFilterSet(params __Usual[] args)
        {
            int count = args == null ? 0 : args.Length;
            __Usual aiRecords = count >= 1 ? args[0] : __Usual._NIL;
            __Usual iMode = count >= 2 ? args[1] : __Usual._NIL;
            __Usual iFlags = count >= 3 ? args[2] : __Usual._NIL;
            bool lOk = false;
            uint dwSelect, dw, dwFlags;
            __Array aiList;

            lErrorFlag = false;
            // Clients can refuse the intent to move (2). In that case nothing changes and the
            // answer is FALSE.
            if ((bool)Notify(2))
            {
                VoDbSelect(wWorkArea, out dwSelect);
                // Pending order changes are discarded, because the per-order lists start over.
                auRecordFilterOrderChange = null;
                if (IsNil(aiRecords))
                {
                    aiRecordFilter = null;
                    auRecordFilterOrder = null;
                    lOk = VoDbGoTop();
                }
                else
                {
                    // The caller's array is cloned, so sorting and removing duplicates leave it
                    // unchanged.
                    aiList = AClone((__Array)aiRecords);
                    dwFlags = IsNil(iFlags) ? DBRFF_NONE : (uint)iFlags;
                    if ((dwFlags & DBRFF_SORTRECORDS) != 0u)
                    {
                        ASort(aiList, __Usual._NIL, __Usual._NIL, (__Usual)new SortBlock(new Func<__Usual, __Usual, __Usual>((x, y) => x <= y), "{|x, y| x<=y}"));
                    }
                    if ((dwFlags & DBRFF_REMOVEDUPLICATERECNO) != 0u)
                    {
                        // The walk runs from the end and deletes any element whose first
                        // occurrence is earlier. For example, {3, 1, 3, 2} loses its second 3 and
                        // becomes {3, 1, 2}.
                        for (dw = ALen(aiList); dw > 1u; dw--)
                        {
                            if (AScan(aiList, aiList[(int)dw - 1]) < dw)
                            {
                                ADel(aiList, dw);
                                ASize(aiList, ALen(aiList) - 1u);
                            }
                        }
                    }
                    aiRecordFilter = aiList;
                    iRecordFilterMode = IsNil(iMode) ? DBRFM_INCLUDE : (int)iMode;
                    // One NIL slot per order, sized by the same DbOrderInfo(44) count that
                    // __RecordFilterOrderSize uses. Each order's list is built on first use.
                    auRecordFilterOrder = ArrayCreate((uint)DbOrderInfo(44));
                    // The cursor goes to the first visible record, and the answer of that move is
                    // the answer of the call.
                    lOk = (bool)RecordFilterGoTop(true, false);
                }
                // A failed concurrency check makes the answer FALSE even though the move already
                // happened.
                if (!__ProcessConcurrency(false))
                {
                    lOk = false;
                }
                bdbRestoreSelect(dwSelect);
                Notify(10);
            }
            return lOk;
        } //}}}RecordFilterSet()

        // TRUE when the current record of the selected area may be shown under the record filter
        private bool __RecordFilterVisible(int iOrder)
        {
            __Usual uKey, uScopeTop, uScopeBottom;
            // A record is hidden at EOF, and also when it is deleted while SET DELETED is on.
            if (VoDbEof() || (VoDbDeleted() && XSharp.Core.Functions.SetDeleted()))
            {
                return false;
            }
            // With an order, a key outside the order's top or bottom scope hides the record; a NIL
            // scope bound sets no limit.
            if (iOrder > 0)
            {
                uKey = OrdKeyVal();
                uScopeTop = DbOrderInfo(OrderInfoScopeTop);
                uScopeBottom = DbOrderInfo(OrderInfoScopeBottom);
                if ((!IsNil(uScopeTop) && uKey < uScopeTop) || (!IsNil(uScopeBottom) && uKey > uScopeBottom))
                {
                    return false;
                }
            }
            return true;
        }

        // the visible records in include mode: aiRecordFilter without an order, else the order's {recno, key} list
        private __Array __RecordFilterList(int iOrder)
        {
            // Without an order, the record numbers are visited in aiRecordFilter's own sequence,
            // which is sorted only if DBRFF_SORTRECORDS was given.
            if (iOrder == 0)
            {
                return aiRecordFilter;
            }
            // A NIL slot means the list for this order has not been built yet or was dropped by
            // RecordFlush, so it is built before it is read.
            if (!IsArray(auRecordFilterOrder[iOrder - 1]))
            {
                RecordFilterOrderBuild(iOrder, true);
            }
            return (__Array)auRecordFilterOrder[iOrder - 1];
        }

        private static __Usual __RecordFilterRecNo(__Array auList, int iOrder, int iPos)
        {
            // Without an order the entries are bare record numbers; with an order they are {recno,
            // key} rows.
            return iOrder == 0 ? auList[iPos - 1] : auList[iPos - 1, 0];
        }

        //{{{RecordFilterSkip()=================================================
        [ClipperCallingConvention(new string[] { "iSkip", "lSelectAreaActive", "lProcessConcurrency" })]
        public virtual __Usual RecordFilterSkip(params __Usual[] args)
        {
            int count = args == null ? 0 : args.Length;
            __Usual iSkip = count >= 1 ? args[0] : __Usual._NIL;
            __Usual lSelectAreaActive = count >= 2 ? args[1] : __Usual._NIL;
            __Usual lProcessConcurrency = count >= 3 ? args[2] : __Usual._NIL;
            bool lAnswer = true;
            uint dwSelect = 0u;
            // NIL means a skip of 1. The sign gives the direction and the magnitude gives the
            // number of visible records to pass; for example, -3 gives a step of -1 and 3 records.
            int iSkipCount = IsNil(iSkip) ? 1 : (int)iSkip;
            int iStep = iSkipCount < 0 ? -1 : 1;
            int iLeft = Math.Abs(iSkipCount);
            int iOrder, iPos, iLen, iRecNo;
            __Array auList;

            // A caller that has already selected this area passes TRUE, and the selection is then
            // left untouched.
            if (Empty(lSelectAreaActive))
            {
                VoDbSelect(wWorkArea, out dwSelect);
            }
            // In exclude mode the table is walked with ordinary skips, passing over every listed
            // record in the same direction. A zero skip only refreshes through VoDbSkip(0).
            if (iRecordFilterMode == DBRFM_EXCLUDE)
            {
                if (iLeft == 0)
                {
                    lAnswer = VoDbSkip(0);
                }
                for (; iLeft > 0; iLeft--)
                {
                    lAnswer = VoDbSkip(iStep);
                    while (lAnswer && !VoDbEof() && !VoDbBof() && AScan(aiRecordFilter, VoDbRecno()) != 0u)
                    {
                        lAnswer = VoDbSkip(iStep);
                    }
                    // Running off the top moves to the first visible record and sets skipAtBof, so
                    // BoF is TRUE while that record is shown.
                    if (VoDbBof())
                    {
                        lAnswer = (bool)RecordFilterGoTop(true, false);
                        skipAtBof = true;
                        break;
                    }
                    if (VoDbEof())
                    {
                        break;
                    }
                }
            }
            else
            {
                // In include mode the walk steps through the filter list instead of the table.
                iOrder = (int)DbOrderInfo(OrderInfoNumber);
                auList = __RecordFilterList(iOrder);
                iLen = (int)ALen(auList);
                iRecNo = (int)VoDbRecno();
                if (iOrder == 0)
                {
                    iPos = (int)AScan(auList, iRecNo);
                }
                else
                {
                    iPos = (int)AScan(auList, (__Usual)new CodeBlock(new Func<__Usual, __Usual>(row => row[0] == iRecNo), "{|auRecord| auRecord[1]=iRecNo}"));
                }
                if (iPos == 0)
                {
                    // If the current record is not in the list, the walk starts before the first
                    // entry, or after the last one when at EOF. So Skip(1) from outside the list
                    // reaches the first visible entry.
                    iPos = VoDbEof() ? iLen + 1 : 0;
                }
                else if (iLeft == 0)
                {
                    // A zero skip on a listed record only re-reads it.
                    lAnswer = VoDbGoto(iRecNo);
                }
                // Each step moves one entry, but only visible entries reduce iLeft. For example,
                // with the list {5, 7, 9}, the cursor on 5 and record 7 deleted under SET DELETED,
                // Skip(1) passes 7 and stops on 9.
                while (iLeft > 0)
                {
                    iPos += iStep;
                    if (iPos < 1 || iPos > iLen)
                    {
                        break;
                    }
                    VoDbGoto(__RecordFilterRecNo(auList, iOrder, iPos));
                    if (__RecordFilterVisible(iOrder))
                    {
                        iLeft--;
                    }
                }
                // Running past the last entry goes to the table's EOF through GoBottom followed by
                // one more skip.
                if (iPos > iLen)
                {
                    VoDbGoBottom();
                    VoDbSkip(1);
                }
                else if (iPos < 1)
                {
                    // Running before the first entry ends on the first visible record with
                    // skipAtBof set, as in exclude mode.
                    lAnswer = (bool)RecordFilterGoTop(true, false);
                    skipAtBof = true;
                }
            }
            // Concurrency is processed only on request, and a failure makes the answer FALSE.
            if (!Empty(lProcessConcurrency))
            {
                if (!__ProcessConcurrency(false))
                {
                    lAnswer = false;
                }
            }
            if (Empty(lSelectAreaActive))
            {
                bdbRestoreSelect(dwSelect);
            }
            return lAnswer;
        } //}}}RecordFilterSkip()

        //{{{RecordFilterSeek()=================================================
        [ClipperCallingConvention(new string[] { "uSearch", "lSoftSeek", "lLast", "lSelectAreaActive", "lProcessConcurrency" })]
        public virtual __Usual RecordFilterSeek(params __Usual[] args)
        {
            int count = args == null ? 0 : args.Length;
            __Usual uSearch = count >= 1 ? args[0] : __Usual._NIL;
            // The soft-seek flag falls back to SET SOFTSEEK when it is not a logical; lLast falls
            // back to FALSE.
            bool lSoftSeek = count >= 2 && IsLogic(args[1]) ? (bool)args[1] : XSharp.Core.Functions.SetSoftSeek();
            bool lLast = count >= 3 && IsLogic(args[2]) && (bool)args[2];
            __Usual lSelectAreaActive = count >= 4 ? args[3] : __Usual._NIL;
            __Usual lProcessConcurrency = count >= 5 ? args[4] : __Usual._NIL;
            bool lFound = false;
            bool lMatch, lDescend;
            uint dwSelect = 0u;
            int iOrder, iLen, iPos, iAt = 0;
            __Array auList;
            __Usual uKey;

            if (Empty(lSelectAreaActive))
            {
                VoDbSelect(wWorkArea, out dwSelect);
            }
            iOrder = (int)DbOrderInfo(OrderInfoNumber);
            // Exclude mode seeks the index normally. If the seek lands on an excluded record, it
            // skips to the next visible record (backwards for lLast) and counts as found only if
            // that key still matches inexactly.
            if (iOrder != 0 && iRecordFilterMode == DBRFM_EXCLUDE)
            {
                lFound = bdbSeek(uSearch, lSoftSeek, lLast);
                if (!VoDbEof() && AScan(aiRecordFilter, VoDbRecno()) != 0u)
                {
                    RecordFilterSkip(lLast ? -1 : 1, true, false);
                    lFound = !VoDbEof() && __Usual.__InexactEquals(OrdKeyVal(), uSearch);
                    // Without a match, a normal seek and any lLast seek end at EOF; a soft forward
                    // seek keeps the record it reached.
                    if (!lFound && (lLast || !lSoftSeek))
                    {
                        VoDbGoBottom();
                        VoDbSkip(1);
                    }
                }
                // A BOF left over from that skip is not kept.
                skipAtBof = false;
            }
            else if (iOrder != 0)
            {
                // In include mode with an order, the order's {recno, key} rows are scanned from
                // the start, and only visible rows can be chosen.
                auList = __RecordFilterList(iOrder);
                iLen = (int)ALen(auList);
                lDescend = (bool)DbOrderInfo(OrderInfoDescending);
                // Keys before the value are passed over. The first key past the value ends a
                // normal seek, or a soft seek that has already matched. A soft seek with no match
                // yet takes the first visible key after the value. With lLast, the loop continues
                // through the matches, so iAt ends on the last visible one. For example, with keys
                // Adams, Brown, Miller and a soft seek of "Bz", Miller is chosen and lFound stays
                // FALSE.
                for (iPos = 1; iPos <= iLen; iPos++)
                {
                    uKey = auList[iPos - 1, 1];
                    lMatch = __Usual.__InexactEquals(uKey, uSearch);
                    if (!lMatch)
                    {
                        if (!(lDescend ? uKey < uSearch : uKey > uSearch))
                        {
                            continue;       // a key before the value
                        }
                        if (lFound || !lSoftSeek)
                        {
                            break;          // past the value
                        }
                    }
                    VoDbGoto(auList[iPos - 1, 0]);
                    if (!__RecordFilterVisible(iOrder))
                    {
                        continue;
                    }
                    iAt = iPos;
                    if (!lMatch)
                    {
                        break;              // soft seek: the first visible key after the value
                    }
                    lFound = true;
                    if (!lLast)
                    {
                        break;
                    }
                }
                // When no visible row was chosen, the cursor goes to EOF.
                if (iAt > 0)
                {
                    VoDbGoto(auList[iAt - 1, 0]);
                }
                else
                {
                    VoDbGoBottom();
                    VoDbSkip(1);
                }
            }
            else
            {
                // Without an order there is no key to seek, so the cursor goes to EOF and the
                // answer is FALSE.
                VoDbGoBottom();
                VoDbSkip(1);
            }
            if (!Empty(lProcessConcurrency))
            {
                if (!__ProcessConcurrency(false))
                {
                    lFound = false;
                }
            }
            if (Empty(lSelectAreaActive))
            {
                bdbRestoreSelect(dwSelect);
            }
            return lFound;
        } //}}}RecordFilterSeek()

        //{{{RecordFilterSetIndex()=============================================
        [ClipperCallingConvention(new string[] { "uIndexFileName", "lSelectAreaActive", "lProcessConcurrency" })]
        public virtual __Usual RecordFilterSetIndex(params __Usual[] args)
        {
            return __RecordFilterOrderChange(() =>
            {
                // The current record is remembered before the index opens, so that
                // __RecordFilterOrderChange can return to it.
                iRecordFilterLastRecNo = (int)VoDbRecno();
                return base.SetIndex(Arg(args, 0));
            }, Arg(args, 1), Arg(args, 2));
        } //}}}RecordFilterSetIndex()

        //{{{RecordFilterSetOrder()=============================================
        [ClipperCallingConvention(new string[] { "uOrder", "uIndexFileName", "lSelectAreaActive", "lProcessConcurrency" })]
        public virtual __Usual RecordFilterSetOrder(params __Usual[] args)
        {
            return __RecordFilterOrderChange(() =>
            {
                iRecordFilterLastRecNo = (int)VoDbRecno();
                return base.SetOrder(Arg(args, 0), Arg(args, 1));
            }, Arg(args, 2), Arg(args, 3));
        } //}}}RecordFilterSetOrder()

        // opens or selects orders (oChange, in this server's area), then stands on iRecordFilterLastRecNo if it is visible
        private __Usual __RecordFilterOrderChange(Func<__Usual> oChange, __Usual lSelectAreaActive, __Usual lProcessConcurrency)
        {
            bool lAnswer;
            uint dwSelect = 0u;

            // Notifications are suspended during the change and resumed by ResetNotification at
            // the end.
            SuspendNotification();
            if (Empty(lSelectAreaActive))
            {
                VoDbSelect(wWorkArea, out dwSelect);
            }
            lAnswer = (bool)oChange();
            if (lAnswer)
            {
                // The per-order array is resized to the new order count before RecordFilterGoTo
                // reads it.
                __RecordFilterOrderSize();
                RecordFilterGoTo(iRecordFilterLastRecNo, true, false);
            }
            if (!Empty(lProcessConcurrency))
            {
                if (!__ProcessConcurrency(false))
                {
                    lAnswer = false;
                }
            }
            if (Empty(lSelectAreaActive))
            {
                bdbRestoreSelect(dwSelect);
            }
            ResetNotification();
            return lAnswer;
        }

        // one auRecordFilterOrder element per open order of the selected area
        private void __RecordFilterOrderSize()
        {
            uint dwOrders = (uint)DbOrderInfo(44);
            // The array is created if it does not exist yet. Otherwise ASize keeps the lists that
            // are already built and adds NIL slots or drops trailing ones.
            if (auRecordFilterOrder == null)
            {
                auRecordFilterOrder = ArrayCreate(dwOrders);
            }
            else
            {
                ASize(auRecordFilterOrder, dwOrders);
            }
        }

        //{{{Moves handed over to the RecordFilter* twins======================
        public override __Usual GoTop(params __Usual[] args) =>
            aiRecordFilter == null ? oSelection == null ? base.GoTop(args) : Seek(oSelection.SelectionValue, false, false) : __RecordFilterMove(() => RecordFilterGoTop(false, true), 5);

        /// <summary>
        /// With a record filter, the move goes through __RecordFilterMove. With no filter but a
        /// selection, the top or bottom is a seek of the selection value, with lLast TRUE for the
        /// bottom. Otherwise the base DbServer moves. GoTop follows the same rule.
        /// </summary>
        public override __Usual GoBottom(params __Usual[] args) =>
            aiRecordFilter == null ? oSelection == null ? base.GoBottom(args) : Seek(oSelection.SelectionValue, false, true) : __RecordFilterMove(() => RecordFilterGoBottom(false, true), 4);

        /// <summary>
        /// Under a record filter, GoTo and Locate notify 3 afterwards and ClearIndex notifies 10.
        /// </summary>
        public override __Usual GoTo(params __Usual[] args) =>
            aiRecordFilter == null ? base.GoTo(args) : __RecordFilterMove(() => RecordFilterGoTo(Arg(args, 0), false, true), 3);

        public override __Usual Locate(params __Usual[] args) =>
            aiRecordFilter == null ? base.Locate(args) : __RecordFilterMove(() => RecordFilterLocate(Arg(args, 0), Arg(args, 1), Arg(args, 2), false, true), 3);

        public override __Usual ClearIndex(params __Usual[] args) =>
            aiRecordFilter == null ? base.ClearIndex(args) : __RecordFilterMove(() => RecordFilterClearIndex(Arg(args, 0), Arg(args, 1), false, true), 10);

        // Notify(2) may refuse the move; afterwards the clients hear kNotification
        private __Usual __RecordFilterMove(Func<__Usual> oMove, int kNotification)
        {
            bool lOk = false;
            // The error flag is cleared before every filtered move, as RecordFilterSet also does.
            lErrorFlag = false;
            if ((bool)Notify(2))
            {
                lOk = (bool)oMove();
                Notify(kNotification);
            }
            return lOk;
        }

        /// <summary>
        /// Missing arguments read as NIL, so optional parameters can be forwarded without checks.
        /// </summary>
        private static __Usual Arg(__Usual[] args, int iPos) => args != null && args.Length > iPos ? args[iPos] : __Usual._NIL;

        public override __Usual FIELDPUT(params __Usual[] args)
        {
            __Usual uResult = base.FIELDPUT(args);
            // A non-NIL result marks the record as changed; the three-argument call makes
            // RecordInfo write the value.
            if (!IsNil(uResult)) RecordInfo(DBRI_CHANGED, __Usual._NIL, true);
            // RecordFlush writes through this method too, so each flushed field also reaches
            // RecordFilterFieldPut.
            if (aiRecordFilter != null)
            {
                RecordFilterFieldPut(Arg(args, 0), Arg(args, 1), false);
            }
            return uResult;
        } //}}}Moves

        //{{{SkipBlock==========================================================
        // {|oServer, n| ...}: moves one record (n = 1 or -1, 0 refreshes) and answers TRUE or FALSE
        public virtual __Usual SkipBlock
        {
            get { return uSBSkip; }
            set { uSBSkip = value; }
        } //}}}SkipBlock

        // BOF also when the last skip stopped at the beginning, or before the selection's first row
        public override __Usual BoF
        {
            // Selection status -1 or -2 counts as BOF, and in EoF status 1 or -2 counts as EOF, so
            // status -2 gives both.
            get { return skipAtBof || (oSelection != null && InList((__Usual)oSelection.Status, -1, -2)) || (bool)base.BoF; }
        }

        // EOF also after the selection's last row
        public override __Usual EoF
        {
            get { return (oSelection != null && InList((__Usual)oSelection.Status, 1, -2)) || (bool)base.EoF; }
        }

        //{{{Children===========================================================
        public virtual __Usual Children
        {
            // A shallow copy is returned, so callers cannot change the relation list through it;
            // without relations the answer is an empty array.
            get { return aRelationChildren == null ? new __Array() : ACloneShallow(aRelationChildren); }
        } //}}}Children

        //{{{__AcceptSelectiveRelation()========================================
        // Makes the selection: only the rows whose key is the value of cbRelation for the parent are visible.
        // The value is taken in the parent's work area (wParentWorkArea, 0 for a parent without one).
        [ClipperCallingConvention(new string[] { "oDBParent", "wParentWorkArea", "cbRelation" })]
        public virtual __Usual __AcceptSelectiveRelation(params __Usual[] args)
        {
            int count = args == null ? 0 : args.Length;
            __Usual oDBParent = count >= 1 ? args[0] : __Usual._NIL;
            uint wParentWorkArea = count >= 2 && IsNumeric(args[1]) ? (uint)args[1] : 0u;
            __Usual cbRelation = count >= 3 ? args[2] : __Usual._NIL;
            __Usual cbSelection = cbRelation;
            uint dwSelect;

            // With a parent work area, the block is wrapped so that it runs with the parent's area
            // selected and the earlier area is restored even if it throws.
            if (wParentWorkArea != 0u)
            {
                cbSelection = new CodeBlock(new Func<__Usual, __Usual>(oParent =>
                {
                    uint dwArea;
                    VoDbSelect(wParentWorkArea, out dwArea);
                    try
                    {
                        return XSharp.RT.Functions.Eval(cbRelation, oParent);
                    }
                    finally
                    {
                        bdbRestoreSelect(dwArea);
                    }
                }), "{|oParent| Eval(cbRelation, oParent)}");
            }
            // The selection is created in this server's own area, where the current order's key
            // expression (DBOI_EXPRESSION) is read. It is updated at once, the same way Notify(20)
            // updates it later.
            VoDbSelect(wWorkArea, out dwSelect);
            oSelection = new bDSSelection(this, DbOrderInfo((int)DbOrder_Info.DBOI_EXPRESSION), oDBParent, cbSelection);
            oSelection.Update(true, false);
            bdbRestoreSelect(dwSelect);
            return true;
        } //}}}__AcceptSelectiveRelation()

        //{{{Notify()===========================================================
        // A move starts (2): the last skip's BOF is gone. A move ended (3, 4, 5, 10): the related children that are
        // no DbServer seek the relation's value. The parent moved (20): the selection is checked again.
        public override __Usual Notify(params __Usual[] args)
        {
            int count = args == null ? 0 : args.Length;
            // Missing or non-numeric codes act as 0 and only reach the base.
            int kNotification = count >= 1 && IsNumeric(args[0]) ? (int)args[0] : 0;
            uint dwSelect, dw;
            __Usual uResult, uValue;

            // The parent moved, so the selection is updated with this server's area selected.
            if (kNotification == 20 && oSelection != null)
            {
                VoDbSelect(wWorkArea, out dwSelect);
                oSelection.Update(true, false);
                bdbRestoreSelect(dwSelect);
            }
            else if (InList(kNotification, 3, 4, 5, 10) && lRelationsActive)
            {
                for (dw = 1u; dw <= ALen(auRelation); dw++)
                {
                    if (AScan(aRelationChildren, auRelation[(int)dw - 1, 0]) == 0u)
                    {
                        continue;       // the relation was cleared
                    }
                    VoDbSelect(wWorkArea, out dwSelect);
                    // The relation value is evaluated in this server's area, and the area is
                    // restored before the child seeks. The child then hears 20, which makes a
                    // bDBServer child update its selection.
                    uValue = XSharp.RT.Functions.Eval(auRelation[(int)dw - 1, 2], this);
                    bdbRestoreSelect(dwSelect);
                    Send(auRelation[(int)dw - 1, 0], "Seek", uValue);
                    Send(auRelation[(int)dw - 1, 0], "Notify", 20);
                }
            }
            // The base notification runs after the children have moved, and its answer is
            // returned.
            uResult = base.Notify(args);
            // skipAtBof is cleared only when the intent to move was accepted, so a refused move
            // leaves BoF as it was.
            if (kNotification == 2 && (bool)uResult)
            {
                skipAtBof = false;
            }
            return uResult;
        } //}}}Notify()

        //{{{RecordInfo()=======================================================
        // The DBRI_* codes (6000-6007, 16008) answer from the DBR_* record state; other codes go to the base.
        // With a third argument the item is written; the answer is the item before.
        [ClipperCallingConvention(new string[] { "kRecInfoType", "nRecNo", "uValue" })]
        public override __Usual RecordInfo(params __Usual[] args)
        {
            int count = args == null ? 0 : args.Length;
            int kRecInfoType = count >= 1 && IsNumeric(args[0]) ? (int)args[0] : 0;
            __Usual nRecNo = count >= 2 ? args[1] : __Usual._NIL;
            __Usual uValue = count >= 3 ? args[2] : __Usual._NIL;
            // Writing depends on the argument count, so passing NIL as the third argument still
            // writes.
            bool lPut = count >= 3;
            __Usual uAnswer = __Usual._NIL;
            __Usual uSaved;

            if (kRecInfoType == DBRI_INITIALIZE)
            {
                // Resets the six-item state; this code always answers TRUE.
                auRecordInfo = new __Array(new __Usual[] { false, __Usual._NIL, __Usual._NIL, false, false, 0 });
                return true;
            }
            if (kRecInfoType < DBRI_BDBSERVER || kRecInfoType > DBRI_BUFFEREDAPPENDCOUNT)
            {
                return base.RecordInfo(args);
            }
            if (IsNil(nRecNo))
            {
                // A NIL record number means the current record.
                nRecNo = RecNo;
            }
            switch (kRecInfoType)
            {
                case DBRI_BDBSERVER:
                    uAnswer = true;
                    break;
                case DBRI_BUFFERED:
                case DBRI_CHANGED:
                case DBRI_APPENDPENDING:
                    // The three flags share one path: the old value is answered and, when writing,
                    // the argument is stored as a logical.
                    int iItem = kRecInfoType == DBRI_BUFFERED ? DBR_BUFFERED : kRecInfoType == DBRI_CHANGED ? DBR_CHANGED : DBR_APPENDPENDING;
                    uAnswer = auRecordInfo[iItem - 1];
                    if (lPut)
                    {
                        auRecordInfo[iItem - 1] = (bool)uValue;
                    }
                    break;
                case DBRI_BUFFEREDDATA:
                    uAnswer = auRecordInfo[DBR_BUFFEREDDATA - 1];
                    if (lPut)
                    {
                        // An empty value clears the buffered data. Otherwise {nRecNo, value} is
                        // stored, and RecordFlush writes it back to that record.
                        auRecordInfo[DBR_BUFFEREDDATA - 1] = Empty(uValue) ? __Usual._NIL : (__Usual)new __Array(new __Usual[] { nRecNo, uValue });
                    }
                    break;
                case DBRI_SAVED:
                    uSaved = auRecordInfo[DBR_SAVED - 1];
                    // The saved item is {recno, count}, and its count is answered only for the
                    // same record, otherwise 0. Writing TRUE stores the answer plus 1, and FALSE
                    // clears it. For example, two TRUE writes for record 5 give a count of 2, and
                    // a later read for record 6 gives 0.
                    uAnswer = IsArray(uSaved) && uSaved[DBR_SAVED_RECNO - 1] == nRecNo ? uSaved[DBR_SAVED_COUNT - 1] : (__Usual)0;
                    if (lPut)
                    {
                        auRecordInfo[DBR_SAVED - 1] = (bool)uValue ? (__Usual)new __Array(new __Usual[] { nRecNo, (int)uAnswer + 1 }) : __Usual._NIL;
                    }
                    break;
                case DBRI_BUFFEREDAPPENDPENDING:
                    // Both answers are read-only, computed from the buffered and append-pending
                    // flags; the count is 1 when both are set and 0 otherwise.
                    uAnswer = (bool)auRecordInfo[DBR_BUFFERED - 1] && (bool)auRecordInfo[DBR_APPENDPENDING - 1];
                    break;
                case DBRI_BUFFEREDAPPENDCOUNT:
                    uAnswer = (bool)auRecordInfo[DBR_BUFFERED - 1] && (bool)auRecordInfo[DBR_APPENDPENDING - 1] ? 1 : 0;
                    break;
            }
            if (lPut)
            {
                // Every write also stores the record number it was made for.
                auRecordInfo[DBR_RECNO - 1] = nRecNo;
            }
            return uAnswer;
        } //}}}RecordInfo()

        //{{{RecordFlush()======================================================
        // Writes the buffered record (DBRI_BUFFEREDDATA) and applies the order changes it left.
        public virtual __Usual RecordFlush(params __Usual[] args)
        {
            bool lOk = true;
            __Usual uData = auRecordInfo[DBR_BUFFEREDDATA - 1];
            __Array aRecord;
            uint dw, dwSelect, dwRecNo;
            int iOrder;

            // Only buffered data stored as an array is written.
            if (IsArray(uData))
            {
                VoDbSelect(wWorkArea, out dwSelect);
                // The current record is remembered and restored, so flushing does not move the
                // cursor.
                dwRecNo = VoDbRecno();
                VoDbGoto(uData[DBR_BUFFEREDDATA_RECNO - 1]);
                aRecord = (__Array)uData[DBR_BUFFEREDDATA_RECORD - 1];
                for (dw = 1u; dw <= ALen(aRecord); dw++)
                {
                    // NIL items are skipped, so those fields keep their values; for example,
                    // {"Smith", NIL} writes only field 1.
                    if (!IsNil(aRecord[(int)dw - 1]))
                    {
                        FIELDPUT(dw, aRecord[(int)dw - 1]);
                    }
                }
                auRecordInfo[DBR_BUFFEREDDATA - 1] = __Usual._NIL;
                // The changed flag is cleared after the loop, which also removes the marks that
                // FIELDPUT set during it.
                auRecordInfo[DBR_CHANGED - 1] = false;
                VoDbGoto(dwRecNo);
                bdbRestoreSelect(dwSelect);
            }
            // an order touched while the record was buffered is built again when it is next used
            for (dw = 1u; dw <= ALen(auRecordFilterOrderChange); dw++)
            {
                iOrder = (int)auRecordFilterOrderChange[(int)dw - 1, 0];
                // Entries for orders beyond the current array length are ignored.
                if (auRecordFilterOrder != null && iOrder <= (int)ALen(auRecordFilterOrder))
                {
                    auRecordFilterOrder[iOrder - 1] = __Usual._NIL;
                }
            }
            // The change list is emptied once it has been applied.
            auRecordFilterOrderChange = null;
            return lOk;
        } //}}}RecordFlush()
    }
}
