/*
 * Serves data-server state from arrays: alDeleted is read as one deleted flag per record, and a
 * non-null auData marks the server as open. The current position is the 1-based iRecNo together
 * with the AtBof and AtEof flags. When an order is active (iOrderNo above zero), navigation goes
 * through that order's row in auOrder, whose key list pairs key values with record numbers. A
 * selection object installed by __AcceptSelectiveRelation takes over how BoF, EoF and RecCount are
 * worked out. __Eval walks records with notifications suspended and records errors through
 * __CreateErrorInfo for ErrInfo.
 */
using XSharp;
using System;
using VO;
using static XSharp.RT.Functions;
using static solreTor_bServer.Functions;
using XSharp.RDD.Enums;
namespace solreTor.bServer
{
    public partial class bArrayServer : DataServer
    {
        internal static bool IsHandlingError;
        // Pointers to database file
        protected __Array alDeleted;
        /// <summary>
        /// Used reports whether this is non-null, and the finalizer calls Close only in that case.
        /// </summary>
        protected __Array auData;
        protected __Array auRecordEmpty;          // dummy record
        protected __Array auRecord;

        // Database state
        protected bool lRecordChanged;       // Record buffer has been changed
        /// <summary>
        /// Past the last record this is set to iLastRec + 1, as GoTo2 and the ordered branch of
        /// __GoBottom do. On an empty table the physical branch of __GoBottom puts it at 1 with
        /// both boundary flags set.
        /// </summary>
        protected int iRecNo;                //   Current record number
        protected int iLastRec;              //  Last record
        protected bool AtEof;                // End of file
        protected bool AtBof;                // Beginning of file
        protected bool lReadOnly;            // Read only flag
        protected bool lAnsi;                // Use ANSI/DOS translation
        protected int iDeletedScope;         // Scope of deleted records
        protected int iDataFormat;           // Format of datafile

        // Index info
        protected uint iOrderNo;             // Current index number
        protected uint iOrderCount;          // Number of indexes open (not counting structural)
        /// <summary>
        /// One row per order, read with BASOI_* column constants minus one because the constants
        /// are 1-based. BASOI_KEYLIST holds entries of key value and record number, BASOI_KEYNO is
        /// the current 1-based position in that list, and BASOI_KEYCOUNT is the number of entries.
        /// </summary>
        protected __Array auOrder;           // Index information
        protected string cFilter;            // Filter
        /// <summary>
        /// Treated as active when not empty. It is evaluated with this server followed by the first
        /// five elements of auFilterArg, and a false result makes __GoBottom step back past the
        /// record.
        /// </summary>
        protected __Usual uFilter;          // Filter as Codeblock
        protected __Array auFilterArg;
        protected __Array auRelation;        // Relation
        protected uint iRelationCount;       // # of relations
        /// <summary>
        /// Set by __CreateErrorInfo and cleared when __Eval starts; ErrInfo hands out oErrorInfo
        /// only while this is true.
        /// </summary>
        protected bool lErrorFlag;
        protected object oErrorInfo;
        protected int iSuspendNotification;
        /// <summary>
        /// When set, BoF and EoF read its Status, and RecCount counts the keys matching its
        /// SelectionValue instead of returning iLastRec.
        /// </summary>
        protected bDSSelection oSelection;
        protected __Array auProperty;

        public override __Usual BoF
        {
            get
            {
                bool isBoundary;
                if (oSelection != null)
                {
                    // Status -1 or -2 counts as the top boundary, and AtBof is still honoured, so
                    // a move before the first record also reports BoF.
                    isBoundary = InList((__Usual)oSelection.Status, - 1, - 2) || AtBof;
                }
                else
                {
                    isBoundary = AtBof;
                }
                return isBoundary;
            }
        }

        public virtual __Usual Children
        {
            get
            {
                var aChildren = new __Array(new __Usual[0]);
                // Relations are numbered from 1 and shifted by one for the array. Rows whose
                // child-server slot is empty are left out, so the result can be shorter than
                // iRelationCount.
                for (var x = 1; x <= iRelationCount; x++)
                {
                    if (!Empty(auRelation[x-1,BASRELI_CHILDSERVER - 1]))
                    {
                        AAdd(aChildren, auRelation[x-1,BASRELI_CHILDSERVER - 1]);
                    }
                }
                return aChildren;
            }
        }

