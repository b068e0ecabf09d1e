/*
 * Implements part of an array-backed data server: a symbol-keyed property list, record editing and
 * save/restore, undeleting, seeking, filtering and order selection. Stored rows sit in auData and
 * are addressed by the 1-based iRecNo. The first RecordPut copies the current row into the
 * auRecord buffer and sets lRecordChanged; RecordGet then returns copies of that buffer until
 * Refresh drops it. After such edits or a Refresh, each order's key for the record is deleted and
 * re-added, and the current order's key position in auOrder is recomputed. Seek, SetFilter and
 * SetOrder first ask listeners through Notify(NotifyIntentToMove) and then call Commit before
 * moving. Notification suspension is a counter that ResetNotification decrements and forwards to
 * related child servers.
 */
using System;
using XSharp;
using XSharp.Internal;
using static XSharp.RT.Functions;
using static solreTor_bServer.Functions;

namespace solreTor.bServer
{
    public partial class bArrayServer : VO.DataServer
    {
        /// <summary>
        /// Named codes passed to Notify; NotifyIntentToMove is the one whose result decides whether
        /// Seek, SetFilter and SetOrder go ahead.
        /// </summary>
        private const int NotifyIntentToMove = 2;
        private const int NotifyRecordChange = 3;
        private const int NotifyRefreshView = 10;
        private const int NotifyFieldChange = -1;
        /// <summary>
        /// OrderInfo kind that yields the key value of the current record in a given order;
        /// RecordPut compares old and new values of it.
        /// </summary>
        private const int OrderInfoKeyValue = 38;
        /// <summary>
        /// oSelection status that Seek treats as end of file.
        /// </summary>
        private const int SelectionEof = -2;

        public virtual __Usual PropertyExist(__Symbol symProperty)
        {
            bool lReturn = false;

            // auProperty holds {symbol, value} pairs; the match is on each pair's first element by
            // inexact equality. AScan gives a 1-based position or 0, so any non-zero result means
            // the property exists.
            if (AScan(auProperty, new __Usual((object)new CodeBlock(new Func<__Usual, __Usual>(auProperty => __Usual.__InexactEquals(((IIndexer)auProperty)[0], symProperty)), "{|auProperty| auProperty[1] = symProperty}"))) != 0)
            {
                lReturn = true;
            }

            return lReturn;
        }

        [ClipperCallingConvention(new string[] { "symProperty", "uDefault" })]
        public virtual __Usual PropertyGet(params __Usual[] args)
        {
            __Usual symProperty;
            __Usual uDefault;
            __Usual uReturn = __Usual._NIL;
            uint dwIndex;

            // parameters
            int nArgCount = args != null ? args.Length : 0;
            symProperty = nArgCount >= 1 ? args[0] : __Usual._NIL;
            uDefault = nArgCount >= 2 ? args[1] : __Usual._NIL;

            // Same pair lookup as PropertyExist. dwIndex is 1-based, hence the -1 when reading the
            // value column.
            dwIndex = AScan(auProperty, new __Usual((object)new CodeBlock(new Func<__Usual, __Usual>(auProperty => __Usual.__InexactEquals(((IIndexer)auProperty)[0], symProperty)), "{|auProperty| auProperty[1]=symProperty}")));
            if (dwIndex != 0)
            {
                uReturn = auProperty[(int)dwIndex - 1, 1];
            }
            else if (!IsNil(uDefault))
            {
                uReturn = uDefault;
            }

            return uReturn;
        }

