/*
 * Overrides navigation, relation, notification and lock members of a DbServer subclass. Seek,
 * Skip, SetIndex and SetOrder each take one of several paths: a record-filter path when
 * aiRecordFilter is set, a scripted skip path through uSBSkip (Skip only), a selection path when
 * oSelection is set, or a plain call to the base class. Except for Skip's base call, every
 * non-base path runs only when Notify(2) returns true. The selection and scripted paths select
 * this server's work area with VoDbSelect, use raw VoDb calls, run __ProcessConcurrency and then
 * restore the earlier work area with bdbRestoreSelect. SetRelation records each non-DBSERVER child
 * in aRelationChildren and auRelation and sets lRelationsActive, after which SuspendNotification
 * and ResetNotification also forward to those children.
 */
using System;
using XSharp;
using XSharp.Internal;
using static XSharp.RT.Functions;
using static solreTor_bServer.Functions;
using Error = XSharp.Error;

namespace solreTor.bServer
{
    /// <summary>
    /// Class for handling a database server
    /// </summary>
    public partial class bDBServer : VO.DbServer
    {
        //{{{RecordSave()======================================================
        public virtual __Usual RecordSave(params __Usual[] o)
        {
            __Array aRecord;
            __Array aChildren;
            __Usual uChild;
            // The saved flag is set through RecordInfo before the snapshot is built.
            RecordInfo(DBRI_SAVED, __Usual._NIL, true);
            // The first element holds this server's own position as {RecNo, BoF, EoF}, and each
            // child adds one {child, state} pair after it, so two children give a three-element
            // result.
            aRecord = new __Array(new __Usual[] { new __Array(new __Usual[] { RecNo, BoF, EoF }) });
            aChildren = (__Array)Children;
            uint dwLen = ALen(aChildren);
            // The loop counts from 1 to ALen, and the element access subtracts one because the
            // array indexer used here is zero-based.
            for (uint dw = 1; dw <= dwLen; dw++)
            {
                uChild = aChildren[(int)dw - 1];
                // A child with its own RecordSave contributes its nested snapshot recursively; any
                // other child contributes only its RecNo.
                if (IsMethod(__Usual.ToObject(uChild), "RECORDSAVE"))
                {
                    AAdd(aRecord, new __Array(new __Usual[] { uChild, Send(uChild, "RecordSave") }));
                }
                else
                {
                    AAdd(aRecord, new __Array(new __Usual[] { uChild, IVarGet(__Usual.ToObject(uChild), "RecNo") }));
                }
            }
            return aRecord;
        } //}}}RecordSave()

        //{{{Refresh()======================================================
        public override __Usual Refresh(params __Usual[] o)
        {
            // An unbuffered record only has its changed flag cleared, while a buffered record has
            // its buffered data reset with NIL before the base Refresh runs.
            if (!(bool)RecordInfo(DBRI_BUFFERED))
            {
                RecordInfo(DBRI_CHANGED, __Usual._NIL, false);
            }
            else
            {
                RecordInfo(DBRI_BUFFEREDDATA, __Usual._NIL, __Usual._NIL);
            }
            return base.Refresh();
        } //}}}Refresh()

        //{{{ResetNotification()======================================================
        public override __Usual ResetNotification(params __Usual[] o)
        {
            // Children are reached only after SetRelation has set lRelationsActive; they receive
            // the call before this server's base ResetNotification.
            if (lRelationsActive)
            {
                AEval(aRelationChildren, new CodeBlock(new Func<__Usual, __Usual>(oServer => Send(oServer, "ResetNotification")), "{|oServer| oServer:ResetNotification()}"));
            }
            base.ResetNotification();
            // The value returned is siSuspendNotification as read after the base call.
            return siSuspendNotification;
        } //}}}ResetNotification