        public virtual __Usual Data => auData;

        public override __Usual DBStruct
        {
            get
            {
                // One row per field with four columns, in this order: name, value type, length and
                // decimals, taken from each DataField's FieldSpec.
                __Array aStruct = ArrayNew(new __Usual[] { wFieldCount, 4 });
                DataField oField;
                FieldSpec oFieldSpec;
                for (var x = 1u; x <= wFieldCount; x += 1)
                {
                    oField = (DataField)__Usual.ToObject(aDataFields[(int)x-1]);
                    oFieldSpec = (FieldSpec)__Usual.ToObject(oField.FieldSpec);
                    aStruct[(int)x-1,0] = oField.Name;
                    aStruct[(int)x-1,1] = oFieldSpec.ValType;
                    aStruct[(int)x-1,2] = oFieldSpec.Length;
                    aStruct[(int)x-1,3] = oFieldSpec.Decimals;
                }

                return aStruct;
            }
        }

        public virtual __Usual Deleted
        {
            get
            {
                bool isDeleted = default;
                // AtEof is tested first, so at the past-the-end position iLastRec + 1 the deleted
                // flags are not read.
                if (!AtEof && (bool) alDeleted[iRecNo-1])
                {
                    isDeleted = true;
                }
                return isDeleted;
            }
        }

        public virtual __Usual DeletedScope
        {
            get
            {
                return iDeletedScope;
            }
            set
            {
                __Usual uScope = value;
                // Because of the inexact comparison, assigning the current scope again changes
                // nothing and sends no notification; only a real change notifies with
                // NotifyFileChange.
                if (__Usual.__InexactNotEquals(iDeletedScope, uScope))
                {
                    iDeletedScope = (int) uScope;
                    Notify(NotifyFileChange);
                }
            }
        }

        public override __Usual EoF
        {
            get
            {
                bool isBoundary;
                if (oSelection != null)
                {
                    // Status 1 or -2 counts as the bottom boundary; -2 appears in both BoF and
                    // EoF, so that status reports both at once. With a selection, AtEof is not
                    // consulted.
                    isBoundary = InList((__Usual)oSelection.Status, 1, - 2);
                }
                else
                {
                    isBoundary = AtEof;
                }
                return isBoundary;
            }
        }

        public virtual __Usual ErrInfo{ 
            get {
                object errorObject = default;
                // Without a recorded error the result wraps a null object.
                if (lErrorFlag)
                {
                    errorObject = oErrorInfo;
                }
                return new __Usual(errorObject);
            }
        }

        public virtual __Usual Filter
        {
            get
            {
                return cFilter;
            }
            set
            {
                SetFilter(value);
            }
        }

        public virtual __Usual LastRec
        {
            get
            {
                return iLastRec;
            }
        }

        public virtual __Usual OrderBottomScope
        {
            get
            {
                return OrderInfo((int)DbOrder_Info.DBOI_SCOPEBOTTOM);
            }
            set
            {
                OrderInfo((int)DbOrder_Info.DBOI_SCOPEBOTTOM, __Usual._NIL, __Usual._NIL, value);
            }
        }

        public virtual __Usual OrderKeyVal
        {
            get
            {
                return OrderInfo(OrderInfoKeyValue);
            }
        }

        public virtual __Usual OrderTopScope
        {
            get
            {
                return OrderInfo((int)DbOrder_Info.DBOI_SCOPETOP);
            }
            set
            {
                OrderInfo((int)DbOrder_Info.DBOI_SCOPETOP, __Usual._NIL, __Usual._NIL, value);
            }
        }

        public virtual __Usual ReadOnly
        {
            get
            {
                return lReadOnly;
            }
            set
            {
                lReadOnly = (bool) value;
            }
        }