        [ClipperCallingConvention(new string[] { "symProperty", "uProperty" })]
        public virtual __Usual PropertyPut(params __Usual[] args)
        {
            __Usual symProperty;
            __Usual uProperty;
            uint dwIndex;

            // parameters
            int nArgCount = args != null ? args.Length : 0;
            symProperty = nArgCount >= 1 ? args[0] : __Usual._NIL;
            uProperty = nArgCount >= 2 ? args[1] : __Usual._NIL;

            // set
            dwIndex = AScan(auProperty, new __Usual((object)new CodeBlock(new Func<__Usual, __Usual>(auProperty => __Usual.__InexactEquals(((IIndexer)auProperty)[0], symProperty)), "{|auProperty| auProperty[1]=symProperty}")));
            // An unknown symbol is appended as a new pair and a known one is overwritten in place,
            // so this method never adds a second pair for a symbol it can already find. The result
            // is true in both cases.
            if (dwIndex == 0)
            {
                AAdd(auProperty, new __Array(new __Usual[] { symProperty, uProperty }));
            }
            else
            {
                auProperty[(int)dwIndex - 1, 1] = uProperty;
            }

            return true;
        }

        [ClipperCallingConvention(new string[] { })]
        public virtual __Usual Recall(params __Usual[] args)
        {
            bool lReturn = false;

            // Only the current record is undeleted. At Eof iRecNo can be iLastRec + 1, as Seek
            // sets it, so there is no row to undelete.
            if (!lReadOnly && !AtEof)
            {
                alDeleted[iRecNo - 1] = false;
                Notify(NotifyRecordChange);
                lReturn = true;
            }

            return lReturn;
        }

        [ClipperCallingConvention(new string[] { })]
        public virtual __Usual RecallAll(params __Usual[] args)
        {
            bool lReturn = false;

            if (!lReadOnly)
            {
                // Clears the deleted flag on every row and refreshes the whole view, since any row
                // may have changed.
                AFill(alDeleted, false, __Usual._NIL, __Usual._NIL);
                Notify(NotifyRefreshView);
                lReturn = true;
            }

            return lReturn;
        }

        [ClipperCallingConvention(new string[] { })]
        public virtual __Usual RecordGet(params __Usual[] args)
        {
            __Array aRecord;

            // Pending edits take precedence over the stored row, and the empty template is used at
            // Eof. Each branch returns a shallow copy: callers can change the returned array
            // itself without touching the buffer, but nested objects are shared.
            if (lRecordChanged)
            {
                aRecord = ACloneShallow(auRecord);
            }
            else if (AtEof)
            {
                aRecord = ACloneShallow(auRecordEmpty);
            }
            else
            {
                aRecord = ACloneShallow((__Array)__Usual.ToObject(auData[iRecNo - 1]));
            }

            return aRecord;
        }