        //{{{Seek() ========================================================
        public override __Usual Seek(params __Usual[] o)
        {
            // Arguments are read by position, so missing trailing ones become NIL and a null array
            // counts as no arguments.
            int iParams = o != null ? o.Length : 0;
            __Usual uSearch = iParams >= 1 ? o[0] : __Usual._NIL;
            __Usual lSoftSeek = iParams >= 2 ? o[1] : __Usual._NIL;
            __Usual lLast = iParams >= 3 ? o[2] : __Usual._NIL;
            bool lFound = false;
            try
            {
                // lErrorFlag is cleared at the start of every call, whichever path is taken.
                lErrorFlag = false;

                if (aiRecordFilter != null)
                {
                    if ((bool)Notify(2))
                    {
                        // On the filter path any non-logical soft-seek value, not only NIL, is
                        // replaced by the global SetSoftSeek setting, and lLast falls back to
                        // false the same way.
                        if (!IsLogic(lSoftSeek))
                        {
                            lSoftSeek = XSharp.Core.Functions.SetSoftSeek();
                        }
                        if (!IsLogic(lLast))
                        {
                            lLast = false;
                        }
                        // The record number before the seek is stored in iRecordFilterLastRecNo
                        // before RecordFilterSeek moves the pointer.
                        iRecordFilterLastRecNo = (int)RecNo;
                        lFound = (bool)RecordFilterSeek(uSearch, lSoftSeek, lLast, false, true);
                        // Announce that a SeekRecordFilter has finished
                        Notify(3);
                    }
                }
                else if (oSelection == null)
                {
                    // With neither a record filter nor a selection, the base Seek does all the
                    // work and no Notify is sent from here.
                    lFound = (bool)base.Seek(uSearch, lSoftSeek, lLast);
                }
                else if ((bool)Notify(2))
                {
                    // The selection path works on the raw work area, so it must be current for the
                    // VoDb calls below.
                    uint dwSelect;

                    // query current workarea and select self's workarea
                    VoDbSelect(wWorkArea, out dwSelect);
                    // Here only NIL arguments get defaults: an empty search value, the global
                    // soft-seek setting and false for lLast.
                    if (IsNil(uSearch))
                    {
                        uSearch = "";
                    }
                    if (IsNil(lSoftSeek))
                    {
                        lSoftSeek = XSharp.Core.Functions.SetSoftSeek();
                    }
                    if (IsNil(lLast))
                    {
                        lLast = false;
                    }

                    // now that self is the current workarea,
                    // we can use dbcommands on it
                    if (VoDbSeek(uSearch, (bool)lSoftSeek, (bool)lLast))
                    {
                        // lFound stays false when VoDbSeek returns false; otherwise VoDbFound
                        // decides.
                        lFound = VoDbFound();
                    }

                    // While a dataserver is filtered by a selection, the seek may land in an eof range
                    oSelection.Update(true, false);
                    // Status -2 is handled by going to the bottom and skipping one further, which
                    // leaves the server at end of file, then refreshing the selection and
                    // reporting the seek as not found.
                    if (oSelection.Status == -2)
                    {
                        VoDbGoBottom();
                        VoDbSkip(1);
                        oSelection.Update(true, false);
                        lFound = false;
                    }

                    // Concurrency support
                    if (!__ProcessConcurrency(false))
                    {
                        // A failed concurrency check turns even a successful seek into a false
                        // result.
                        lFound = false;
                    }

                    // restore old workarea
                    bdbRestoreSelect(dwSelect);
                    // Notify() AFTER the Seek(), otherwise Shell mights gets an OnCurrentRecord call in the middle of the dbSeek().
                    if (lFound)
                    {
                        Notify(3);
                    }
                }

                // The finally block below still runs after this return, so the caller's array
                // receives the defaulted values.
                return lFound;
            }
            finally
            {
                // Only positions the caller supplied are written back; for example, Seek("A") with
                // one argument gets only o[0] rewritten, while soft-seek and last stay local.
                if (iParams >= 1) o[0] = uSearch;
                if (iParams >= 2) o[1] = lSoftSeek;
                if (iParams >= 3) o[2] = lLast;
            }
        }  //}}}Seek()

        //{{{SetIndex()====================================================
        public override __Usual SetIndex(params __Usual[] o)
        {
            int iParams = o != null ? o.Length : 0;
            __Usual uIndexFileName = iParams >= 1 ? o[0] : __Usual._NIL;
            bool lRet = false;

            // Without a record filter the base SetIndex runs directly, without the Notify(2) gate.
            if (aiRecordFilter == null)
            {
                // No Notify() here, RecordFilterSetIndex() is noticed only when performing an *action*
                lRet = (bool)base.SetIndex(uIndexFileName);
            }
            else if ((bool)Notify(2))
            {
                // As in Seek and Skip, the current record number is stored before the filtered
                // index change.
                iRecordFilterLastRecNo = (int)RecNo;
                lRet = (bool)RecordFilterSetIndex(uIndexFileName, false, true);
                if (lRet)
                {
                    // Notify(10) is sent only when RecordFilterSetIndex succeeded.
                    Notify(10);
                }
            }

            return lRet;
        }  //}}}SetIndex()