        public override __Usual RecCount
        {
            get
            {
                var iCount = 0;
                if (oSelection == null)
                {
                    iCount=iLastRec;
                }
                else
                {
                    // Counting moves the record pointer, so the position is saved here and
                    // restored below whether or not the seeks succeed.
                    var oldRec = RecordSave();
                    // The count is the inclusive distance between the order positions reached by
                    // the two seeks on SelectionValue: positions 4 and 9 give 9 - 4 + 1 = 6. If
                    // either seek fails, the count stays 0.
                    if ((bool) __Seek(oSelection.SelectionValue, true))
                    {
                        var iFirstPos=(int) OrderInfo((int)DbOrder_Info.DBOI_POSITION, __Usual._NIL, 0);
                        if ((bool) __Seek(oSelection.SelectionValue, false, true))
                        {
                            var iLastPos = (int)OrderInfo((int)DbOrder_Info.DBOI_POSITION, __Usual._NIL, 0);
                            iCount=iLastPos-iFirstPos+1;
                        }
                    }
                    RecordRestore(oldRec);
                }

                return iCount;
            }
        }

        public override __Usual RecNo
        {
            get
            {
                return iRecNo;
            }
            set
            {
                // Assignment performs a real move through GoTo rather than only writing the field.
                GoTo(value);
            }
        }

        public virtual __Usual SuspendNotificationCount
        {
            get
            {
                return iSuspendNotification;
            }
        }

        public virtual __Usual Used
        {
            get
            {
                return auData != null;
            }
        }

        ~ bArrayServer()
        {
            // Closes a server that is still open when it is collected.
            if ((bool) Used)
            {
                Close();
            }
        }


        /// <summary>
        /// Builds the selection from the active order's key expression, falling back to its
        /// codeblock when the expression is empty. From then on BoF, EoF and RecCount go through
        /// that selection. The method returns true in every case.
        /// </summary>
        public virtual __Usual __AcceptSelectiveRelation(params __Usual[] p) {
            var count = p==null?0:p.Length;
            __Usual oDBParent = count < 1 ? __Usual._NIL : p[0];
            __Usual wParentWorkArea = count < 2 ? __Usual._NIL : p[1];
            __Usual cbRelation = count < 3 ? __Usual._NIL : p[2];
            var uTag = OrderInfo((int)DbOrder_Info.DBOI_EXPRESSION);
            if (Empty(uTag))
            {
                uTag=OrderInfo((int)DbOrder_Info.DBOI_SETCODEBLOCK);
            }
            oSelection=new bDSSelection(this,uTag,oDBParent,cbRelation);

            return true;
        }
        /// <summary>
        /// Records oError for ErrInfo and builds oHLStatus. Its text starts with the class name and
        /// this server's hyperlabel caption, or the label's name when the caption is empty, and a
        /// string cDescription is appended last.
        /// </summary>
        public virtual __Usual __CreateErrorInfo(params __Usual[] p) {
            var count = p==null?0:p.Length;
            __Usual oError = count < 1 ? __Usual._NIL : p[0];
            __Usual cDescription = count < 2 ? __Usual._NIL : p[1];
            // Stays empty when there is no hyperlabel, so the status text then carries only the
            // class name.
            var cRet= "";
            // Save the object for use by other methods
            lErrorFlag = true;
            oErrorInfo = __Usual.ToObject(oError);
            // Store an explanatory string 
            if (oHyperLabel != null)
            {
                cRet = (string) oHyperLabel.Caption;
                if (string.IsNullOrEmpty(cRet))
                {
                    cRet = (string) oHyperLabel.Name;
                }
            }
            // With no error object the status label is named Unknown and has no code.
            if (Empty(oError))
            {
                oHLStatus = new HyperLabel("Unknown",
                                                                "",
                                                                (__Usual)(Symbol2String((__Symbol)ClassName(this)) + ": " + cRet) + (!IsString(cDescription) ? (__Usual)"" : (__Usual)"\\n\\n" + cDescription));
            }
            else
            {
                var oErrorObject = __Usual.ToObject(oError);
                // GenCode and OSCode are read by late-bound instance-variable access, and a zero
                // code adds no part for it. For example, GenCode 0 with OSCode 2 yields only the
                // OS part, ending in (2).
                __Usual genCode = IVarGet(oErrorObject, "GenCode");
                __Usual osCode = IVarGet(oErrorObject, "OSCode");
                oHLStatus = new HyperLabel(IVarGet(oErrorObject, "FuncSym"),
                                                                AsString(genCode),
                                                                (__Usual)(Symbol2String((__Symbol)ClassName(this)) + ": " + cRet + (!__Usual.__InexactEquals(genCode, 0)?"\\n- " +XSharp.Core.Functions.ErrString((uint)genCode)+" ("+NTrim(genCode)+")":"")+(!__Usual.__InexactNotEquals(osCode, 0)?"":
                                                                "\\n- " +XSharp.Core.Functions.DosErrString((uint)osCode)+" ("+NTrim(osCode)+")")) + (!IsString(cDescription) ? (__Usual)"" : (__Usual)"\\n\\n" + cDescription));
            }
            return this;
        }