        [ClipperCallingConvention(new string[] { "auRecord", "lUpdateOrder" })]
        public virtual __Usual RecordPut(params __Usual[] args)
        {
            __Usual aRecord;
            __Usual lUpdateOrder;
            __Usual cKeyOld = __Usual._NIL;
            __Usual cKeyNew;
            uint dwOrder;
            uint dwFld;

            // parameters
            int nArgCount = args != null ? args.Length : 0;
            aRecord = nArgCount >= 1 ? args[0] : __Usual._NIL;
            lUpdateOrder = nArgCount >= 2 ? args[1] : __Usual._NIL;

            if (!lReadOnly)
            {
                // lUpdateOrder defaults to true when omitted. The current order's key is read
                // before the buffer changes so it can be compared with the new key afterwards.
                if (IsNil(lUpdateOrder) || (bool)lUpdateOrder)
                {
                    if (iOrderNo != 0)
                    {
                        cKeyOld = OrderInfo(OrderInfoKeyValue, __Usual._NIL, iOrderNo);
                    }
                }
                // On the first edit the buffer becomes a deep copy (AClone) of the stored row, or
                // of the empty template at Eof, so the edits do not write into auData.
                if (!lRecordChanged)
                {
                    if (AtEof)
                    {
                        auRecord = AClone(auRecordEmpty);
                    }
                    else
                    {
                        auRecord = AClone((__Array)__Usual.ToObject(auData[iRecNo - 1]));
                    }
                    lRecordChanged = true;
                }
                // Copies only as many fields as both the server and the passed array have. For
                // example, with 5 fields and a 3-element array, fields 4 and 5 of the buffer keep
                // their values.
                for (dwFld = 1; dwFld <= (uint)Min((__Usual)wFieldCount, (__Usual)ALen((__Array)__Usual.ToObject(aRecord))); dwFld++)
                {
                    auRecord[(int)dwFld - 1] = ((IIndexer)aRecord)[(int)dwFld - 1];   // we do not need/want to break this reference
                }
                if (IsNil(lUpdateOrder) || (bool)lUpdateOrder)
                {
                    // Each order's entry for iRecNo is removed and added again with the key
                    // OrderInfo now reports for that order.
                    for (dwOrder = 1; dwOrder <= iOrderCount; dwOrder++)
                    {
                        OrderKeyDel(dwOrder, iRecNo);
                        OrderKeyAdd(dwOrder, OrderInfo(OrderInfoKeyValue, __Usual._NIL, dwOrder), iRecNo);
                    }
                    if (iOrderNo != 0)
                    {
                        cKeyNew = OrderInfo(OrderInfoKeyValue, __Usual._NIL, iOrderNo);
                        // The key position is recomputed only when the current order's key value
                        // changed.
                        if (!(cKeyOld == cKeyNew))
                        {
                            auOrder[(int)iOrderNo - 1, BASOI_KEYNO - 1] = OrderKeyNoToRecord(iOrderNo, iRecNo);
                        }
                    }
                }
                // Sends one field-change notice per copied field, using the NameSym of the
                // matching aDataFields entry. The bound is the same as in the copy loop.
                for (dwFld = 1; dwFld <= (uint)Min((__Usual)wFieldCount, (__Usual)ALen((__Array)__Usual.ToObject(aRecord))); dwFld++)
                {
                    Notify(NotifyFieldChange, IVarGet(__Usual.ToObject(aDataFields[(int)dwFld - 1]), "NameSym"));
                }
                return true;
            }

            return false;
        }

        [ClipperCallingConvention(new string[] { "uRecord" })]
        public virtual __Usual RecordRestore(params __Usual[] args)
        {
            __Usual aRecord;
            uint dwChild;
            bool lReturn;

            // parameters
            int nArgCount = args != null ? args.Length : 0;
            aRecord = nArgCount >= 1 ? args[0] : __Usual._NIL;

            // Notifications are held while this server and its children are repositioned.
            // ResetNotification runs whether GoTo succeeded or not, so the counter stays balanced.
            SuspendNotification();

            // aRecord has the layout RecordSave builds: element 1 is {recno, bof, eof}, and each
            // later element is {childServer, childState}.
            lReturn = (bool)GoTo(((IIndexer)aRecord)[0, 0]);
            if (lReturn)
            {
                // The flags are set after GoTo, so the saved Bof/Eof state overrides whatever GoTo
                // derived.
                AtBof = (bool)((IIndexer)aRecord)[0, 1];
                AtEof = (bool)((IIndexer)aRecord)[0, 2];
                // Children start at element 2, and a child that is not Used is skipped. A child
                // with RecordRestore gets its nested saved state. Any other child is moved with
                // Goto to the saved record number, with its own notifications held.
                for (dwChild = 2; dwChild <= ALen((__Array)__Usual.ToObject(aRecord)); dwChild++)
                {
                    __Usual uChild = ((IIndexer)aRecord)[(int)dwChild - 1, 0];
                    __Usual uChildRecord = ((IIndexer)aRecord)[(int)dwChild - 1, 1];
                    if ((bool)IVarGet(__Usual.ToObject(uChild), "Used"))
                    {
                        if (IsMethod(__Usual.ToObject(uChild), "RecordRestore"))
                        {
                            Send(uChild, "RecordRestore", uChildRecord);
                        }
                        else
                        {
                            Send(uChild, "SuspendNotification");
                            Send(uChild, "Goto", uChildRecord);
                            Send(uChild, "ResetNotification");
                        }
                    }
                }
            }

            ResetNotification();
            return lReturn;
        }