        //{{{SetOrder()====================================================
        public override __Usual SetOrder(params __Usual[] o)
        {
            int iParams = o != null ? o.Length : 0;
            __Usual uOrder = iParams >= 1 ? o[0] : __Usual._NIL;
            __Usual uIndexFileName = iParams >= 2 ? o[1] : __Usual._NIL;
            bool lRet = false;

            if (aiRecordFilter == null)
            {
                // Notify() is no good here; If SetOrder() executes while another SetOrder() happens
                // somewhere deep inside, the global lock system gets confused.
                lRet = (bool)base.SetOrder(uOrder, uIndexFileName);
            }
            else if ((bool)Notify(2))
            {
                // The order number is taken first so that Notify(10) fires only when the active
                // order really changed, not whenever RecordFilterSetOrder returns true.
                int iOldOrder = (int)IndexOrd();
                // Unlike Seek, SetIndex and Skip, this path stores 0 rather than the current
                // record number.
                iRecordFilterLastRecNo = 0;
                lRet = (bool)RecordFilterSetOrder(uOrder, uIndexFileName, false, true);
                if (IndexOrd() != iOldOrder)
                {
                    Notify(10);
                }
            }

            return lRet;
        }  //}}}SetOrder()

        //{{{SetRelation()============================================================
        public override __Usual SetRelation(params __Usual[] o)
        {
            // Four positional arguments are read: child, relation, relation text and the selective
            // flag; only the relation text is written back at the end.
            int iParams = o != null ? o.Length : 0;
            __Usual oChild = iParams >= 1 ? o[0] : __Usual._NIL;
            __Usual uRelation = iParams >= 2 ? o[1] : __Usual._NIL;
            __Usual cRelation = iParams >= 3 ? o[2] : __Usual._NIL;
            __Usual lSelective = iParams >= 4 ? o[3] : __Usual._NIL;
            bool lRetVal;
            string cRelExpr;
            __Usual bRelation = __Usual._NIL;
            __Usual oError;
            __Usual cbOldErrorBlock;
            uint dwPos;
            uint dwVarLen;

            try
            {
                // cRelExpr starts empty, so a codeblock relation without a string text is stored
                // with an empty expression.
                cRelExpr = "";
                lErrorFlag = false;

                // An empty child or a DBSERVER instance is handed to the base SetRelation; any
                // other object goes through the scripted relation handling below.
                if (Empty(oChild) || IsInstanceOf(__Usual.ToObject(oChild), "DBSERVER"))
                {
                    lRetVal = (bool)base.SetRelation(oChild, uRelation, cRelation, lSelective);
                }
                else
                {
                    // While the relation is set up, this error block turns any runtime error into
                    // a WrappedException so the catch below receives it; the previous block is
                    // kept to be restored.
                    cbOldErrorBlock = ErrorBlock(new CodeBlock(oErr => { throw new WrappedException(__Usual.ToObject(oErr)); }, "{|oError| _Break(oError)}"));
                    lErrorFlag = false;

                    try
                    {
                        try
                        {
                            // EnterBeginSequence is paired with ExitBeginSequence in the finally
                            // below, so the sequence is left even when an exception is thrown.
                            XSharp.Internal.CompilerServices.EnterBeginSequence();

                            //Send "SEEK" to the child only if the script shall be evaluated
                            if (!(bool)Send(oChild, "Notify", 2))
                            {
                                //Dbserver has actively denied this.
                                throw new XSharp.Internal.WrappedException(__Usual.ToObject(__Usual._NIL));
                            }

                            // A codeblock or object is used as the relation as given; its text
                            // comes from cRelation when that is a string, otherwise a BCODEBLOCK's
                            // Expression is stored into cRelation, which reaches the caller
                            // through o[2] while cRelExpr stays empty.
                            if (IsCodeBlock(uRelation) || IsObject(uRelation))
                            {
                                bRelation = uRelation;
                                if (IsString(cRelation))
                                {
                                    cRelExpr = (string)cRelation;
                                }
                                else if (IsInstanceOfUsual(uRelation, "BCODEBLOCK"))
                                {
                                    cRelation = IVarGet(__Usual.ToObject(uRelation), "Expression");
                                }
                            }
                            else
                            {
                                // A string becomes the body of a codeblock with a Server
                                // parameter, so "CUSTNO" is compiled as {|Server| CUSTNO}.
                                if (IsString(uRelation))
                                {
                                    cRelExpr = (string)uRelation;
                                    bRelation = Evaluate("{|Server| " + cRelExpr + "}");
                                }
                                else if (IsSymbol(uRelation))
                                {
                                    // A symbol is read from the parent as a field, so #CUSTNO
                                    // becomes {|Server| Server:CUSTNO}.
                                    cRelExpr = AsString(uRelation);
                                    bRelation = Evaluate("{|Server| Server:" + cRelExpr + "}");
                                }
                                else if (IsArray(uRelation) && !Empty(uRelation))
                                {
                                    // An array is joined with "+Server:" between elements, so
                                    // {"A","B","C"} gives "A+Server:B+Server:C": the first element
                                    // is used as written and only later ones get the prefix.
                                    dwVarLen = ALen((__Array)uRelation);
                                    cRelExpr = AsString(((__Array)uRelation)[0]);
                                    for (dwPos = 2; dwPos <= dwVarLen; dwPos++)
                                    {
                                        cRelExpr = cRelExpr + "+Server:" + AsString(((__Array)uRelation)[(int)dwPos - 1]);
                                    }
                                    bRelation = Evaluate("{|Server| " + cRelExpr + "}");
                                }
                            }

                            // The child is added to aRelationChildren only once, however often its
                            // relation is set.
                            if (AScan(aRelationChildren, oChild) == 0)
                            {
                                AAdd(aRelationChildren, oChild);
                            }

                            // Rows are matched on their first column with inexact equality; a
                            // child with no row gets a new three-element row, so setting a
                            // relation again for the same child overwrites its row.
                            dwPos = AScan(auRelation, new CodeBlock(uItem => __Usual.__InexactEquals(((__Array)uItem)[0], oChild), "{|auRelation| auRelation[1]=oChild}"));
                            if (dwPos == 0)
                            {
                                AAdd(auRelation, ArrayCreate(3));
                                dwPos = ALen(auRelation);
                            }

                            // Each row holds the child, the expression text and the codeblock, in
                            // that order.
                            auRelation[(int)dwPos - 1, 0] = oChild;
                            auRelation[(int)dwPos - 1, 1] = cRelExpr;
                            auRelation[(int)dwPos - 1, 2] = bRelation;

                            // From here on, SuspendNotification and ResetNotification also forward
                            // to every child in aRelationChildren.
                            lRelationsActive = true;

                            //Parse Current Values to the Child by sending a SEEK
                            Send(oChild, "Seek", XSharp.RT.Functions.Eval(bRelation, this));

                            //Perform Selective Relationing if Uses a NestedRelation.
                            if (IsLogic(lSelective) && (bool)lSelective)
                            {
                                // The selective call is made only when lSelective is a logical
                                // true; NIL or any other type skips it.
                                Send(oChild, "__AcceptSelectiveRelation", this, wWorkArea, bRelation);
                            }

                            // Notify(20) is sent to the child after its seek and the optional
                            // selective step.
                            Send(oChild, "Notify", 20);

                            lRetVal = true;
                        }
                        finally
                        {
                            XSharp.Internal.CompilerServices.ExitBeginSequence();
                        }
                    }
                    catch (Exception oException)
                    {
                        // The caught exception is turned into one error value: the wrapped value,
                        // the Error itself, or a wrapped raw exception.
                        if (oException is XSharp.Internal.WrappedException)
                        {
                            oError = ((XSharp.Internal.WrappedException)oException).Value;
                        }
                        else if (oException is Error)
                        {
                            oError = oException;
                        }
                        else
                        {
                            oError = Error.WrapRawException(oException);
                        }
                        // The old error block is restored here and again after the try, so both
                        // the failure and the success path end with it in place.
                        ErrorBlock((Codeblock)__Usual.ToObject(cbOldErrorBlock));
                        // A denial by the child throws a wrapped NIL, so oHLStatus and oErrorInfo
                        // stay unchanged and only false is returned.
                        if (!Empty(oError))
                        {
                            oHLStatus = __GenerateStatusHL((Error)__Usual.ToObject(oError));
                            oErrorInfo = (Error)__Usual.ToObject(oError);
                        }
                        lRetVal = false;
                    }

                    ErrorBlock((Codeblock)__Usual.ToObject(cbOldErrorBlock));
                }

                return lRetVal;
            }
            finally
            {
                // Only cRelation is written back, carrying any Expression read from a BCODEBLOCK
                // relation.
                if (iParams >= 3) o[2] = cRelation;
            }
        } //}}}SetRelation()

