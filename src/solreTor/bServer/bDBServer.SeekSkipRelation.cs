using System;
using XSharp;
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
            __Array yaArray;
            __Array yaChildren;
            __Usual yuChild;
            RecordInfo(6004, __Usual._NIL, true);
            yaArray = new __Array(new __Usual[] { new __Array(new __Usual[] { RecNo, BoF, EoF }) });
            yaChildren = (__Array)Children;
            uint yaLen = ALen(yaChildren);
            for (uint ya = 1; ya <= yaLen; ya++)
            {
                yuChild = yaChildren[(int)ya - 1];
                if (IsMethod(__Usual.ToObject(yuChild), "RECORDSAVE"))
                {
                    AAdd(yaArray, new __Array(new __Usual[] { yuChild, Send(yuChild, "RecordSave") }));
                }
                else
                {
                    AAdd(yaArray, new __Array(new __Usual[] { yuChild, IVarGet(__Usual.ToObject(yuChild), "RecNo") }));
                }
            }
            return yaArray;
        } //}}}RecordSave()

        //{{{Refresh()======================================================
        public override __Usual Refresh(params __Usual[] o)
        {
            // - LookUp -
            if (!(bool)RecordInfo(6001))
            {
                RecordInfo(6003, __Usual._NIL, false);
            }
            else
            {
                RecordInfo(6002, __Usual._NIL, (__Array)null);
            }
            return base.Refresh();
        } //}}}Refresh()

        //{{{ResetNotification()======================================================
        public override __Usual ResetNotification(params __Usual[] o)
        {
            if (lRelationsActive)
            {
                AEval(aRelationChildren, new CodeBlock(new Func<__Usual, __Usual>(oServer => Send(oServer, "ResetNotification")), "{|oServer| oServer:ResetNotification()}"));
            }
            base.ResetNotification();
            return siSuspendNotification;
        } //}}}ResetNotification

        //{{{Seek() ========================================================
        public override __Usual Seek(params __Usual[] o)
        {
            int iParams = o != null ? o.Length : 0;
            __Usual uSearch = iParams >= 1 ? o[0] : __Usual._NIL;
            __Usual lSoftSeek = iParams >= 2 ? o[1] : __Usual._NIL;
            __Usual lLast = iParams >= 3 ? o[2] : __Usual._NIL;
            bool fFound = false;
            try
            {
                lErrorFlag = false;

                if (aiRecordFilter != null)
                {
                    if ((bool)Notify(2))
                    {
                        if (!IsLogic(lSoftSeek))
                        {
                            lSoftSeek = XSharp.Core.Functions.SetSoftSeek();
                        }
                        if (!IsLogic(lLast))
                        {
                            lLast = false;
                        }
                        iRecordFilterLastRecNo = (int)RecNo;
                        fFound = (bool)RecordFilterSeek(uSearch, lSoftSeek, lLast, false, true);
                        // Announce that a SeekRecordFilter has finished
                        Notify(3);
                    }
                }
                else if (oSelection == null)
                {
                    fFound = (bool)base.Seek(uSearch, lSoftSeek, lLast);
                }
                else if ((bool)Notify(2))
                {
                    uint hw;

                    // query current workarea and select self's workarea
                    VoDbSelect(wWorkArea, out hw);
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
                        fFound = VoDbFound();
                    }

                    // While a dataserver is filtered by a selection, the seek may land in an eof range
                    oSelection.Update(true, false);
                    if (oSelection.Status == -2)
                    {
                        VoDbGoBottom();
                        VoDbSkip(1);
                        oSelection.Update(true, false);
                        fFound = false;
                    }

                    // Concurrency support
                    if (!__ProcessConcurrency(false))
                    {
                        fFound = false;
                    }

                    // restore old workarea
                    bdbRestoreSelect(hw);
                    // Notify() AFTER the Seek(), otherwise Shell mights gets an OnCurrentRecord call in the middle of the dbSeek().
                    if (fFound)
                    {
                        Notify(3);
                    }
                }

                return fFound;
            }
            finally
            {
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
            bool fRet = false;

            if (aiRecordFilter == null)
            {
                // No Notify() here, RecordFilterSetIndex() is noticed only when performing an *action*
                fRet = (bool)base.SetIndex(uIndexFileName);
            }
            else if ((bool)Notify(2))
            {
                iRecordFilterLastRecNo = (int)RecNo;
                fRet = (bool)RecordFilterSetIndex(uIndexFileName, false, true);
                if (fRet)
                {
                    Notify(10);
                }
            }

            return fRet;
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
                int iOldOrder = (int)IndexOrd();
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
            int iParams = o != null ? o.Length : 0;
            __Usual oChild = iParams >= 1 ? o[0] : __Usual._NIL;
            __Usual uRelation = iParams >= 2 ? o[1] : __Usual._NIL;
            __Usual cRelation = iParams >= 3 ? o[2] : __Usual._NIL;
            __Usual lSelective = iParams >= 4 ? o[3] : __Usual._NIL;
            bool lRetVal;
            string cRelExpr;
            __Usual bRelation = __Usual._NIL;
            __Usual oError;
            __Usual xRetVal;
            uint wTempWA;
            uint dwVarLen;

            try
            {
                cRelExpr = "";
                lErrorFlag = false;

                if (Empty(oChild) || IsInstanceOf(__Usual.ToObject(oChild), "DBSERVER"))
                {
                    lRetVal = (bool)base.SetRelation(oChild, uRelation, cRelation, lSelective);
                }
                else
                {
                    xRetVal = ErrorBlock(new CodeBlock(new Func<__Usual, __Usual>(oErr => { throw new XSharp.Internal.WrappedException(__Usual.ToObject(oErr)); }), "{|oError| _Break(oError)}"));
                    lErrorFlag = false;

                    try
                    {
                        try
                        {
                            XSharp.Internal.CompilerServices.EnterBeginSequence();

                            //Send "SEEK" to the child only if the script shall be evaluated
                            if (!(bool)Send(oChild, "Notify", 2))
                            {
                                //Dbserver has actively denied this.
                                throw new XSharp.Internal.WrappedException(__Usual.ToObject(__Usual._NIL));
                            }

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
                                if (IsString(uRelation))
                                {
                                    cRelExpr = (string)uRelation;
                                    bRelation = Evaluate("{|Server| " + cRelExpr + "}");
                                }
                                else if (IsSymbol(uRelation))
                                {
                                    cRelExpr = AsString(uRelation);
                                    bRelation = Evaluate("{|Server| Server:" + cRelExpr + "}");
                                }
                                else if (IsArray(uRelation) && !Empty(uRelation))
                                {
                                    dwVarLen = ALen((__Array)uRelation);
                                    cRelExpr = AsString(((__Array)uRelation)[0]);
                                    for (wTempWA = 2; wTempWA <= dwVarLen; wTempWA++)
                                    {
                                        cRelExpr = cRelExpr + "+Server:" + AsString(((__Array)uRelation)[(int)wTempWA - 1]);
                                    }
                                    bRelation = Evaluate("{|Server| " + cRelExpr + "}");
                                }
                            }

                            if (AScan(aRelationChildren, oChild) == 0)
                            {
                                AAdd(aRelationChildren, oChild);
                            }

                            wTempWA = AScan(auRelation, new CodeBlock(new Func<__Usual, __Usual>(uItem => __Usual.__InexactEquals(((__Array)uItem)[0], oChild)), "{|auRelation| auRelation[1]=oChild}"));
                            if (wTempWA == 0)
                            {
                                AAdd(auRelation, ArrayCreate(3));
                                wTempWA = ALen(auRelation);
                            }

                            auRelation[(int)wTempWA - 1, 0] = oChild;
                            auRelation[(int)wTempWA - 1, 1] = cRelExpr;
                            auRelation[(int)wTempWA - 1, 2] = bRelation;

                            lRelationsActive = true;

                            //Parse Current Values to the Child by sending a SEEK
                            Send(oChild, "Seek", XSharp.RT.Functions.Eval(bRelation, this));

                            //Perform Selective Relationing if Uses a NestedRelation.
                            if (IsLogic(lSelective) && (bool)lSelective)
                            {
                                Send(oChild, "__AcceptSelectiveRelation", this, wWorkArea, bRelation);
                            }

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
                        ErrorBlock((Codeblock)__Usual.ToObject(xRetVal));
                        if (!Empty(oError))
                        {
                            oHLStatus = __GenerateStatusHL((Error)__Usual.ToObject(oError));
                            oErrorInfo = (Error)__Usual.ToObject(oError);
                        }
                        lRetVal = false;
                    }

                    ErrorBlock((Codeblock)__Usual.ToObject(xRetVal));
                }

                return lRetVal;
            }
            finally
            {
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
            int iParams = o != null ? o.Length : 0;
            __Usual uRecords = iParams >= 1 ? o[0] : __Usual._NIL;
            int x;
            uint hw;
            __Usual u;
            lErrorFlag = false;

            if (aiRecordFilter != null)
            {
                if ((bool)Notify(2))
                {
                    x = IsNil(uRecords) ? 1 : (int)uRecords;
                    iRecordFilterLastRecNo = (int)RecNo;
                    lRetOk = (bool)RecordFilterSkip(x, false, true);
                    if (lRetOk)
                    {
                        Notify(3, x);
                    }
                }
            }
            else if (!Empty(uSBSkip))
            {
                if ((bool)Notify(2))
                {
                    x = IsNil(uRecords) ? 1 : (int)uRecords;
                    skipAtBof = false;
                    SuspendNotification();
                    // query current workarea and select self's workarea
                    VoDbSelect(wWorkArea, out hw);
                    if (x == 0)
                    {
                        u = XSharp.RT.Functions.Eval(uSBSkip, this, 0);
                        if (IsLogic(u))
                        {
                            lRetOk = (bool)u;
                        }
                        else
                        {
                            lRetOk = true;
                        }
                    }
                    else if (x > 0)
                    {
                        lRetOk = true;
                        while (lRetOk && !VoDbEof() && x > 0)
                        {
                            u = XSharp.RT.Functions.Eval(uSBSkip, this, 1);
                            if (IsLogic(u))
                            {
                                lRetOk = (bool)u;
                            }
                            x--;
                        }
                    }
                    else if (x < 0)
                    {
                        lRetOk = true;
                        while (lRetOk && !VoDbBof() && x < 0)
                        {
                            iOldRecNo = (int)VoDbRecno();
                            u = XSharp.RT.Functions.Eval(uSBSkip, this, -1);
                            if (IsLogic(u))
                            {
                                lRetOk = (bool)u;
                            }
                            x++;
                        }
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

                    bdbRestoreSelect(hw);
                    ResetNotification();
                    if (lRetOk)
                    {
                        Notify(3, IsNil(uRecords) ? 1 : (int)uRecords);
                    }
                }
            }
            else if (oSelection == null)
            {
                lRetOk = (bool)base.Skip(uRecords);
            }
            else if ((bool)Notify(2))
            {
                // query current workarea and select self's workarea
                VoDbSelect(wWorkArea, out hw);
                x = IsNil(uRecords) ? 1 : (int)uRecords;

                if (x > 0)
                {
                    for (int i = 1; i <= x; i++)
                    {
                        lRetOk = VoDbSkip(1);
                        // update selection information
                        oSelection.Update(true, false);

                        // we cannot skip if
                        if (!lRetOk)                            // IF the last skip failed
                        {
                            break;
                        }
                        if (oSelection.Status == 1)             // IF the new record is inside the selection
                        {
                            break;
                        }
                        if (oSelection.Status == -2)            // IF the oSelection is over
                        {
                            VoDbGoBottom();
                            VoDbSkip(1);
                            oSelection.Update(true, false);
                            break;
                        }
                    }
                }
                else if (x < 0)
                {
                    iOldRecNo = (int)VoDbRecno();

                    if (VoDbEof())
                    {
                        if ((bool)DbOrderInfo(22))
                        {
                            u = bValueDecrease(oSelection.SelectionValue);
                        }
                        else
                        {
                            u = bValueIncrease(oSelection.SelectionValue);
                        }
                        VoDbSeek(u, true);
                    }

                    for (int i = 1; i <= (int)Abs(x); i++)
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
                    lRetOk = false;
                }

                // restore old workarea
                bdbRestoreSelect(hw);
                if (lRetOk)
                {
                    Notify(3, x);
                }
            }
            return lRetOk;
        }  //}}}Skip()

        //{{{SuspendNotification()====================================================
        public override __Usual SuspendNotification(params __Usual[] o)
        {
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

            if (IsNil(iRecNo) || __Usual.__InexactEquals(RecNo, iRecNo))
            {
                if (!(bool)RecordInfo(6006))
                {
                    RecordFlush();
                }
            }

            return base.UnLock(iRecNo);
        } //}}}UnLock
    }
}