        [ClipperCallingConvention(new string[] { })]
        public virtual __Usual RecordSave(params __Usual[] args)
        {
            __Array aRecord;
            __Array aChildren;
            uint dwChild;

            // The first element records this server's position. Children follow in the order of
            // Children, which is the order RecordRestore walks them.
            aRecord = new __Array(new __Usual[] { new __Array(new __Usual[] { iRecNo, AtBof, AtEof }) });
            aChildren = (__Array)__Usual.ToObject(Children);
            for (dwChild = 1; dwChild <= ALen(aChildren); dwChild++)
            {
                // A child that can save itself contributes its nested save array; otherwise only
                // its RecNo is kept.
                if (IsMethod(__Usual.ToObject(aChildren[(int)dwChild - 1]), "RecordSave"))
                {
                    AAdd(aRecord, new __Array(new __Usual[] { aChildren[(int)dwChild - 1], Send(aChildren[(int)dwChild - 1], "RecordSave") }));
                }
                else
                {
                    AAdd(aRecord, new __Array(new __Usual[] { aChildren[(int)dwChild - 1], IVarGet(__Usual.ToObject(aChildren[(int)dwChild - 1]), "RecNo") }));
                }
            }

            return aRecord;
        }

        [ClipperCallingConvention(new string[] { })]
        public virtual __Usual Refresh(params __Usual[] args)
        {
            uint dwOrder;
            bool lReturn;

            lReturn = true;
            // Only a pending edit buffer needs undoing. The buffer is dropped, every order's entry
            // for iRecNo is deleted and re-added, and the current order's key position is
            // recomputed. The result is true when nothing was pending.
            if (lRecordChanged)
            {
                auRecord = null;
                lRecordChanged = false;
                for (dwOrder = 1; dwOrder <= iOrderCount; dwOrder++)
                {
                    // A failed key delete or add makes the result false only when lErrorFlag is
                    // also set; otherwise the loop carries on.
                    if (!(bool)OrderKeyDel(dwOrder, iRecNo) && lErrorFlag)
                    {
                        lReturn = false;
                    }
                    if (!(bool)OrderKeyAdd(dwOrder, OrderInfo(OrderInfoKeyValue, __Usual._NIL, dwOrder), iRecNo) && lErrorFlag)
                    {
                        lReturn = false;
                    }
                }
                if (iOrderNo != 0)
                {
                    auOrder[(int)iOrderNo - 1, BASOI_KEYNO - 1] = OrderKeyNoToRecord(iOrderNo, iRecNo);
                }
                Notify(NotifyRecordChange);
            }
            return lReturn;
        }

        [ClipperCallingConvention(new string[] { "uRelation" })]
        public virtual __Usual Relation(params __Usual[] args)
        {
            __Usual uRelation;
            string cReturn;
            uint dwRelation = 0;

            // parameters
            int nArgCount = args != null ? args.Length : 0;
            uRelation = nArgCount >= 1 ? args[0] : __Usual._NIL;

            cReturn = "";
            // A number is used directly as a 1-based relation index, while a DataServer is
            // searched for among the non-empty child slots. With no match the loop ends one past
            // the count (for example 4 with 3 relations), and the range check then yields "".
            // Other argument types leave dwRelation at 0, which also yields "".
            if (IsNumeric(uRelation))
            {
                dwRelation = (uint)uRelation;
            }
            else if (IsInstanceOf(__Usual.ToObject(uRelation), "DataServer"))
            {
                for (dwRelation = 1; dwRelation <= iRelationCount; dwRelation++)
                {
                    if (!Empty(auRelation[(int)dwRelation - 1, BASRELI_CHILDSERVER - 1]))
                    {
                        if (__Usual.__InexactEquals(auRelation[(int)dwRelation - 1, BASRELI_CHILDSERVER - 1], uRelation))
                        {
                            break;
                        }
                    }
                }
            }
            if (dwRelation > 0 && dwRelation <= iRelationCount)
            {
                cReturn = (string)auRelation[(int)dwRelation - 1, BASRELI_EXPRESSION - 1];
            }

            return cReturn;
        }