        //{{{Skip()========================================================
        /// <summary>
        /// Moves the record pointer within the dataserver
        /// </summary>
        /// <param name="o">Number of records to skip</param>
        public override __Usual Skip(params __Usual[] o)
        {
            bool lRetOk = false;
            int iOldRecNo = 0;
            // A NIL or missing count is later taken as one record.
            int iParams = o != null ? o.Length : 0;
            __Usual uRecords = iParams >= 1 ? o[0] : __Usual._NIL;
            int iSkip;
            uint dwSelect;
            __Usual uValue;
            lErrorFlag = false;

            // The filter path stores the current record number and lets RecordFilterSkip move the
            // pointer.
            if (aiRecordFilter != null)
            {
                if ((bool)Notify(2))
                {
                    iSkip = IsNil(uRecords) ? 1 : (int)uRecords;
                    iRecordFilterLastRecNo = (int)RecNo;
                    lRetOk = (bool)RecordFilterSkip(iSkip, false, true);
                    if (lRetOk)
                    {
                        // The requested count is passed along with Notify(3) only after a
                        // successful filtered skip.
                        Notify(3, iSkip);
                    }
                }
            }
            else if (!Empty(uSBSkip))
            {
                // When uSBSkip is set, it is evaluated once per step with a direction of 0, 1 or
                // -1 instead of calling the base Skip.
                if ((bool)Notify(2))
                {
                    iSkip = IsNil(uRecords) ? 1 : (int)uRecords;
                    // skipAtBof is cleared on each call and set again only when a backward
                    // scripted skip reaches beginning of file.
                    skipAtBof = false;
                    // Notification stays suspended until the work area is restored, when
                    // ResetNotification lifts it again.
                    SuspendNotification();
                    // query current workarea and select self's workarea
                    VoDbSelect(wWorkArea, out dwSelect);
                    // A zero skip evaluates uSBSkip once with 0, and any non-logical result counts
                    // as success.
                    if (iSkip == 0)
                    {
                        uValue = Eval(uSBSkip, this, 0);
                        if (IsLogic(uValue))
                        {
                            lRetOk = (bool)uValue;
                        }
                        else
                        {
                            lRetOk = true;
                        }
                    }
                    else if (iSkip > 0)
                    {
                        lRetOk = true;
                        // Forward stepping stops on a false result, at end of file or when the
                        // count runs out; for example, Skip(3) with EOF reached after the second
                        // step evaluates the block twice and still returns true.
                        while (lRetOk && !VoDbEof() && iSkip > 0)
                        {
                            uValue = Eval(uSBSkip, this, 1);
                            if (IsLogic(uValue))
                            {
                                lRetOk = (bool)uValue;
                            }
                            iSkip--;
                        }
                    }
                    else if (iSkip < 0)
                    {
                        lRetOk = true;
                        while (lRetOk && !VoDbBof() && iSkip < 0)
                        {
                            // The record number before each backward step is kept so the pointer
                            // can return to it if that step reaches beginning of file.
                            iOldRecNo = (int)VoDbRecno();
                            uValue = Eval(uSBSkip, this, -1);
                            if (IsLogic(uValue))
                            {
                                lRetOk = (bool)uValue;
                            }
                            iSkip++;
                        }
                        // When the loop never ran because the pointer was already at beginning of
                        // file, iOldRecNo is still 0, so no Goto happens and only skipAtBof is
                        // set.
                        if (VoDbBof())
                        {
                            if (iOldRecNo > 0)
                            {
                                VoDbGoto(iOldRecNo);
                            }
                            skipAtBof = true;
                        }
                    }

                    // Concurrency support
                    if (!__ProcessConcurrency(false))
                    {
                        lRetOk = false;
                    }

                    bdbRestoreSelect(dwSelect);
                    ResetNotification();
                    if (lRetOk)
                    {
                        // iSkip has been counted down to zero by the loops, so the requested count
                        // is read again from uRecords for Notify(3).
                        Notify(3, IsNil(uRecords) ? 1 : (int)uRecords);
                    }
                }
            }
            else if (oSelection == null)
            {
                // With no filter, scripted skip or selection, the base Skip is used without the
                // Notify(2) gate.
                lRetOk = (bool)base.Skip(uRecords);
            }
            else if ((bool)Notify(2))
            {
                // query current workarea and select self's workarea
                VoDbSelect(wWorkArea, out dwSelect);
                iSkip = IsNil(uRecords) ? 1 : (int)uRecords;

                if (iSkip > 0)
                {
                    // The pointer moves one record at a time so the selection status can be
                    // checked after every step.
                    for (int i = 1; i <= iSkip; i++)
                    {
                        lRetOk = VoDbSkip(1);
                        // update selection information
                        oSelection.Update(true, false);

                        // we cannot skip if
                        if (!lRetOk)                            // IF the last skip failed
                        {
                            break;
                        }
                        if (oSelection.Status == 1)             // IF the new record is just after the selection's last row
                        {
                            break;
                        }
                        if (oSelection.Status == -2)            // IF the oSelection is over
                        {
                            // Past the selection the pointer is moved to end of file and the
                            // selection is refreshed there.
                            VoDbGoBottom();
                            VoDbSkip(1);
                            oSelection.Update(true, false);
                            break;
                        }
                    }
                }
                else if (iSkip < 0)
                {
                    // The starting record is kept so the pointer can go back to it when a backward
                    // step leaves the selection.
                    iOldRecNo = (int)VoDbRecno();

                    // At end of file, a seek value is derived from oSelection.SelectionValue with
                    // bValueDecrease for descending orders or bValueIncrease otherwise, and a soft
                    // seek on it sets the start point for the backward steps.
                    if (VoDbEof())
                    {
                        if ((bool)DbOrderInfo(OrderInfoDescending))
                        {
                            uValue = bValueDecrease(oSelection.SelectionValue);
                        }
                        else
                        {
                            uValue = bValueIncrease(oSelection.SelectionValue);
                        }
                        VoDbSeek(uValue, true);
                    }

                    // Abs turns the negative count into the number of single backward steps.
                    for (int i = 1; i <= (int)Abs(iSkip); i++)
                    {
                        lRetOk = VoDbSkip(-1);
                        // update selection information
                        oSelection.Update(true, false);

                        // we cannot skip if
                        if (!lRetOk)                            // IF the last skip failed
                        {
                            break;
                        }
                        if (oSelection.Status == -1)            // IF the oSelection is just before the start of the selection
                        {
                            break;
                        }
                        if (oSelection.Status == -2)            // IF the oSelection is after the end of the selection
                        {
                            // The pointer goes back to the last record found inside the selection,
                            // and Status is forced to -1 after the refresh.
                            VoDbGoto(iOldRecNo);
                            oSelection.Update(true, false);
                            oSelection.Status = -1;
                            break;
                        }
                        // IF the new record is inside the selection
                        iOldRecNo = (int)VoDbRecno();
                    }
                }
                else
                {
                    // force a determination of the current
                    // status (ok/lt/gt), without evaluating eof/bof.
                    lRetOk = VoDbSkip(0);
                    // update selection information
                    oSelection.Update(true, false);
                }

                // Concurrency support
                if (!__ProcessConcurrency(false))
                {
                    // A failed concurrency check makes the whole skip report false.
                    lRetOk = false;
                }

                // restore old workarea
                bdbRestoreSelect(dwSelect);
                if (lRetOk)
                {
                    // On this path iSkip is never changed, so Notify(3) receives the requested
                    // count.
                    Notify(3, iSkip);
                }
            }
            return lRetOk;
        }  //}}}Skip()