        /// <summary>
        /// Creates an error with this server as MethodSelf. Function names are copied only when
        /// they are given as symbols. uError goes to OSCode when it is a long and to Description
        /// when it is a string; any other type is ignored.
        /// </summary>
        public virtual __Usual __CreateErrorObject(params __Usual[] p) {
            var count = p==null?0:p.Length;
            __Usual symFunction = count < 1 ? __Usual._NIL : p[0];
            __Usual symCallFunction = count < 2 ? __Usual._NIL : p[1];
            __Usual uError = count < 3 ? __Usual._NIL : p[2];
            var oError=new XSharp.Error{MethodSelf=this};
            if (IsSymbol(symFunction))
            {
                oError.FuncSym=(string)symFunction;
            }
            if (IsSymbol(symCallFunction))
            {
                oError.CallFuncSym=(string)symCallFunction;
            }
            if (IsLong(uError))
            {
                oError.OSCode=(uint)uError;
            }
            else if  (IsString(uError))
            {
                oError.Description=(string)uError;
            }
            return oError;
        }
        /// <summary>
        /// Evaluates cbBlock over records, by default from the top, optionally limited by cbWhile,
        /// cbFor and nNext. The starting record is restored afterwards unless lSaveRecord is false.
        /// Returns true when the walk completes and false when an error was raised inside it.
        /// </summary>
        public virtual __Usual __Eval(params __Usual[] p)
        {
            var count = p==null?0:p.Length;
            __Usual cbBlock = count < 1 ? __Usual._NIL : p[0];
            __Usual cbFor = count < 2 ? __Usual._NIL : p[1];
            __Usual cbWhile = count < 3 ? __Usual._NIL : p[2];
            __Usual nNext = count < 4 ? __Usual._NIL : p[3];
            __Usual lRest = count < 5 ? __Usual._NIL : p[4];
            __Usual lOnlyFirstMatch = count < 6 ? __Usual._NIL : p[5];
            __Usual lSaveRecord = count < 7 ? __Usual._NIL : p[6];
            var result = false;
            __Usual oldError;
            var lLimitedRecords = false;
            var iRecordCount = 0u;
            var iStartRecord = 0u;
            try
            {
                SuspendNotification();
                // NIL counts as true here, so the position is kept unless false is passed
                // explicitly.
                if (IsNil(lSaveRecord) || (bool)lSaveRecord)
                {
                    iStartRecord = (uint)RecNo;
                }
                lErrorFlag = false;
                // The temporary error block turns a runtime error into a break, which surfaces as
                // an exception in the catch below; the old block is put back on both paths.
                oldError = ErrorBlock((Codeblock)new CodeBlock(new Func<__Usual, __Usual>(oError => _Break(oError)), "{|oError| _Break(oError)}"));
                try
                {
                    try
                    {
                        XSharp.Internal.CompilerServices.EnterBeginSequence();
                        if (IsNil(lOnlyFirstMatch))
                        {
                            lOnlyFirstMatch = false;
                        }
                        if (IsNil(lRest))
                        {
                            lRest = false;
                        }
                        // Only with lRest true does the walk start from the current record instead
                        // of the top.
                        if (!(bool)lRest)
                        {
                            GoTop();
                        }
                        // An nNext of NIL or 0 means no limit on the number of records.
                        if (!IsNil(nNext) && __Usual.__InexactNotEquals(nNext, 0))
                        {
                            lLimitedRecords = true;
                            iRecordCount = (uint)nNext;
                        }
                        var lHasBlock = !IsNil(cbBlock);
                        var lHasForClause=!IsNil(cbFor);
                        var lHasWhileClause=!IsNil(cbWhile);
                        // Set only once setup has passed, so a table with no records still returns
                        // true, while an error in GoTop returns false.
                        result = true;
                        while (!(bool)EoF)
                        {
                            if (lHasWhileClause && !(bool)XSharp.RT.Functions.Eval(cbWhile, this))
                            {
                                break;
                            }
                            // Uses the non-short-circuit &, so cbFor is still evaluated on each
                            // record when there is no cbBlock. lOnlyFirstMatch stops the walk only
                            // after cbBlock has run.
                            if ((!lHasForClause || (bool)XSharp.RT.Functions.Eval(cbFor, this)) & lHasBlock)
                            {
                                XSharp.RT.Functions.Eval(cbBlock, this);
                                if ((bool) lOnlyFirstMatch)
                                {
                                    break;
                                }
                            }
                            // The counter drops after each visited record, and the loop stops
                            // before skipping: nNext 3 visits the current record and the next two.
                            if (lLimitedRecords && --iRecordCount == 0)
                            {
                                break;
                            }
                            Skip(1);
                        }
                        ErrorBlock((Codeblock)__Usual.ToObject(oldError));
                    }
                    finally
                    {
                        XSharp.Internal.CompilerServices.ExitBeginSequence();
                    }
                }
                catch (Exception e)
                {
                    // Reduces the exception to an error object: the value carried by a break, an
                    // XSharp.Error as it is, or any other exception wrapped.
                    __Usual errObj;
                    if (e is XSharp.Internal.WrappedException)
                    {
                        errObj=((XSharp.Internal.WrappedException) e).Value;
                    }
                    else if (e is XSharp.Error)
                    {
                        errObj=e;
                    } else
                    {
                        errObj=XSharp.Error.WrapRawException(e);
                    }
                    ErrorBlock((Codeblock)__Usual.ToObject(oldError));
                    // The error is recorded for ErrInfo before Error is raised, so it stays
                    // available after Error returns.
                    __CreateErrorInfo(errObj);
                    Error(errObj,RddSymbols.___eval);
                    result = false;
                }
                if (IsNil(lSaveRecord) || (bool)lSaveRecord)
                {
                    // Runs after the catch, so the start record is restored after errors too.
                    RecNo=iStartRecord;
                }
                ResetNotification();
            }
            finally
            {
                // Writes the defaulted lRest and lOnlyFirstMatch back into the argument array, so
                // a caller that passed NIL sees false there; slots that were not passed are left
                // alone.
                if (count >= 5)
                {
                    p[4] = lRest;
                    if (count >= 6)
                    {
                        p[5] = lOnlyFirstMatch;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Moves to the last visible record: iLastRec physically, or under an order the last key
        /// entry or the last key within the bottom scope. A deleted record outside the deleted
        /// scope, or one failing the filter, makes it step back with __Skip(-1).
        /// </summary>
        public virtual __Usual __GoBottom(params __Usual[] p)
        {
            if (iOrderNo == 0u)
            {
                /* Physically */
                iRecNo = iLastRec;
                // An empty table sets both boundary flags at record 1.
                if (iLastRec == 0)
                {
                    AtBof = true;
                    AtEof = true;
                    iRecNo = 1;
                }
                else
                {
                    AtBof = false;
                    AtEof = false;
                    // The filter is checked only when this deleted test has not already caused a
                    // step back.
                    if (!(bool) IsDeletedInScope() && (bool) alDeleted[iRecNo-1])
                    {
                        __Skip(-1);
                    }
                    else if (!Empty(uFilter))
                    {
                        // Relations are synchronized to this record before the filter block runs.
                        __UpdateRelations(RddSymbols._synchronize);
                        if (!(bool) XSharp.RT.Functions.Eval(uFilter,this,auFilterArg[0],auFilterArg[1],auFilterArg[2],auFilterArg[3],auFilterArg[4]))
                        {
                            __Skip(-1);
                        }
                    }
                }
            }
            else
            {
                // An order with no keys leaves the key number at 1 and the record past the end,
                // with both boundary flags set.
                if (__Usual.__InexactEquals(auOrder[(int)iOrderNo-1,BASOI_KEYCOUNT - 1], 0))
                {
                    auOrder[(int)iOrderNo-1,BASOI_KEYNO - 1] = 1;
                    iRecNo = iLastRec+1;
                    AtBof = true;
                    AtEof = true;
                }
                else if (__Usual.__InexactNotEquals(auOrder[(int)iOrderNo-1,BASOI_SCOPEBOTTOM - 1], __Usual._NIL))
                {
                    // With keys 10, 20, 30 and a bottom scope of 25, the seek fails and stops on
                    // 30, not at EOF, so it steps back to 20. With a bottom scope of 35 it fails
                    // at EOF and 30 is not above 35, so it also steps back. A seek that succeeds
                    // leaves the pointer where it landed.
                    if (!(bool) __Seek(auOrder[(int)iOrderNo-1,BASOI_SCOPEBOTTOM - 1],true, true) && (!AtEof || !(auOrder[(int)iOrderNo-1,BASOI_KEYLIST - 1,(int)auOrder[(int)iOrderNo-1,BASOI_KEYCOUNT - 1]-1,BASOI_KEYLIST_VALUE - 1] > auOrder[(int)iOrderNo-1,BASOI_SCOPEBOTTOM - 1])))
                    {
                        // the soft seek stopped on the first key past the bottom scope, or at EOF with every key below it:
                        // step back in the order from there (a record number in range, so that __Skip does not come back here)
                        iRecNo = Math.Min(iRecNo, iLastRec);
                        __Skip(-1);
                    }
                }
                else
                {
                    // Without a bottom scope, the last key entry is used directly and its record
                    // number becomes the current record.
                    auOrder[(int)iOrderNo-1,BASOI_KEYNO - 1] = auOrder[(int)iOrderNo-1,BASOI_KEYCOUNT - 1];
                    iRecNo = (int)auOrder[(int)iOrderNo-1,BASOI_KEYLIST - 1,(int)auOrder[(int)iOrderNo-1,BASOI_KEYCOUNT - 1]-1,BASOI_KEYLIST_RECNO - 1];
                    AtBof = false;
                    AtEof = false;
                    if (!(bool) IsDeletedInScope() && (bool) alDeleted[iRecNo-1])
                    {
                        __Skip(-1);
                    }
                    else if (!Empty(uFilter))
                    {
                        __UpdateRelations(RddSymbols._synchronize);
                        if (!(bool) XSharp.RT.Functions.Eval(uFilter,this,auFilterArg[0],auFilterArg[1],auFilterArg[2],auFilterArg[3],auFilterArg[4]))
                        {
                            __Skip(-1);
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Positions on a physical record number, or on a key position when an order is active.
        /// Both boundary flags are cleared first so that earlier flags do not linger. Returns true
        /// only when a real record was reached.
        /// </summary>
        public virtual __Usual GoTo2(params __Usual[] p)
        {
            var count = p==null?0:p.Length;
            __Usual uRecNo = count >= 1 ? p[0] : __Usual._NIL;
            AtBof = false;
            AtEof = false;
            var validRecord = false;
            if (iOrderNo == 0)
            {
                // physical order
                iRecNo = (int)uRecNo;
                // Out-of-range numbers are clamped: with iLastRec 5, 0 gives record 1 with AtBof
                // and 7 gives record 6 with AtEof, and both return false. On an empty table, 0
                // sets both flags, since 1 is also above iLastRec 0.
                if (iRecNo < 1)
                {
                    iRecNo = 1;
                    AtBof = true;
                }
                if (iRecNo > iLastRec)
                {
                    iRecNo = iLastRec + 1;
                    AtEof = true;
                }
                // Tests the requested value, not the clamped iRecNo.
                if (uRecNo >= 1 && uRecNo <= iLastRec)
                {
                    validRecord = true;
                }
            }
            else
            {
                // The key position from OrderKeyNoToRecord is stored as the order's key number. A
                // result of zero or less moves the pointer past the last key, with the key number
                // at KEYCOUNT + 1.
                auOrder[(int)iOrderNo-1,BASOI_KEYNO - 1] = OrderKeyNoToRecord(iOrderNo, uRecNo);
                if (auOrder[(int)iOrderNo-1,BASOI_KEYNO - 1] > 0)
                {
                    iRecNo = (int)auOrder[(int)iOrderNo-1,BASOI_KEYLIST - 1,(int)auOrder[(int)iOrderNo-1,BASOI_KEYNO - 1]-1,BASOI_KEYLIST_RECNO - 1];
                    validRecord = true;
                }
                else
                {
                    auOrder[(int)iOrderNo-1,BASOI_KEYNO - 1] = auOrder[(int)iOrderNo-1,BASOI_KEYCOUNT - 1]+1;
                    iRecNo = iLastRec+1;
                    AtEof = true;
                }
            }
            return validRecord;
        }
    }
}