        [ClipperCallingConvention(new string[] { })]
        public override __Usual ResetNotification(params __Usual[] args)
        {
            uint dwChild;

            // Decrements this server's suspension count and forwards the reset to every non-empty
            // child server, then returns the new count.
            iSuspendNotification--;
            for (dwChild = 1; dwChild <= iRelationCount; dwChild++)
            {
                if (!Empty(auRelation[(int)dwChild - 1, BASRELI_CHILDSERVER - 1]))
                {
                    Send(auRelation[(int)dwChild - 1, BASRELI_CHILDSERVER - 1], "ResetNotification");
                }
            }

            return iSuspendNotification;
        }

        [ClipperCallingConvention(new string[] { "nRecord" })]
        public override __Usual RLOCK(params __Usual[] args)
        {
            // Reports success without locking anything.
            return true;
        }

        [ClipperCallingConvention(new string[] { })]
        public override __Usual RLockVerify(params __Usual[] args)
        {
            // Reports success without checking any lock.
            return true;
        }

        [ClipperCallingConvention(new string[] { "uValue", "lSoftSeek", "lLast" })]
        public override __Usual Seek(params __Usual[] args)
        {
            __Usual uValue;
            __Usual lSoftSeek;
            __Usual lLast;
            bool lReturn = false;

            // parameters
            int nArgCount = args != null ? args.Length : 0;
            uValue = nArgCount >= 1 ? args[0] : __Usual._NIL;
            lSoftSeek = nArgCount >= 2 ? args[1] : __Usual._NIL;
            lLast = nArgCount >= 3 ? args[2] : __Usual._NIL;

            // The seek happens only if no listener vetoes it. Pending edits are committed first,
            // and lErrorFlag is cleared so it reflects this seek alone.
            if ((bool)Notify(NotifyIntentToMove))
            {
                Commit();
                lErrorFlag = false;
                __Usual oErr;
                // The error block breaks out with the error, so runtime errors inside the sequence
                // reach the catch below. The old block is put back on both the normal and the
                // error path.
                __Usual uOldBlock = ErrorBlock(new CodeBlock(new Func<__Usual, __Usual>(oError => { _Break(oError); return __Usual._NIL; }), "{|oError| _Break(oError)}"));
                try
                {
                    try
                    {
                        CompilerServices.EnterBeginSequence();
                        lReturn = (bool)__Seek(uValue, lSoftSeek, lLast);

                        // When oSelection is present it is updated. If it then reports
                        // SelectionEof, the server is forced to Eof, with iRecNo one past the last
                        // record (for example 11 when there are 10 records).
                        if (oSelection != null)
                        {
                            oSelection.Update(true, false);
                            if (oSelection.Status == SelectionEof)
                            {
                                iRecNo = iLastRec + 1; // this is necessary for PostgreSQL
                                AtEof = true;
                                if (iOrderNo == 0 && iLastRec == 0) //Check if data server is empty - don't stop even if eof for eternal loop e.g. find all users in empty list\filter
                                {
                                    AtBof = true;
                                }
                                else if (iOrderNo != 0)
                                {
                                    // With an order active, the key number is set one past the key
                                    // count, for example 8 when the order holds 7 keys. An empty
                                    // order (count 0) gives key number 1 and also sets Bof.
                                    auOrder[(int)iOrderNo - 1, BASOI_KEYNO - 1] = auOrder[(int)iOrderNo - 1, BASOI_KEYCOUNT - 1] + 1;
                                    if (__Usual.__InexactEquals(auOrder[(int)iOrderNo - 1, BASOI_KEYCOUNT - 1], 0))
                                    {
                                        AtBof = true;
                                    }
                                }
                                oSelection.Update(true, false);
                                lReturn = false;
                            }
                        }
                        // Related child servers are synchronized to the new position before
                        // listeners are told the record changed.
                        __UpdateRelations(RddSymbols._synchronize);

                        Notify(NotifyRecordChange);

                        ErrorBlock((Codeblock)__Usual.ToObject(uOldBlock));
                    }
                    finally
                    {
                        CompilerServices.ExitBeginSequence();
                    }
                }
                catch (Exception e)
                {
                    // Turns whatever was thrown into an error object: a WrappedException is
                    // unwrapped, an XSharp.Error is used as is, and any other exception is
                    // wrapped. The error is then reported through Error under the Seek symbol, and
                    // the result is false.
                    if (e is WrappedException)
                    {
                        oErr = new __Usual((object)((WrappedException)e).Value);
                    }
                    else if (e is XSharp.Error)
                    {
                        oErr = new __Usual((object)e);
                    }
                    else
                    {
                        oErr = new __Usual((object)XSharp.Error.WrapRawException(e));
                    }
                    ErrorBlock((Codeblock)__Usual.ToObject(uOldBlock));
                    __CreateErrorInfo(oErr);
                    Error(oErr, new __Symbol("Seek"));
                    lReturn = false;
                }
            }

            return lReturn;
        }