        //{{{SuspendNotification()====================================================
        public override __Usual SuspendNotification(params __Usual[] o)
        {
            // As in ResetNotification, children are reached only once lRelationsActive is set, and
            // they are suspended before this server.
            if (lRelationsActive)
            {
                AEval(aRelationChildren, new CodeBlock(new Func<__Usual, __Usual>(oServer => Send(oServer, "SuspendNotification")), "{|oServer| oServer:SuspendNotification()}"));
            }
            base.SuspendNotification();
            return siSuspendNotification;
        } //}}}SuspendNotification

        //{{{UnLock()========================================================
        public override __Usual UnLock(params __Usual[] o)
        {
            int iParams = o != null ? o.Length : 0;
            __Usual iRecNo = iParams >= 1 ? o[0] : __Usual._NIL;

            // The record is flushed only when no record number is given or the given one matches
            // RecNo inexactly, and only when no buffered append is pending.
            if (IsNil(iRecNo) || __Usual.__InexactEquals(RecNo, iRecNo))
            {
                if (!(bool)RecordInfo(DBRI_BUFFEREDAPPENDPENDING))
                {
                    RecordFlush();
                }
            }

            // The base UnLock always runs with the given record number, whether or not a flush
            // happened.
            return base.UnLock(iRecNo);
        } //}}}UnLock
    }
}