        [ClipperCallingConvention(new string[] { "uArg1", "uArg2", "uArg3", "uArg4", "uArg5", "uArg6", "uArg7" })]
        public virtual __Usual SetFilter(params __Usual[] args)
        {
            __Usual uArg1;
            __Usual uArg2;
            __Usual uArg3;
            __Usual uArg4;
            __Usual uArg5;
            __Usual uArg6;
            __Usual uArg7;
            bool lReturn = false;

            // parameters
            int nArgCount = args != null ? args.Length : 0;
            uArg1 = nArgCount >= 1 ? args[0] : __Usual._NIL;
            uArg2 = nArgCount >= 2 ? args[1] : __Usual._NIL;
            uArg3 = nArgCount >= 3 ? args[2] : __Usual._NIL;
            uArg4 = nArgCount >= 4 ? args[3] : __Usual._NIL;
            uArg5 = nArgCount >= 5 ? args[4] : __Usual._NIL;
            uArg6 = nArgCount >= 6 ? args[5] : __Usual._NIL;
            uArg7 = nArgCount >= 7 ? args[6] : __Usual._NIL;

            if ((bool)Notify(NotifyIntentToMove))
            {
                Commit();
                lErrorFlag = false;
                __Usual oErr;
                // The suspension count is remembered so the catch can undo a SuspendNotification
                // that ran before the failure.
                int iSuspended = iSuspendNotification;
                __Usual uOldBlock = ErrorBlock(new CodeBlock(new Func<__Usual, __Usual>(oError => { _Break(oError); return __Usual._NIL; }), "{|oError| _Break(oError)}"));
                try
                {
                    try
                    {
                        CompilerServices.EnterBeginSequence();

                        // Any existing filter is cleared before the new one is built.
                        if (!Empty(uFilter))
                        {
                            ClearFilter();
                        }
                        // The first two arguments are examined the same way. A string sets the
                        // expression text, a code block or other object becomes the filter, and a
                        // bCodeBlock supplies both. The second argument's match overrides the
                        // first's, so a string followed by a code block keeps both the text and
                        // the block.
                        if (IsString(uArg1))
                        {
                            cFilter = (string)uArg1;
                        }
                        else if (IsCodeBlock(uArg1))
                        {
                            uFilter = uArg1;
                        }
                        else if (IsInstanceOfUsual(uArg1, "bCodeBlock"))
                        {
                            cFilter = (string)IVarGet(__Usual.ToObject(uArg1), "Expression");
                            uFilter = uArg1;
                        }
                        else if (IsObject(uArg1))
                        {
                            uFilter = uArg1;
                        }
                        if (IsString(uArg2))
                        {
                            cFilter = (string)uArg2;
                        }
                        else if (IsCodeBlock(uArg2))
                        {
                            uFilter = uArg2;
                        }
                        else if (IsInstanceOfUsual(uArg2, "bCodeBlock"))
                        {
                            cFilter = (string)IVarGet(__Usual.ToObject(uArg2), "Expression");
                            uFilter = uArg2;
                        }
                        else if (IsObject(uArg2))
                        {
                            uFilter = uArg2;
                        }
                        // When there is only text and no block, the text is compiled into a block
                        // that takes the server. For example, "Age > 30" becomes {|Server| Age >
                        // 30}.
                        if (Empty(uFilter) && !Empty((__Usual)cFilter))
                        {
                            uFilter = Evaluate("{|Server| " + cFilter + "}");
                        }
                        // Arguments three to seven are stored in auFilterArg, replacing any
                        // earlier set.
                        auFilterArg = new __Array(new __Usual[] { uArg3, uArg4, uArg5, uArg6, uArg7 });
                        // Moves to the first record under the new filter with notifications held,
                        // then sends a single refresh-view notice.
                        SuspendNotification();
                        lReturn = (bool)GoTop();
                        ResetNotification();
                        Notify(NotifyRefreshView);

                        ErrorBlock((Codeblock)__Usual.ToObject(uOldBlock));
                    }
                    finally
                    {
                        CompilerServices.ExitBeginSequence();
                    }
                }
                catch (Exception e)
                {
                    if (e is WrappedException)
                    {
                        oErr = new __Usual((object)((WrappedException)e).Value);
                    }
                    else if (e is XSharp.Error)
                    {
                        oErr = new __Usual((object)e);
                    }
                    else
                    {
                        oErr = new __Usual((object)XSharp.Error.WrapRawException(e));
                    }
                    // On failure the filter text and block are cleared. If the failure came after
                    // SuspendNotification, the counter is restored before the error is reported
                    // under the SetFilter symbol.
                    cFilter = "";
                    uFilter = __Usual._NIL;
                    if (iSuspendNotification > iSuspended)
                    {
                        ResetNotification();
                    }
                    ErrorBlock((Codeblock)__Usual.ToObject(uOldBlock));
                    __CreateErrorInfo(oErr);
                    Error(oErr, new __Symbol("SetFilter"));
                }
            }
            return lReturn;
        }

        [ClipperCallingConvention(new string[] { "iOrderNo" })]
        public virtual __Usual SetOrder(params __Usual[] args)
        {
            __Usual iOrderNo;

            // parameters
            int nArgCount = args != null ? args.Length : 0;
            iOrderNo = nArgCount >= 1 ? args[0] : __Usual._NIL;

            // Accepts 0, meaning no order, up to iOrderCount. The parameter shadows the field,
            // hence this.iOrderNo.
            if (Between(iOrderNo, 0, iOrderCount) && (bool)Notify(NotifyIntentToMove))
            {
                Commit();
                this.iOrderNo = (uint)iOrderNo;
                if (this.iOrderNo != 0)
                {
                    // Recomputes the key position of the current record in the new order. A result
                    // of 0 moves to the top with notifications held, and a refresh-view notice
                    // follows in every case.
                    auOrder[(int)this.iOrderNo - 1, BASOI_KEYNO - 1] = OrderKeyNoToRecord(this.iOrderNo, iRecNo);
                    if (__Usual.__InexactEquals(auOrder[(int)this.iOrderNo - 1, BASOI_KEYNO - 1], 0))
                    {
                        SuspendNotification();
                        GoTop();
                        ResetNotification();
                    }
                }
                Notify(NotifyRefreshView);
                return true;
            }
            return false;
        }
    }
}
