/*
 * Presents several chained data sources as one flat record set. Each source wraps another server,
 * and its fields are copied (prefixed and optionally filtered) into one combined field list that
 * FIELDGET and FIELDPUT route back to the owning server. A record position is a single number: the
 * sum of each source's record number times a per-source record factor, which GoToCore decodes
 * again. The public GoTop, GoBottom, GoTo and Skip wrappers ask clients for permission, suspend
 * notification and call core routines that move the first source; __DSSkip1 recurses child-first
 * and __DSSynchronize repositions the later sources.
 */
using System;
using XSharp;
using XSharp.Internal;
using RT = XSharp.RT.Functions;
using Core = XSharp.Core.Functions;
using static solreTor_bServer.Functions;

namespace solreTor.bServer
{
    /// <summary>
    /// Source 1 in aoDataSource drives navigation, and each later source is a child joined by the
    /// previous source's join key. The flags RECORDFIRSTNULL and RECORDLASTNULL on a source mark a
    /// combined row where that source has no real record; FIELDGET then returns blank values for
    /// its fields, and RecNo treats its digit as zero.
    /// </summary>
    public class bVirtualServer : VO.DataServer
    {
        /// <summary>
        /// Static, so it is shared by every instance: while Error is forwarding an error, any
        /// further Error call on any instance does nothing.
        /// </summary>
        internal static bool ErrorActive;
        /// <summary>
        /// Ordered list of bVirtualDataSource objects, and the order matters: record factors, joins
        /// and synchronization all follow positions 1..iDataSourceCount.
        /// </summary>
        protected __Array aoDataSource;
        /// <summary>
        /// Kept equal to the length of aoDataSource by DataSourceAdd, DataSourceRemove and
        /// DataSourceClear; every loop in this class iterates up to this value rather than to the
        /// array length.
        /// </summary>
        protected uint iDataSourceCount;
        /// <summary>
        /// One row per exposed field, indexed as auFieldInfo[field - 1, BVSFI_x - 1], holding the
        /// prefixed name, the type, length and decimals, the owning server, the unprefixed server
        /// field symbol, the DataField and the owning data source.
        /// </summary>
        protected __Array auFieldInfo;
        /// <summary>
        /// Number of rows in auFieldInfo; FieldPos accepts numeric positions only in
        /// 1..iFieldCount.
        /// </summary>
        protected uint iFieldCount;
        /// <summary>
        /// Cached combined record number; BVSRECNO_UNKNOWN makes the RecNo getter recompute it, and
        /// every navigation or record restore resets it to that value.
        /// </summary>
        protected double rRecNo;
        /// <summary>
        /// Option bits for the whole server; in this class only BVSO_READONLY is read or written.
        /// </summary>
        protected uint iOptions;
        /// <summary>
        /// Nesting depth of SuspendNotification calls; Notify sends nothing to clients while it is
        /// non-zero.
        /// </summary>
        protected int iSuspendNotification;
        /// <summary>
        /// Set by __CreateErrorInfo and cleared at the start of each public navigation wrapper, so
        /// it reflects only the most recent operation.
        /// </summary>
        protected bool lErrorFlag;
        protected object oErrorInfo;
        /// <summary>
        /// List of two-element arrays {symbol, value} managed by the Property* methods; at most one
        /// entry per symbol, because PropertyPut overwrites an existing entry.
        /// </summary>
        protected __Array auProperty;

        /// <summary>
        /// Starts with no sources or fields and an unknown record number, so the first RecNo read
        /// computes it.
        /// </summary>
        public bVirtualServer() { aoDataSource = new __Array(); auFieldInfo = new __Array(); auProperty = new __Array(); rRecNo = BVSRECNO_UNKNOWN; }

        /// <summary>
        /// Only the first source decides BoF; with no sources, or an unused first source, it
        /// reports true.
        /// </summary>
        public override __Usual BoF
        {
            get
            {
                bool lOk = true;
                if (iDataSourceCount != 0u)
                {
                    bVirtualDataSource oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[0]);
                    if (oDataSource.Used)
                    {
                        lOk = (bool)RT.IVarGet(oDataSource.Server, "BoF");
                    }
                }
                return lOk;
            }
        }

        public virtual uint DataSourceCount
        {
            get
            {
                return iDataSourceCount;
            }
        }

        /// <summary>
        /// Builds a fresh n×5 array from the combined field list: prefixed name, type, length,
        /// decimals and caption, taken from each stored DataField and its FieldSpec.
        /// </summary>
        public override __Usual DBStruct
        {
            get
            {
                __Array aDBStruct = RT.ArrayNew(iFieldCount, 5);
                VO.DataField oField;
                VO.FieldSpec oFieldSpec;
                for (uint i = 1u; i <= iFieldCount; i++)
                {
                    oField = (VO.DataField)__Usual.ToObject(auFieldInfo[(int)i - 1, BVSFI_DATAFIELD - 1]);
                    oFieldSpec = (VO.FieldSpec)__Usual.ToObject(oField.FieldSpec);
                    aDBStruct[(int)i - 1, 0] = oField.Name;
                    aDBStruct[(int)i - 1, 1] = oFieldSpec.ValType;
                    aDBStruct[(int)i - 1, 2] = oFieldSpec.Length;
                    aDBStruct[(int)i - 1, 3] = oFieldSpec.Decimals;
                    aDBStruct[(int)i - 1, 4] = RT.IVarGet(__Usual.ToObject(oField.HyperLabel), "Caption");
                }
                return aDBStruct;
            }
        }

        /// <summary>
        /// Always false: deletion state of the underlying servers is not reflected.
        /// </summary>
        public virtual __Usual Deleted
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// End of file is judged on the first source only: a record number of 0 or one above
        /// LastRec counts as past the end. The same test recurs throughout this class wherever a
        /// server position is checked.
        /// </summary>
        public override __Usual EoF
        {
            get
            {
                bool lOk = true;
                if (iDataSourceCount != 0u)
                {
                    bVirtualDataSource oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[0]);
                    if (oDataSource.Used)
                    {
                        __Usual uRecNo = RT.IVarGet(oDataSource.Server, "RecNo");
                        lOk = __Usual.__InexactEquals(uRecNo, 0) || uRecNo > RT.IVarGet(oDataSource.Server, "LastRec");
                    }
                }
                return lOk;
            }
        }

        /// <summary>
        /// Combined record number just past the first source's last record, scaled by its factor:
        /// LastRec 50 with factor 1000 gives 51000. It is 0 with no sources or an unused first
        /// source.
        /// </summary>
        public virtual __Usual EoFRecNo
        {
            get
            {
                double rEndOfFileRecNo = 0d;
                if (iDataSourceCount != 0u)
                {
                    bVirtualDataSource oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[0]);
                    if (oDataSource.Used)
                    {
                        double rRecordFactor = (double)oDataSource.Info(BVDSI_RECORDFACTOR);
                        rEndOfFileRecNo = (double)(rEndOfFileRecNo + (RT.IVarGet(oDataSource.Server, "LastRec") + 1) * rRecordFactor);
                    }
                }
                return rEndOfFileRecNo;
            }
        }

        /// <summary>
        /// Sum over the used sources of LastRec × record factor. For example, a parent with LastRec
        /// 50 and factor 1000 plus a child with LastRec 7 and factor 1 gives 50007, which is the
        /// largest value GoToCore can decode for those sizes.
        /// </summary>
        public virtual __Usual LastRec
        {
            get
            {
                __Float rLastRec = (__Float)0;
                bVirtualDataSource oDataSource;
                __Float rRecordFactor;
                for (uint i = 1u; i <= iDataSourceCount; i++)
                {
                    oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[(int)i - 1]);
                    if (oDataSource.Used)
                    {
                        rRecordFactor = (__Float)oDataSource.Info(BVDSI_RECORDFACTOR);
                        rLastRec += (__Float)RT.IVarGet(oDataSource.Server, "LastRec") * rRecordFactor;
                    }
                }
                return rLastRec;
            }
        }

        /// <summary>
        /// Adds the BVDSI_ROWNOLAST info of every used source; unused sources contribute nothing.
        /// </summary>
        public virtual __Usual LastRow
        {
            get
            {
                __Float rLastRow = (__Float)0;
                bVirtualDataSource oDataSource;
                for (uint i = 1u; i <= iDataSourceCount; i++)
                {
                    oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[(int)i - 1]);
                    if (oDataSource.Used)
                    {
                        rLastRow += (__Float)oDataSource.Info(BVDSI_ROWNOLAST);
                    }
                }
                return rLastRow;
            }
        }

        /// <summary>
        /// Backed by the BVSO_READONLY bit of iOptions; FIELDPUT checks it before writing.
        /// </summary>
        public virtual __Usual ReadOnly
        {
            get
            {
                bool lReadOnly = false;
                if ((iOptions & BVSO_READONLY) != 0u)
                {
                    lReadOnly = true;
                }
                return lReadOnly;
            }
            set
            {
                // Only a logic true sets the bit; any other value, NIL or a non-logic included,
                // clears it.
                if (RT.IsLogic(value) && (bool)value)
                {
                    iOptions |= BVSO_READONLY;
                }
                else
                {
                    iOptions &= ~BVSO_READONLY;
                }
            }
        }

        /// <summary>
        /// Counts combined rows from the first source's RecCount: a 1:1 child adds nothing, a 1:N
        /// child adds RecCount - 1 and a 1:NP child adds its full RecCount. For example, parent 10,
        /// 1:N child 4 and 1:NP child 3 give 10 + 3 + 3 = 16.
        /// </summary>
        public override __Usual RecCount
        {
            get
            {
                int iRecCount = 0;
                if (iDataSourceCount != 0u)
                {
                    // When the DataServer contains more than one DataSource, than the record count is
                    // computed by using the fully qualified one-to-one and all one-to-many parent
                    // relations.
                    bVirtualDataSource oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[0]);
                    // The first source is read without a Used check, unlike the later sources in
                    // the loop below.
                    iRecCount = (int)RT.IVarGet(oDataSource.Server, "RecCount");
                    for (uint i = 2u; i <= iDataSourceCount; i++)
                    {
                        oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[(int)i - 1]);
                        if (oDataSource.Used)
                        {
                            // The 1:1 test comes first, so a source with several relation bits set
                            // counts as 1:1 and adds nothing.
                            if ((oDataSource.Options & BVDSO_RELATION_1_1) != 0u)
                            {
                                continue;
                            }
                            if ((oDataSource.Options & BVDSO_RELATION_1_N) != 0u)
                            {
                                iRecCount = (int)(iRecCount + (RT.IVarGet(oDataSource.Server, "RecCount") - 1));
                            }
                            else if ((oDataSource.Options & BVDSO_RELATION_1_NP) != 0u)
                            {
                                iRecCount = (int)(iRecCount + RT.IVarGet(oDataSource.Server, "RecCount"));
                            }
                        }
                    }
                }
                return iRecCount;
            }
        }

        public override __Usual RecNo
        {
            get
            {
                // Recomputed only when invalidated; navigation methods reset rRecNo rather than
                // recomputing it, so the cost is paid on the next read.
                if (rRecNo == BVSRECNO_UNKNOWN)
                {
                    rRecNo = 0d;
                    bVirtualDataSource oDataSource;
                    __Float rRecordFactor;
                    for (uint i = 1u; i <= iDataSourceCount; i++)
                    {
                        oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[(int)i - 1]);
                        if (oDataSource.Used)
                        {
                            // A source flagged as having no current record contributes 0, the same
                            // digit GoToCore treats as "no record" when it decodes the number.
                            if ((oDataSource.Flags & BVDSF_RECORDFIRSTNULL) == 0u && (oDataSource.Flags & BVDSF_RECORDLASTNULL) == 0u)
                            {
                                rRecordFactor = (__Float)oDataSource.Info(BVDSI_RECORDFACTOR);
                                // Parent record 12 with factor 1000 and child record 3 with factor
                                // 1 give 12003, so each source occupies its own decimal slot.
                                rRecNo = (double)((__Float)rRecNo + (__Float)RT.IVarGet(oDataSource.Server, "RecNo") * rRecordFactor);
                            }
                        }
                    }
                }
                return rRecNo;
            }
            set
            {
                // Assignment goes through GoTo, so client notification, error handling and
                // decoding by GoToCore all apply.
                GoTo(value);
            }
        }

        /// <summary>
        /// Sum of the BVDSI_ROWNO info of the used sources, built in the same way as LastRow.
        /// </summary>
        public virtual __Usual RowNo
        {
            get
            {
                __Float rRowNo = (__Float)0;
                bVirtualDataSource oDataSource;
                for (uint i = 1u; i <= iDataSourceCount; i++)
                {
                    oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[(int)i - 1]);
                    if (oDataSource.Used)
                    {
                        rRowNo += (__Float)oDataSource.Info(BVDSI_ROWNO);
                    }
                }
                return rRowNo;
            }
        }

        public virtual int SuspendNotificationCount
        {
            get
            {
                return iSuspendNotification;
            }
        }

        /// <summary>
        /// True only if there is a first source whose server is non-empty and reports Used; later
        /// sources are not consulted.
        /// </summary>
        public virtual __Usual Used
        {
            get
            {
                bool lUsed = false;
                if (iDataSourceCount != 0u)
                {
                    bVirtualDataSource oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[0]);
                    if (!RT.Empty(new __Usual(oDataSource.Server)) && (bool)RT.IVarGet(oDataSource.Server, "Used"))
                    {
                        lUsed = true;
                    }
                }
                return lUsed;
            }
        }

        /// <summary>
        /// Finalizer: detaches this owner from every source and closes the server of each source
        /// that has the BVDSO_SERVER_AUTOCLOSE option.
        /// </summary>
        ~bVirtualServer()
        {
            if (iDataSourceCount != 0u)
            {
                for (uint i = 1u; i <= iDataSourceCount; i++)
                {
                    bVirtualDataSource oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[(int)i - 1]);
                    // Clears the owner link before any close, so a source no longer refers back to
                    // this server.
                    oDataSource.Info(BVDSI_OWNER, new __Usual((object)null));
                    if ((oDataSource.Options & BVDSO_SERVER_AUTOCLOSE) != 0u)
                    {
                        RT.Send(new __Usual(oDataSource.Server), "Close");
                    }
                }
            }
        }

        /// <summary>
        /// Records the error and builds the status hyper label (oHLStatus). The message is
        /// "ClassName: label caption (or name)", followed by optional GenCode and OSCode lines and
        /// the description after a blank line. It returns self, so callers can chain.
        /// </summary>
        [ClipperCallingConvention(new string[] { "oError", "cDescription" })]
        public virtual __Usual __CreateErrorInfo(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual oError = nArgs >= 1 ? args[0] : __Usual._NIL;
            __Usual cDescription = nArgs >= 2 ? args[1] : __Usual._NIL;
            string cMsg = "";
            // lErrorFlag and oErrorInfo are set even when oError is empty.
            lErrorFlag = true;
            oErrorInfo = __Usual.ToObject(oError);
            // Determine Hyper label name....
            if (!RT.Empty(new __Usual(oHyperLabel)))
            {
                // The caption is preferred; the label name is used only when the caption is null
                // or empty.
                cMsg = (string)oHyperLabel.Caption;
                if (string.IsNullOrEmpty(cMsg))
                {
                    cMsg = (string)oHyperLabel.Name;
                }
            }
            string cClassName = RT.Symbol2String((__Symbol)RT.ClassName(this));
            // A non-string description adds nothing; a string is separated from the message by two
            // CR/LF pairs.
            __Usual cDetails = RT.IsString(cDescription) ? (__Usual)"\r\n\r\n" + cDescription : (__Usual)"";
            // With no error object the label is named "Unknown" with an empty second argument, and
            // only the class name, caption and description text are used.
            if (RT.Empty(oError))
            {
                oHLStatus = new __Usual(new VO.HyperLabel("Unknown", "", (__Usual)(cClassName + ": " + cMsg) + cDetails));
            }
            else
            {
                object oErrorObject = __Usual.ToObject(oError);
                __Usual uGenCode = RT.IVarGet(oErrorObject, "GenCode");
                __Usual uOSCode = RT.IVarGet(oErrorObject, "OSCode");
                string cGenCode = "";
                // A GenCode line "- text (code)" is added only for a non-zero GenCode, with the
                // text from ErrString.
                if (!__Usual.__InexactEquals(uGenCode, 0))
                {
                    cGenCode = "\r\n- " + Core.ErrString((uint)uGenCode) + " (" + RT.NTrim(uGenCode) + ")";
                }
                string cOSCode = "";
                // The OS error line is built in the same way from DosErrString, and only for a
                // non-zero OSCode.
                if (__Usual.__InexactNotEquals(uOSCode, 0))
                {
                    cOSCode = "\r\n- " + Core.DosErrString((uint)uOSCode) + " (" + RT.NTrim(uOSCode) + ")";
                }
                // The label name is the error's FuncSym, and the generic code in string form is
                // passed as the second argument.
                oHLStatus = new __Usual(new VO.HyperLabel(RT.IVarGet(oErrorObject, "FuncSym"), RT.AsString(uGenCode), (__Usual)(cClassName + ": " + cMsg + cGenCode + cOSCode) + cDetails));
            }
            return new __Usual(this);
        }

        /// <summary>
        /// Moves the combined cursor one row for source iDataSource like an odometer. The next
        /// source is asked to move first within the current join key; only if it reports UNKNOWN,
        /// EOF or BOF does this source move itself and then re-synchronize its children. It returns
        /// BVSS_SUCCESS, BVSS_EOF, BVSS_BOF or BVSS_UNKNOWN, and callers start it with iDataSource
        /// 1.
        /// </summary>
        public virtual int __DSSkip1(uint iDataSource, int iDirection, __Usual uJoinKey)
        {
            // Stays BVSS_UNKNOWN when iDirection matches neither direction constant.
            int nAction = BVSS_UNKNOWN;
            bVirtualDataSource oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[(int)iDataSource - 1]);
            object oServer;
            __Usual uRecNo;
            __Usual xFilter;
            // The flags are saved before they are cleared, because the 1:NP branches must know
            // whether the current row was that source's empty placeholder row.
            uint dwFlags = oDataSource.Flags;
            // The move starts from a real position; the branches below set the null flags again
            // where a source ends up without a record.
            oDataSource.Flags = oDataSource.Flags & ~BVDSF_RECORDFIRSTNULL;
            oDataSource.Flags = oDataSource.Flags & ~BVDSF_RECORDLASTNULL;
            if (iDirection == BVSDSSD_BACKWARDS)
            {
                oServer = oDataSource.Server;
                uRecNo = RT.IVarGet(oServer, "RecNo");
                // With the first source past the end, a backward step goes to the last record, the
                // same way a step back from the phantom end-of-file record behaves.
                if (iDataSource == 1u && (__Usual.__InexactEquals(uRecNo, 0) || uRecNo > RT.IVarGet(oServer, "LastRec")))
                {
                    RT.Send(new __Usual(oServer), "GoBottom");
                    uRecNo = RT.IVarGet(oServer, "RecNo");
                    // If GoBottom still leaves no valid record, the table has no records, and EOF
                    // is reported instead of success.
                    if (__Usual.__InexactEquals(uRecNo, 0) || uRecNo > RT.IVarGet(oServer, "LastRec"))
                    {
                        // Datenbank ist leer
                        nAction = BVSS_EOF;
                    }
                    else
                    {
                        nAction = BVSS_SUCCESS;
                    }
                    // Children are synchronized to their last matching rows, so the combined
                    // cursor lands on the very last combined row.
                    __DSSynchronize(iDataSource, BVSDSSO_RECORDBOTTOM);
                }
                else
                {
                    // The deepest source moves first through recursion; the last source gets
                    // BVSS_UNKNOWN, which makes it move itself.
                    if (iDataSource < iDataSourceCount)
                    {
                        nAction = __DSSkip1(iDataSource + 1u, iDirection, oDataSource.Info(BVDSI_JOINKEY));
                    }
                    // Only a child that could not move passes control to this level; a child
                    // SUCCESS is returned unchanged.
                    if (nAction == BVSS_UNKNOWN || nAction == BVSS_EOF || nAction == BVSS_BOF)
                    {
                        if (iDataSource == 1u)
                        {
                            oServer = oDataSource.Server;
                            if ((bool)RT.IVarGet(oServer, "BoF"))
                            {
                                nAction = BVSS_BOF;
                            }
                            else
                            {
                                uRecNo = RT.IVarGet(oServer, "RecNo");
                                RT.Send(new __Usual(oServer), "Skip", -1);
                                // An unchanged record number after Skip(-1) means the server was
                                // already on its first record.
                                if (__Usual.__InexactEquals(RT.IVarGet(oServer, "RecNo"), uRecNo))
                                {
                                    nAction = BVSS_BOF;
                                }
                                else
                                {
                                    nAction = BVSS_SUCCESS;
                                }
                            }
                            // On BOF the children are reset to their first rows, so the cursor
                            // sits on the first combined row. Otherwise they go to their last
                            // rows, so stepping back enters the previous parent row at its final
                            // child row.
                            __DSSynchronize(iDataSource, nAction == BVSS_BOF ? BVSDSSO_RECORDTOP : BVSDSSO_RECORDBOTTOM);
                        }
                        else if ((oDataSource.Options & BVDSO_RELATION_1_N) != 0u)
                        {
                            // A 1:N child steps back only within its parent's join key; leaving
                            // the key parks it on the phantom end record (GoBottom then Skip 1)
                            // and reports BOF, which makes the parent level step back.
                            oServer = oDataSource.Server;
                            if ((bool)RT.IVarGet(oServer, "BoF"))
                            {
                                nAction = BVSS_BOF;
                            }
                            else
                            {
                                uRecNo = RT.IVarGet(oServer, "RecNo");
                                RT.Send(new __Usual(oServer), "Skip", -1);
                                if (__Usual.__InexactEquals(RT.IVarGet(oServer, "RecNo"), uRecNo))
                                {
                                    nAction = BVSS_BOF;
                                }
                                else if (uJoinKey == oDataSource.Info(BVDSI_JOINVALUE))
                                {
                                    // The join key passed down from the parent must equal this
                                    // record's join value; that equality is what keeps the step
                                    // inside the current parent group.
                                    nAction = BVSS_SUCCESS;
                                }
                                else
                                {
                                    RT.Send(new __Usual(oServer), "GoBottom");
                                    RT.Send(new __Usual(oServer), "Skip", 1);
                                    nAction = BVSS_BOF;
                                }
                            }
                            // Grandchildren are always set to their last rows, because a backward
                            // step enters a row from its end.
                            __DSSynchronize(iDataSource, BVSDSSO_RECORDBOTTOM);
                        }
                        else if ((oDataSource.Options & BVDSO_RELATION_1_NP) != 0u)
                        {
                            // For 1:NP the placeholder row, marked by RECORDFIRSTNULL, comes
                            // before the first matching record; stepping back from the
                            // placeholder, or from BoF, reports BOF to the parent level.
                            oServer = oDataSource.Server;
                            if ((bool)RT.IVarGet(oServer, "BoF") || (dwFlags & BVDSF_RECORDFIRSTNULL) != 0u)
                            {
                                nAction = BVSS_BOF;
                            }
                            else
                            {
                                uRecNo = RT.IVarGet(oServer, "RecNo");
                                RT.Send(new __Usual(oServer), "Skip", -1);
                                if (__Usual.__InexactEquals(RT.IVarGet(oServer, "RecNo"), uRecNo))
                                {
                                    // At the start of the file the server stays on its first
                                    // record and becomes the placeholder row, which counts as one
                                    // more successful backward step.
                                    oDataSource.Flags = oDataSource.Flags | BVDSF_RECORDFIRSTNULL;
                                    nAction = BVSS_SUCCESS;
                                }
                                else if (uJoinKey == oDataSource.Info(BVDSI_JOINVALUE))
                                {
                                    nAction = BVSS_SUCCESS;
                                }
                                else
                                {
                                    // The previous record belongs to another key, so the source
                                    // steps forward again to the first matching record and marks
                                    // it as the placeholder. EOF is reported if that record is no
                                    // longer valid.
                                    oDataSource.Flags = oDataSource.Flags | BVDSF_RECORDFIRSTNULL;
                                    RT.Send(new __Usual(oServer), "Skip", 1);
                                    uRecNo = RT.IVarGet(oServer, "RecNo");
                                    if (__Usual.__InexactEquals(uRecNo, 0) || uRecNo > RT.IVarGet(oServer, "LastRec"))
                                    {
                                        nAction = BVSS_EOF;
                                    }
                                    else
                                    {
                                        nAction = BVSS_SUCCESS;
                                    }
                                }
                            }
                            __DSSynchronize(iDataSource, BVSDSSO_RECORDBOTTOM);
                        }
                    }
                }
            }
            else if (iDirection == BVSDSSD_FORWARDS)
            {
                // Forward movement also tries the deepest source first; the last source gets
                // BVSS_UNKNOWN and moves itself.
                if (iDataSource < iDataSourceCount)
                {
                    nAction = __DSSkip1(iDataSource + 1u, iDirection, oDataSource.Info(BVDSI_JOINKEY));
                }
                if (nAction == BVSS_UNKNOWN || nAction == BVSS_EOF || nAction == BVSS_BOF)
                {
                    // The first source reports EOF when it is already past the end or when Skip(1)
                    // takes it there.
                    if (iDataSource == 1u)
                    {
                        oServer = oDataSource.Server;
                        uRecNo = RT.IVarGet(oServer, "RecNo");
                        if (__Usual.__InexactEquals(uRecNo, 0) || uRecNo > RT.IVarGet(oServer, "LastRec"))
                        {
                            nAction = BVSS_EOF;
                        }
                        else
                        {
                            RT.Send(new __Usual(oServer), "Skip", 1);
                            uRecNo = RT.IVarGet(oServer, "RecNo");
                            if (__Usual.__InexactEquals(uRecNo, 0) || uRecNo > RT.IVarGet(oServer, "LastRec"))
                            {
                                nAction = BVSS_EOF;
                            }
                            else
                            {
                                nAction = BVSS_SUCCESS;
                            }
                        }
                        // After the first source moves, every child goes to its first matching row
                        // for the new parent row.
                        __DSSynchronize(iDataSource, BVSDSSO_RECORDTOP);
                    }
                    else if ((oDataSource.Options & BVDSO_RELATION_1_N) != 0u)
                    {
                        // A 1:N child moves forward only within its parent's key; leaving the key
                        // parks it past the end and reports EOF, so the parent advances.
                        oServer = oDataSource.Server;
                        uRecNo = RT.IVarGet(oServer, "RecNo");
                        if (__Usual.__InexactEquals(uRecNo, 0) || uRecNo > RT.IVarGet(oServer, "LastRec"))
                        {
                            nAction = BVSS_EOF;
                        }
                        else
                        {
                            RT.Send(new __Usual(oServer), "Skip", 1);
                            uRecNo = RT.IVarGet(oServer, "RecNo");
                            if (__Usual.__InexactEquals(uRecNo, 0) || uRecNo > RT.IVarGet(oServer, "LastRec"))
                            {
                                nAction = BVSS_EOF;
                            }
                            else if (uJoinKey == oDataSource.Info(BVDSI_JOINVALUE))
                            {
                                nAction = BVSS_SUCCESS;
                            }
                            else
                            {
                                // GoBottom followed by Skip 1 leaves the server on its phantom
                                // end-of-file record, so the next EoF test treats this child as
                                // exhausted.
                                RT.Send(new __Usual(oServer), "GoBottom");
                                RT.Send(new __Usual(oServer), "Skip", 1);
                                nAction = BVSS_EOF;
                            }
                        }
                        __DSSynchronize(iDataSource, BVSDSSO_RECORDTOP);
                    }
                    else if ((oDataSource.Options & BVDSO_RELATION_1_NP) != 0u)
                    {
                        oServer = oDataSource.Server;
                        // dwFlags holds the flags from before this call: a step forward from the
                        // placeholder row goes to the first matching record instead of skipping.
                        if ((dwFlags & BVDSF_RECORDFIRSTNULL) != 0u)
                        {
                            // The first matching record is found through the source's go-top
                            // block, called with the server and the join key. Without a block, a
                            // seek on the key is used if BVDSO_SERVER_SEEK is set and the server
                            // has an active index order.
                            xFilter = oDataSource.Info(BVDSI_JOINGOTOPBLOCK);
                            if (solreTor_bServer.Functions.bIsCodeblock(xFilter))
                            {
                                // Evaluate filter codeblock for parent
                                RT.Eval(xFilter, new __Usual(oDataSource.Server), uJoinKey);
                            }
                            else if ((oDataSource.Options & BVDSO_SERVER_SEEK) > 0u && RT.Send(new __Usual(oServer), "IndexOrd") > 0)
                            {
                                // The false argument requests a non-soft seek, so a missing key
                                // leaves the server past the end and the EOF test below catches
                                // it.
                                RT.Send(new __Usual(oServer), "Seek", uJoinKey, false);
                            }
                            uRecNo = RT.IVarGet(oServer, "RecNo");
                            if (__Usual.__InexactEquals(uRecNo, 0) || uRecNo > RT.IVarGet(oServer, "LastRec"))
                            {
                                // No record for join key
                                nAction = BVSS_EOF;
                            }
                            else
                            {
                                nAction = BVSS_SUCCESS;
                            }
                        }
                        else
                        {
                            // From a real record the 1:NP child moves like a 1:N child: Skip 1,
                            // keep the record while the join value matches, otherwise park past
                            // the end.
                            uRecNo = RT.IVarGet(oServer, "RecNo");
                            if (__Usual.__InexactEquals(uRecNo, 0) || uRecNo > RT.IVarGet(oServer, "LastRec"))
                            {
                                // no record for join key
                                nAction = BVSS_EOF;
                            }
                            else
                            {
                                RT.Send(new __Usual(oServer), "Skip", 1);
                                uRecNo = RT.IVarGet(oServer, "RecNo");
                                if (__Usual.__InexactEquals(uRecNo, 0) || uRecNo > RT.IVarGet(oServer, "LastRec"))
                                {
                                    // no further record for join key
                                    nAction = BVSS_EOF;
                                }
                                else if (uJoinKey == oDataSource.Info(BVDSI_JOINVALUE))
                                {
                                    nAction = BVSS_SUCCESS;
                                }
                                else
                                {
                                    RT.Send(new __Usual(oServer), "GoBottom");
                                    RT.Send(new __Usual(oServer), "Skip", 1);
                                    nAction = BVSS_EOF;
                                }
                            }
                        }
                        // Grandchildren of this source are reset to their first rows after any
                        // forward step.
                        __DSSynchronize(iDataSource, BVSDSSO_RECORDTOP);
                    }
                }
            }
            return nAction;
        }

        /// <summary>
        /// Repositions every source after iDataSource, each using the join key of the source before
        /// it, with RECORDTOP choosing first matching rows and RECORDBOTTOM choosing last ones. It
        /// returns false for iDataSource 0, or when a child is unused or the parent key is NIL;
        /// that child and all later ones are left untouched. With iDataSource as the last source it
        /// does nothing and returns true.
        /// </summary>
        public virtual bool __DSSynchronize(uint iDataSource, uint iSyncOptions)
        {
            bool lOk = false;
            bVirtualDataSource oDataSource;
            object oServer;
            __Usual xFilter;
            __Usual uParent;
            __Usual uRecNo;
            bool lInvalid;
            // iDataSource 0 is rejected and returns false.
            if (iDataSource != 0u)
            {
                lOk = true;
                // Children exist only when iDataSource is below the last position.
                if (iDataSource + 1u <= iDataSourceCount)
                {
                    oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[(int)iDataSource - 1]);
                    // Retrieve parent value.
                    uParent = oDataSource.Info(BVDSI_JOINKEY);
                    uRecNo = RT.IVarGet(oDataSource.Server, "RecNo");
                    // If the parent itself has no valid record, every child below it is parked on
                    // its phantom end record and flagged RECORDLASTNULL.
                    lInvalid = __Usual.__InexactEquals(uRecNo, 0) || uRecNo > RT.IVarGet(oDataSource.Server, "LastRec");
                    // Child data servers are synchronized with the underlying dataserver.
                    for (uint i = iDataSource + 1u; i <= iDataSourceCount; i++)
                    {
                        oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[(int)i - 1]);
                        // Stopping here leaves later sources as they were; callers of this method
                        // do not check the result.
                        if (!oDataSource.Used || __Usual.__InexactEquals(uParent, __Usual._NIL))
                        {
                            lOk = false;
                            break;
                        }
                        // The null flags are recomputed from scratch for each child.
                        oDataSource.Flags = oDataSource.Flags & ~BVDSF_RECORDFIRSTNULL;
                        oDataSource.Flags = oDataSource.Flags & ~BVDSF_RECORDLASTNULL;
                        oServer = oDataSource.Server;
                        // The RECORDTOP bit is tested first, so when both option bits are set, top
                        // positioning wins.
                        if ((iSyncOptions & BVSDSSO_RECORDTOP) != 0u)
                        {
                            if (lInvalid)
                            {
                                oDataSource.Flags = oDataSource.Flags | BVDSF_RECORDLASTNULL;
                                RT.Send(new __Usual(oServer), "GoBottom");
                                RT.Send(new __Usual(oServer), "Skip", 1);
                            }
                            else
                            {
                                // A go-top block, if set, positions the server itself; otherwise a
                                // non-soft seek on the parent key runs, but only with the seek
                                // option and an active index order.
                                xFilter = oDataSource.Info(BVDSI_JOINGOTOPBLOCK);
                                if (!RT.Empty(xFilter) && solreTor_bServer.Functions.bIsCodeblock(xFilter))
                                {
                                    // Evaluate filter codeblock for parent
                                    RT.Eval(xFilter, new __Usual(oServer), uParent);
                                }
                                else if ((oDataSource.Options & BVDSO_SERVER_SEEK) > 0u && RT.Send(new __Usual(oServer), "IndexOrd") > 0)
                                {
                                    RT.Send(new __Usual(oServer), "Seek", uParent, false);
                                }
                                // With no block and no seek possible, the server keeps its
                                // previous position, and only the validity test below runs.
                                uRecNo = RT.IVarGet(oServer, "RecNo");
                                if (__Usual.__InexactEquals(uRecNo, 0) || uRecNo > RT.IVarGet(oServer, "LastRec"))
                                {
                                    // With no match, a 1:NP child becomes its placeholder row
                                    // (RECORDFIRSTNULL); other relations become an empty trailing
                                    // row (RECORDLASTNULL).
                                    if ((oDataSource.Options & BVDSO_RELATION_1_NP) != 0u)
                                    {
                                        oDataSource.Flags = oDataSource.Flags | BVDSF_RECORDFIRSTNULL;
                                        // The second, soft seek (true) runs only when no block is
                                        // set, leaving the server on the nearest following record
                                        // instead of past the end.
                                        if (RT.Empty(xFilter) && (oDataSource.Options & BVDSO_SERVER_SEEK) > 0u && RT.Send(new __Usual(oServer), "IndexOrd") > 0)
                                        {
                                            RT.Send(new __Usual(oServer), "Seek", uParent, true);
                                        }
                                    }
                                    else
                                    {
                                        oDataSource.Flags = oDataSource.Flags | BVDSF_RECORDLASTNULL;
                                    }
                                }
                                else if ((oDataSource.Options & BVDSO_RELATION_1_NP) != 0u)
                                {
                                    // When a match exists, a 1:NP child still starts on the
                                    // placeholder row, because that row comes before its matching
                                    // records.
                                    oDataSource.Flags = oDataSource.Flags | BVDSF_RECORDFIRSTNULL;
                                }
                            }
                        }
                        else if ((iSyncOptions & BVSDSSO_RECORDBOTTOM) != 0u)
                        {
                            // Parking a child past the end when the parent has no record makes
                            // FIELDGET return blank values for it.
                            if (lInvalid)
                            {
                                oDataSource.Flags = oDataSource.Flags | BVDSF_RECORDLASTNULL;
                                RT.Send(new __Usual(oServer), "GoBottom");
                                RT.Send(new __Usual(oServer), "Skip", 1);
                            }
                            else if ((oDataSource.Options & BVDSO_RELATION_1_1) != 0u)
                            {
                                // A 1:1 child uses the search block or a non-soft seek, and is
                                // flagged RECORDLASTNULL when no valid record results.
                                xFilter = oDataSource.Info(BVDSI_JOINSEARCHBLOCK);
                                if (!RT.Empty(xFilter) && solreTor_bServer.Functions.bIsCodeblock(xFilter))
                                {
                                    RT.Eval(xFilter, new __Usual(oDataSource.Server), uParent);
                                }
                                else if ((oDataSource.Options & BVDSO_SERVER_SEEK) > 0u && RT.Send(new __Usual(oServer), "IndexOrd") > 0)
                                {
                                    RT.Send(new __Usual(oServer), "Seek", uParent, false);
                                }
                                uRecNo = RT.IVarGet(oServer, "RecNo");
                                if (__Usual.__InexactEquals(uRecNo, 0) || uRecNo > RT.IVarGet(oServer, "LastRec"))
                                {
                                    oDataSource.Flags = oDataSource.Flags | BVDSF_RECORDLASTNULL;
                                }
                            }
                            else if ((oDataSource.Options & BVDSO_RELATION_1_N) != 0u || (oDataSource.Options & BVDSO_RELATION_1_NP) != 0u)
                            {
                                // The last matching record is found by the go-bottom block, by a
                                // seek whose third argument asks for the last match
                                // (BVDSO_SERVER_SEEK_LAST), or by the fallback below.
                                xFilter = oDataSource.Info(BVDSI_JOINGOBOTTOMBLOCK);
                                if (!RT.Empty(xFilter) && solreTor_bServer.Functions.bIsCodeblock(xFilter))
                                {
                                    RT.Eval(xFilter, new __Usual(oDataSource.Server), uParent);
                                }
                                else if ((oDataSource.Options & BVDSO_SERVER_SEEK_LAST) > 0u && RT.Send(new __Usual(oServer), "IndexOrd") > 0)
                                {
                                    RT.Send(new __Usual(oServer), "Seek", uParent, false, true);
                                }
                                else if ((oDataSource.Options & BVDSO_SERVER_SEEK) > 0u && RT.Send(new __Usual(oServer), "IndexOrd") > 0)
                                {
                                    // The fallback seeks softly for the value returned by
                                    // bValueIncrease for the parent key, steps back one record and
                                    // then checks that the join value still equals the parent key.
                                    __Usual uSeekValue = solreTor_bServer.Functions.bValueIncrease(uParent);
                                    RT.Send(new __Usual(oServer), "Seek", uSeekValue, true);
                                    RT.Send(new __Usual(oServer), "Skip", -1);
                                    // A mismatching join value after the step back sets
                                    // RECORDFIRSTNULL, and the test below also adds RECORDLASTNULL
                                    // for it.
                                    if (!(oDataSource.Info(BVDSI_JOINVALUE) == uParent))
                                    {
                                        // no record for join key
                                        oDataSource.Flags = oDataSource.Flags | BVDSF_RECORDFIRSTNULL;
                                    }
                                }
                                // Whatever method positioned the server, a record that is invalid
                                // or has a different join value ends flagged RECORDLASTNULL.
                                uRecNo = RT.IVarGet(oServer, "RecNo");
                                if (__Usual.__InexactEquals(uRecNo, 0) || uRecNo > RT.IVarGet(oServer, "LastRec"))
                                {
                                    oDataSource.Flags = oDataSource.Flags | BVDSF_RECORDLASTNULL;
                                }
                                else if (!(oDataSource.Info(BVDSI_JOINVALUE) == uParent))
                                {
                                    oDataSource.Flags = oDataSource.Flags | BVDSF_RECORDLASTNULL;
                                }
                            }
                        }
                        // The next child joins on this child's key. Any non-zero Flags value (not
                        // only the null bits) counts as invalid, so grandchildren of an empty row
                        // are parked as well.
                        uParent = oDataSource.Info(BVDSI_JOINKEY);
                        lInvalid = oDataSource.Flags != 0u;
                    }
                }
            }
            // True means all requested children were processed, not that each one found a matching
            // record.
            return lOk;
        }

        /// <summary>
        /// Moves the first source to its last record and then synchronizes all children to their
        /// last rows; rRecNo is invalidated before the move.
        /// </summary>
        [ClipperCallingConvention(new string[] { })]
        public virtual __Usual __GoBottom(params __Usual[] args)
        {
            bool lOk = false;
            bVirtualDataSource oDataSource;
            object oServer;
            int iRecNo;
            if (iDataSourceCount != 0u)
            {
                oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[0]);
                if (oDataSource.Used)
                {
                    rRecNo = BVSRECNO_UNKNOWN;
                    oServer = oDataSource.Server;
                    // The old record number is kept, so a move that GoBottom reports as false
                    // still triggers synchronization.
                    iRecNo = (int)RT.IVarGet(oServer, "RecNo");
                    lOk = (bool)RT.Send(new __Usual(oServer), "GoBottom");
                    // Synchronization runs when GoBottom succeeded or the record changed; a failed
                    // call that leaves the position unchanged leaves the children as they are.
                    if (lOk || __Usual.__InexactNotEquals(RT.IVarGet(oServer, "RecNo"), iRecNo))
                    {
                        __DSSynchronize(1u, BVSDSSO_RECORDBOTTOM);
                    }
                }
            }
            return lOk;
        }

        /// <summary>
        /// Decodes a combined record number from source 1 to the last one: index = Integer(rest /
        /// factor), then rest -= index × factor. With factors 1000 and 1, 12003 gives GoTo 12 on
        /// source 1 and GoTo 3 on source 2. It returns false if there are no sources or any GoTo
        /// fails, and it still processes the remaining sources.
        /// </summary>
        [ClipperCallingConvention(new string[] { "uRecNo" })]
        public virtual __Usual GoToCore(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual uRecNo = nArgs >= 1 ? args[0] : __Usual._NIL;
            bool lOk = false;
            bVirtualDataSource oDataSource;
            bVirtualDataSource oPrevDataSource;
            object oServer;
            __Usual xFilter;
            __Usual xParent;
            __Usual uCurrentRecNo;
            __Float rRecordFactor;
            int nGoToIndex;
            if (iDataSourceCount != 0u)
            {
                lOk = true;
                // Invalidating rRecNo makes the next RecNo read re-encode the actual positions,
                // which can differ from the requested number.
                rRecNo = BVSRECNO_UNKNOWN;
                oPrevDataSource = null;
                for (uint i = 1u; i <= iDataSourceCount; i++)
                {
                    oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[(int)i - 1]);
                    oServer = oDataSource.Server;
                    // Both null flags are cleared for every source, used or not, before it is
                    // positioned.
                    oDataSource.Flags = oDataSource.Flags & ~BVDSF_RECORDFIRSTNULL;
                    oDataSource.Flags = oDataSource.Flags & ~BVDSF_RECORDLASTNULL;
                    // Datasource record factor for current datasource
                    rRecordFactor = (__Float)oDataSource.Info(BVDSI_RECORDFACTOR);
                    // The factor and remainder are also computed for unused sources, so the digits
                    // of later sources stay aligned.
                    nGoToIndex = (int)RT.Integer((__Usual)((__Float)uRecNo / rRecordFactor));
                    if (oDataSource.Used)
                    {
                        // A non-zero digit is an absolute record number in that source's server; a
                        // zero digit means the source has no explicit record.
                        if (nGoToIndex > 0)
                        {
                            if (!RT.Send(new __Usual(oServer), "GoTo", nGoToIndex))
                            {
                                lOk = false;
                            }
                        }
                        else if (!RT.Empty(new __Usual(oPrevDataSource)))
                        {
                            // With a zero digit, the child is positioned like __DSSynchronize's
                            // top case, on the first row for the previous source's join key, with
                            // the same flag rules.
                            xParent = oPrevDataSource.Info(BVDSI_JOINKEY);
                            xFilter = oDataSource.Info(BVDSI_JOINGOTOPBLOCK);
                            if (!RT.Empty(xFilter) && solreTor_bServer.Functions.bIsCodeblock(xFilter))
                            {
                                RT.Eval(xFilter, new __Usual(oServer), xParent);
                            }
                            else if ((oDataSource.Options & BVDSO_SERVER_SEEK) > 0u && RT.Send(new __Usual(oServer), "IndexOrd") > 0)
                            {
                                RT.Send(new __Usual(oServer), "Seek", xParent, false);
                            }
                            uCurrentRecNo = RT.IVarGet(oServer, "RecNo");
                            if (__Usual.__InexactEquals(uCurrentRecNo, 0) || uCurrentRecNo > RT.IVarGet(oServer, "LastRec"))
                            {
                                // No match gives a 1:NP child its placeholder row and other
                                // relations an empty trailing row.
                                if ((oDataSource.Options & BVDSO_RELATION_1_NP) != 0u)
                                {
                                    oDataSource.Flags = oDataSource.Flags | BVDSF_RECORDFIRSTNULL;
                                }
                                else
                                {
                                    oDataSource.Flags = oDataSource.Flags | BVDSF_RECORDLASTNULL;
                                }
                            }
                            else if ((oDataSource.Options & BVDSO_RELATION_1_NP) != 0u)
                            {
                                // A matched 1:NP child also starts on its placeholder row,
                                // mirroring what RecNo encodes as digit 0.
                                oDataSource.Flags = oDataSource.Flags | BVDSF_RECORDFIRSTNULL;
                            }
                        }
                        else
                        {
                            // Reached for the first source with a zero digit (there is no previous
                            // source): it is flagged RECORDFIRSTNULL and parked on its phantom end
                            // record.
                            oDataSource.Flags = oDataSource.Flags | BVDSF_RECORDFIRSTNULL;
                            RT.Send(new __Usual(oDataSource.Server), "GoBottom");
                            RT.Send(new __Usual(oDataSource.Server), "Skip", 1);
                        }
                    }
                    // The used digit is removed, so only the lower-order digits pass to the next
                    // source.
                    uRecNo = (__Usual)((__Float)uRecNo - (__Float)nGoToIndex * rRecordFactor);
                    oPrevDataSource = oDataSource;
                }
            }
            return lOk;
        }

        /// <summary>
        /// Mirror of __GoBottom: moves the first source to its first record and synchronizes
        /// children to their first rows.
        /// </summary>
        [ClipperCallingConvention(new string[] { })]
        public virtual __Usual __GoTop(params __Usual[] args)
        {
            bool lOk = false;
            bVirtualDataSource oDataSource;
            object oServer;
            uint iRecNo;
            if (iDataSourceCount != 0u)
            {
                oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[0]);
                if (oDataSource.Used)
                {
                    rRecNo = BVSRECNO_UNKNOWN;
                    oServer = oDataSource.Server;
                    iRecNo = (uint)RT.IVarGet(oServer, "RecNo");
                    lOk = (bool)RT.Send(new __Usual(oServer), "GoTop");
                    // As in __GoBottom, a changed record number also triggers synchronization when
                    // GoTop reports false.
                    if (lOk || __Usual.__InexactNotEquals(RT.IVarGet(oServer, "RecNo"), iRecNo))
                    {
                        __DSSynchronize(1u, BVSDSSO_RECORDTOP);
                    }
                }
            }
            return lOk;
        }

        /// <summary>
        /// Repeats single-row moves through __DSSkip1 on source 1 until the count is used up or a
        /// step does not succeed. A count of 0 moves nothing and returns false.
        /// </summary>
        [ClipperCallingConvention(new string[] { "iRecCount" })]
        public virtual __Usual __Skip(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual iRecCount = nArgs >= 1 ? args[0] : __Usual._NIL;
            bool lOk = false;
            int nAction;
            if (iDataSourceCount != 0u)
            {
                // The direction is chosen by the sign of the count; the backward branch loops on
                // the absolute value.
                if (iRecCount < 0)
                {
                    rRecNo = BVSRECNO_UNKNOWN;
                    // For example, -3 becomes 3 backward single steps.
                    iRecCount = RT.Abs(iRecCount);
                    nAction = BVSS_SUCCESS;
                    while (nAction == BVSS_SUCCESS && iRecCount > 0)
                    {
                        nAction = __DSSkip1(1u, BVSDSSD_BACKWARDS, __Usual._NIL);
                        if (nAction == BVSS_SUCCESS)
                        {
                            // The count decreases only on success, so the first EOF or BOF ends
                            // the loop with that code as nAction.
                            iRecCount -= 1;
                        }
                    }
                    // Backward, hitting either end still counts as success, so skipping back past
                    // the first row returns true.
                    lOk = RT.InList(nAction, BVSS_SUCCESS, BVSS_EOF, BVSS_BOF);
                }
                else if (iRecCount > 0)
                {
                    rRecNo = BVSRECNO_UNKNOWN;
                    nAction = BVSS_SUCCESS;
                    while (nAction == BVSS_SUCCESS && iRecCount > 0)
                    {
                        nAction = __DSSkip1(1u, BVSDSSD_FORWARDS, __Usual._NIL);
                        if (nAction == BVSS_SUCCESS)
                        {
                            iRecCount -= 1;
                        }
                    }
                    // Forward, only SUCCESS and EOF count; a BOF returned during a forward skip
                    // yields false.
                    lOk = RT.InList(nAction, BVSS_SUCCESS, BVSS_EOF);
                }
            }
            return lOk;
        }

        /// <summary>
        /// Adds a source once; an already registered source returns false. Its server's fields are
        /// appended to the combined list under a prefix, all record factors are recomputed, and the
        /// new source is positioned relative to its predecessor.
        /// </summary>
        public virtual bool DataSourceAdd(bVirtualDataSource oDataSource)
        {
            bool lOk = false;
            bool lExcludeFieldList = false;
            object oServer;
            __Array aDBStruct;
            __Array aFieldList;
            string cPrefix = "";
            string cFieldName = "";
            string cShortName = "";
            string cLongName = "";
            string cCaption = "";
            bool lAddField;
            uint dwCount;
            VO.FieldSpec oFieldSpec;
            VO.DataField oField;
            __Array aFieldInfo;
            // Position 0 means the source is not registered yet.
            if (DataSourceGetPos(new __Usual(oDataSource)) == 0u)
            {
                RT.AAdd(aoDataSource, new __Usual(oDataSource));
                iDataSourceCount += 1u;
                // The owner link lets the source reach this server; DataSourceRemove,
                // DataSourceClear and the finalizer clear it again.
                oDataSource.Info(BVDSI_OWNER, new __Usual(this));
                oServer = oDataSource.Server;
                aDBStruct = (__Array)__Usual.ToObject(RT.IVarGet(oServer, "DBStruct"));
                // Without BVDSO_AUTOFIELDPREFIX the prefix comes from the source's
                // BVDSI_FIELDPREFIX info; with it, from the server's hyper label name plus "_", or
                // from the server Name plus "_" when the label is empty.
                if ((oDataSource.Options & BVDSO_AUTOFIELDPREFIX) == 0u)
                {
                    cPrefix = (string)oDataSource.Info(BVDSI_FIELDPREFIX);
                }
                else if (!RT.Empty(RT.IVarGet(oServer, "HyperLabel")))
                {
                    cPrefix = (string)(RT.IVarGet(__Usual.ToObject(RT.IVarGet(oServer, "HyperLabel")), "Name") + "_");
                }
                else
                {
                    cPrefix = (string)(RT.IVarGet(oServer, "Name") + "_");
                }
                aFieldList = (__Array)__Usual.ToObject(oDataSource.Info(BVDSI_FIELDLIST));
                // A non-empty field list is an include list unless BVDSO_EXCLUDEFIELDLIST is set;
                // an empty list adds every field.
                if (!RT.Empty(aFieldList) && (oDataSource.Options & BVDSO_EXCLUDEFIELDLIST) != 0u)
                {
                    lExcludeFieldList = true;
                }
                dwCount = RT.ALen(aDBStruct);
                for (uint i = 1u; i <= dwCount; i++)
                {
                    // Names are compared in upper case on both sides, so the field list matches
                    // regardless of case.
                    cFieldName = Core.Upper((string)aDBStruct[(int)i - 1, 0]);
                    if (RT.Empty(aFieldList))
                    {
                        lAddField = true;
                    }
                    else if (lExcludeFieldList)
                    {
                        // Exclude mode: the field is added only when no list entry matches.
                        lAddField = RT.AScan(aFieldList, new __Usual(new CodeBlock(x => (__Usual)(Core.Upper((string)x) == cFieldName), "{|x| Upper(x) == cFieldName}"))) == 0u;
                    }
                    else
                    {
                        lAddField = RT.AScan(aFieldList, new __Usual(new CodeBlock(x => (__Usual)(Core.Upper((string)x) == cFieldName), "{|x| Upper(x) == cFieldName}"))) != 0u;
                    }
                    if (lAddField)
                    {
                        // With prefix "ORD_", server field NR becomes ORD_NR for both the field
                        // name and the caption.
                        cShortName = (string)aDBStruct[(int)i - 1, 0];
                        cLongName = (string)aDBStruct[(int)i - 1, 0];
                        if (!RT.Empty(cPrefix))
                        {
                            cShortName = cPrefix + cShortName;
                            if (!RT.Empty(cLongName))
                            {
                                cLongName = cPrefix + cLongName;
                            }
                        }
                        // The FieldSpec copies the server's type, length and decimals; only the
                        // name is prefixed.
                        oFieldSpec = new VO.FieldSpec(cShortName, aDBStruct[(int)i - 1, 1], aDBStruct[(int)i - 1, 2], aDBStruct[(int)i - 1, 3]);
                        oField = new VO.DataField(cShortName, new __Usual(oFieldSpec));
                        // A non-empty long name becomes the caption of both the FieldSpec and the
                        // DataField hyper labels.
                        if (!RT.Empty(cLongName))
                        {
                            cCaption = cLongName;
                        }
                        else if (!(RT.IVarGet(__Usual.ToObject(oFieldSpec.HyperLabel), "Caption") == cShortName))
                        {
                            cCaption = cShortName;
                        }
                        else
                        {
                            cCaption = "";
                        }
                        if (!RT.Empty(cCaption))
                        {
                            RT.IVarPut(__Usual.ToObject(oFieldSpec.HyperLabel), "Caption", cCaption);
                            RT.IVarPut(__Usual.ToObject(oField.HyperLabel), "Caption", cCaption);
                        }
                        // The field-info row is sized by BVSFI_ITEMCOUNT, and each BVSFI_x slot is
                        // filled at index BVSFI_x - 1.
                        aFieldInfo = RT.ArrayCreate(BVSFI_ITEMCOUNT);
                        aFieldInfo[BVSFI_NAME - 1] = cShortName;
                        aFieldInfo[BVSFI_TYPE - 1] = aDBStruct[(int)i - 1, 1];
                        aFieldInfo[BVSFI_LEN - 1] = aDBStruct[(int)i - 1, 2];
                        aFieldInfo[BVSFI_DEC - 1] = aDBStruct[(int)i - 1, 3];
                        aFieldInfo[BVSFI_ALIAS - 1] = cLongName;
                        aFieldInfo[BVSFI_SERVER - 1] = new __Usual(oServer);
                        // The unprefixed symbol is kept, so FIELDGET and FIELDPUT can address the
                        // field on the underlying server.
                        aFieldInfo[BVSFI_SERVERFIELDSYM - 1] = RT.String2Symbol((string)aDBStruct[(int)i - 1, 0]);
                        aFieldInfo[BVSFI_DATAFIELD - 1] = new __Usual(oField);
                        aFieldInfo[BVSFI_DATASOURCE - 1] = new __Usual(oDataSource);
                        RT.AAdd(auFieldInfo, aFieldInfo);
                        iFieldCount += 1u;
                        // The field also goes into the inherited aDataFields and wFieldCount, so
                        // the base DataServer members see the combined field list.
                        RT.AAdd(aDataFields, new __Usual(oField));
                        wFieldCount += 1u;
                    }
                }
                // Factors depend on every later source's record count, so adding a source changes
                // the factors of all the sources before it.
                DataSourceInitRecordFactor();
                // Synchronizing from position count - 1 touches only the new, last source.
                if (iDataSourceCount > 1u)
                {
                    // Nachdem die neue Datenquelle hinzugefuegt wurde, sollte der Record-Buffer
                    // der vorherigen Datenquelle synchronisiert werden!
                    __DSSynchronize(iDataSourceCount - 1u, BVSDSSO_RECORDTOP);
                }
                lOk = true;
            }
            return lOk;
        }

        /// <summary>
        /// Detaches every source and empties the source list; it always returns true.
        /// </summary>
        public virtual bool DataSourceClear()
        {
            for (uint i = 1u; i <= iDataSourceCount; i++)
            {
                bVirtualDataSource oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[(int)i - 1]);
                oDataSource.Info(BVDSI_OWNER, new __Usual((object)null));
            }
            aoDataSource = new __Array(new __Usual[0]);
            iDataSourceCount = 0u;
            return true;
        }

        /// <summary>
        /// Accepts any form DataSourceGetPos understands and returns null when nothing matches.
        /// </summary>
        public virtual bVirtualDataSource DataSourceGet(__Usual uDataSource)
        {
            bVirtualDataSource oDataSource = null;
            uint dwPos = DataSourceGetPos(uDataSource);
            if (dwPos != 0u)
            {
                oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[(int)dwPos - 1]);
            }
            return oDataSource;
        }

        /// <summary>
        /// Resolves a source by identity for a bVirtualDataSource, by Server for any other object,
        /// or by position for a number; it returns 0 when nothing matches.
        /// </summary>
        public virtual uint DataSourceGetPos(__Usual uDataSource)
        {
            uint dwPos = 0u;
            // A bVirtualDataSource is looked up by scanning aoDataSource for that value itself.
            if (RT.IsInstanceOfUsual(uDataSource, (string)RddSymbols._bvirtualdatasource))
            {
                dwPos = RT.AScan(aoDataSource, uDataSource);
            }
            else if (RT.IsObject(uDataSource))
            {
                // Any other object is compared with each source's Server, so a caller can look a
                // source up by the server it wraps.
                dwPos = RT.AScan(aoDataSource, new __Usual(new CodeBlock(o => (__Usual)__Usual.__InexactEquals(RT.IVarGet(__Usual.ToObject(o), "Server"), uDataSource), "{|o| o:Server = uDataSource}")));
            }
            else if (RT.IsNumeric(uDataSource))
            {
                // Numbers outside 1..iDataSourceCount give 0 rather than an error.
                if (uDataSource >= 1 && uDataSource <= iDataSourceCount)
                {
                    dwPos = (uint)uDataSource;
                }
            }
            return dwPos;
        }

        /// <summary>
        /// Walks from the last source to the first and gives each source a factor equal to the
        /// product of slot widths of all later sources. The last source gets 1; each slot is a
        /// power of ten wide enough for twice the next source's record count, and at least 1000. It
        /// always returns true.
        /// </summary>
        [ClipperCallingConvention(new string[] { })]
        public virtual __Usual DataSourceInitRecordFactor(params __Usual[] args)
        {
            // Record-Faktoren berechnen und zuweisen
            bVirtualDataSource oDataSource;
            __Float rFactor = RT.FloatFormat((__Float)1, -1, 0);
            __Float rPowerOfTen;
            __Float rRecCount = (__Float)0;
            // Reverse order is required, because each factor builds on the widths of the sources
            // after it.
            for (uint i = iDataSourceCount; i >= 1u; i--)
            {
                oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[(int)i - 1]);
                // rRecCount is 0 only on the first pass, so the last source's factor stays 1.
                if (rRecCount == (__Float)0)
                {
                    rPowerOfTen = (__Float)1;
                }
                else if (rRecCount * (__Float)2 < (__Float)1000)
                {
                    // Small sources still get 1000: a child with LastRec 7 gives its parent a
                    // factor of 1000.
                    rPowerOfTen = (__Float)1000;
                }
                else
                {
                    // For larger sources the width is 10 to the number of digits of twice the
                    // count: LastRec 1200 gives 2400, four digits, so the width is 10000.
                    string cDigits = RT.NTrim(rRecCount * (__Float)2);
                    rPowerOfTen = RT.Pow(10, (uint)(cDigits == null ? 0 : cDigits.Length));
                }
                // Factors accumulate: with the widths above, three sources get the factors 1, 1000
                // and 10,000,000 from last to first.
                rFactor = RT.FloatFormat(rFactor * rPowerOfTen, -1, 0);
                // Record-Faktor aktualisieren
                oDataSource.Info(BVDSI_RECORDFACTOR, rFactor);
                // An unused source is sized as 1000 records for the source before it.
                if (!oDataSource.Used)
                {
                    rRecCount = (__Float)1000;
                }
                else
                {
                    // Anzahl der Record der Datenquelle
                    rRecCount = (__Float)RT.IVarGet(oDataSource.Server, "LastRec");
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true for notification 2 and NIL for every other code; oDataSource and
        /// uDescription are not used.
        /// </summary>
        [ClipperCallingConvention(new string[] { "oDataSource", "iNotify", "uDescription" })]
        public virtual __Usual DataSourceNotify(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual oDataSource = nArgs >= 1 ? args[0] : __Usual._NIL;
            __Usual iNotify = nArgs >= 2 ? args[1] : __Usual._NIL;
            __Usual uDescription = nArgs >= 3 ? args[2] : __Usual._NIL;
            __Usual uOk = __Usual._NIL;
            if (__Usual.__InexactEquals(iNotify, 2))
            {
                uOk = true;
            }
            return uOk;
        }

        /// <summary>
        /// Detaches and removes a registered source, closing the gap with ADel and shrinking the
        /// array to the new count; an unknown source returns false.
        /// </summary>
        public virtual bool DataSourceRemove(bVirtualDataSource oDataSource)
        {
            bool lOk = false;
            uint dwPos = DataSourceGetPos(new __Usual(oDataSource));
            if (dwPos != 0u)
            {
                oDataSource.Info(BVDSI_OWNER, new __Usual((object)null));
                iDataSourceCount -= 1u;
                RT.ADel(aoDataSource, dwPos);
                RT.ASize(aoDataSource, iDataSourceCount);
                lOk = true;
            }
            return lOk;
        }

        /// <summary>
        /// Forwards an error once to the first client that has an Error method, or else to the
        /// current error block. A non-Error argument is replaced by a new Error with GenCode 53 and
        /// a description naming the received type. It returns self.
        /// </summary>
        [ClipperCallingConvention(new string[] { "oError", "symMethod" })]
        public virtual __Usual Error(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual oError = nArgs >= 1 ? args[0] : __Usual._NIL;
            __Usual symMethod = nArgs >= 2 ? args[1] : __Usual._NIL;
            string cType = "";
            // The static ErrorActive flag is checked first, so an error raised while an error is
            // being handled does nothing.
            if (!ErrorActive)
            {
                ErrorActive = true;
                // The replacement error describes the received value type in its text, because the
                // original value is not passed on.
                if (!RT.IsInstanceOfUsual(oError, (string)RddSymbols._error))
                {
                    cType = RT.ValType(oError);
                    oError = new __Usual(new XSharp.Error());
                    RT.IVarPut(__Usual.ToObject(oError), "GenCode", 53u);
                    RT.IVarPut(__Usual.ToObject(oError), "Description", "Fehler im ErrorHandler\r\nArgument: " + cType + "\r\nErwartet: Error-Objekt");
                }
                // SubSystem is set to the class name, and FuncSym to symMethod or to the unknown
                // symbol when no symbol was passed.
                RT.IVarPut(__Usual.ToObject(oError), "SubSystem", RT.Symbol2String((__Symbol)RT.ClassName(this)));
                if (RT.IsNil(symMethod) || !RT.IsSymbol(symMethod))
                {
                    RT.IVarPut(__Usual.ToObject(oError), "FuncSym", RddSymbols._unknown);
                }
                else
                {
                    RT.IVarPut(__Usual.ToObject(oError), "FuncSym", symMethod);
                }
                RT.IVarPut(__Usual.ToObject(oError), "MethodSelf", new __Usual(this));
                // Only the first client receives the error, and only if it answers to Error.
                if (nClients > 0u && RT.IsMethod(__Usual.ToObject(aClients[0]), (string)RddSymbols._error))
                {
                    try
                    {
                        RT.Send(aClients[0], "Error", oError);
                    }
                    finally
                    {
                        // The flag is reset in finally, so an exception thrown by the client
                        // handler does not block later error reports.
                        ErrorActive = false;
                    }
                }
                else
                {
                    ErrorActive = false;
                    // The flag is cleared before the error block runs, so an error raised inside
                    // the block can be reported again.
                    RT.Eval(RT.ErrorBlock(), oError);
                }
                ErrorActive = false;
            }
            return new __Usual(this);
        }

        /// <summary>
        /// Reads a combined field: for a source flagged as having no record it returns a blank
        /// value of the field's type, otherwise it asks the owning server for its unprefixed field.
        /// An unknown field returns NIL.
        /// </summary>
        [ClipperCallingConvention(new string[] { "uField" })]
        public override __Usual FIELDGET(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual uField = nArgs >= 1 ? args[0] : __Usual._NIL;
            __Usual uValue = default(__Usual);
            bVirtualDataSource oDataSource;
            object oServer;
            __Symbol symField;
            string cType = "";
            uint dwFieldPos = (uint)FieldPos(uField);
            if (dwFieldPos != 0u)
            {
                oDataSource = (bVirtualDataSource)__Usual.ToObject(auFieldInfo[(int)dwFieldPos - 1, BVSFI_DATASOURCE - 1]);
                // Either null flag selects the blank value, so placeholder rows and empty trailing
                // rows read the same.
                if (!RT.Empty(new __Usual(oDataSource)) && ((oDataSource.Flags & BVDSF_RECORDFIRSTNULL) > 0u || (oDataSource.Flags & BVDSF_RECORDLASTNULL) != 0u))
                {
                    cType = (string)auFieldInfo[(int)dwFieldPos - 1, BVSFI_TYPE - 1];
                    // Character fields are filled with spaces of the field length only when the
                    // source has BVDSO_EMPTYFIELDVALUE_STRINGWITHSPACE; otherwise they get the
                    // type's empty value.
                    if (cType == "C" && (oDataSource.Options & BVDSO_EMPTYFIELDVALUE_STRINGWITHSPACE) != 0u)
                    {
                        uint dwLen = (uint)auFieldInfo[(int)dwFieldPos - 1, BVSFI_LEN - 1];
                        uValue = Core.Space(dwLen);
                    }
                    else
                    {
                        // The empty value uses the type code that bUsualTypeFromValType returns
                        // for the stored value type.
                        uint dwType = solreTor_bServer.Functions.bUsualTypeFromValType(cType);
                        uValue = RT.EmptyUsual(dwType);
                    }
                }
                else
                {
                    // The server and field symbol stored in auFieldInfo route the read to the
                    // underlying server.
                    oServer = __Usual.ToObject(auFieldInfo[(int)dwFieldPos - 1, BVSFI_SERVER - 1]);
                    symField = (__Symbol)auFieldInfo[(int)dwFieldPos - 1, BVSFI_SERVERFIELDSYM - 1];
                    uValue = RT.Send(new __Usual(oServer), "FieldGet", symField);
                }
            }
            return uValue;
        }

        /// <summary>
        /// Returns the hyper label of the combined DataField, or a NIL-object usual when the field
        /// is unknown.
        /// </summary>
        [ClipperCallingConvention(new string[] { "uField" })]
        public override __Usual FieldHyperLabel(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual uField = nArgs >= 1 ? args[0] : __Usual._NIL;
            uint dwFieldPos = (uint)FieldPos(uField);
            VO.HyperLabel oHyperLabel = null;
            if (dwFieldPos != 0u)
            {
                oHyperLabel = (VO.HyperLabel)__Usual.ToObject(RT.IVarGet(__Usual.ToObject(auFieldInfo[(int)dwFieldPos - 1, BVSFI_DATAFIELD - 1]), "HyperLabel"));
            }
            return new __Usual(oHyperLabel);
        }

        /// <summary>
        /// Codes 1 to 5 return the name, type, length, decimals and caption of the combined field;
        /// other codes and unknown fields return the default usual, and uValueNew is not used.
        /// </summary>
        [ClipperCallingConvention(new string[] { "iInfoType", "uField", "uValueNew" })]
        public virtual __Usual FieldInfo(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual iInfoType = nArgs >= 1 ? args[0] : __Usual._NIL;
            __Usual uField = nArgs >= 2 ? args[1] : __Usual._NIL;
            __Usual uValueNew = nArgs >= 3 ? args[2] : __Usual._NIL;
            uint dwPos = (uint)FieldPos(uField);
            __Usual uOk = default(__Usual);
            if (dwPos != 0u)
            {
                object oField = __Usual.ToObject(auFieldInfo[(int)dwPos - 1, BVSFI_DATAFIELD - 1]);
                if (__Usual.__InexactEquals(iInfoType, 5))
                {
                    uOk = RT.IVarGet(__Usual.ToObject(RT.IVarGet(oField, "HyperLabel")), "Caption");
                }
                else if (__Usual.__InexactEquals(iInfoType, 4))
                {
                    uOk = RT.IVarGet(__Usual.ToObject(RT.IVarGet(oField, "FieldSpec")), "Decimals");
                }
                else if (__Usual.__InexactEquals(iInfoType, 3))
                {
                    uOk = RT.IVarGet(__Usual.ToObject(RT.IVarGet(oField, "FieldSpec")), "Length");
                }
                else if (__Usual.__InexactEquals(iInfoType, 1))
                {
                    uOk = RT.IVarGet(oField, "Name");
                }
                else if (__Usual.__InexactEquals(iInfoType, 2))
                {
                    uOk = RT.IVarGet(__Usual.ToObject(RT.IVarGet(oField, "FieldSpec")), "ValType");
                }
            }
            return uOk;
        }

        /// <summary>
        /// Maps a number, symbol or string to a position in the combined field list; 0 means no
        /// match.
        /// </summary>
        [ClipperCallingConvention(new string[] { "uField" })]
        public override __Usual FieldPos(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual uField = nArgs >= 1 ? args[0] : __Usual._NIL;
            uint dwField = 0u;
            __Symbol symField;
            if (RT.IsNumeric(uField))
            {
                // Numbers must fall within 1..iFieldCount; anything else gives 0.
                if (uField > 0 && uField <= iFieldCount)
                {
                    dwField = (uint)uField;
                }
            }
            else if (RT.IsSymbol(uField))
            {
                symField = (__Symbol)uField;
                // Symbols and strings are matched against the DataField NameSym, which holds the
                // prefixed name (ORD_NR), not the server's own field name.
                dwField = RT.AScan(auFieldInfo, new __Usual(new CodeBlock(x => (__Usual)__Usual.__InexactEquals(RT.IVarGet(__Usual.ToObject(((__Array)__Usual.ToObject(x))[BVSFI_DATAFIELD - 1]), "NameSym"), symField), "{|x| x[BVSFI_DATAFIELD]:NameSym = symField}")));
            }
            else if (RT.IsString(uField))
            {
                symField = RT.String2Symbol((string)uField);
                dwField = RT.AScan(auFieldInfo, new __Usual(new CodeBlock(x => (__Usual)__Usual.__InexactEquals(RT.IVarGet(__Usual.ToObject(((__Array)__Usual.ToObject(x))[BVSFI_DATAFIELD - 1]), "NameSym"), symField), "{|x| x[BVSFI_DATAFIELD]:NameSym = symField}")));
            }
            return dwField;
        }

        /// <summary>
        /// Writes through to the owning server with its unprefixed field symbol and returns that
        /// server's FieldPut result. When ReadOnly is set or the field is unknown, nothing is
        /// written and the given value is returned.
        /// </summary>
        [ClipperCallingConvention(new string[] { "uField", "uValue" })]
        public override __Usual FIELDPUT(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual uField = nArgs >= 1 ? args[0] : __Usual._NIL;
            __Usual uValue = nArgs >= 2 ? args[1] : __Usual._NIL;
            object oServer;
            uint dwFieldPos;
            __Symbol symField;
            // The ReadOnly check comes before field lookup, so a read-only server never asks any
            // source server to write.
            if (!ReadOnly)
            {
                dwFieldPos = (uint)FieldPos(uField);
                if (dwFieldPos != 0u)
                {
                    oServer = __Usual.ToObject(auFieldInfo[(int)dwFieldPos - 1, BVSFI_SERVER - 1]);
                    symField = (__Symbol)auFieldInfo[(int)dwFieldPos - 1, BVSFI_SERVERFIELDSYM - 1];
                    uValue = RT.Send(new __Usual(oServer), "FieldPut", symField, uValue);
                }
            }
            return uValue;
        }

        /// <summary>
        /// Returns the combined field's FieldSpec, which carries the prefixed name, or a NIL-object
        /// usual for an unknown field.
        /// </summary>
        [ClipperCallingConvention(new string[] { "uField" })]
        public override __Usual FieldSpec(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual uField = nArgs >= 1 ? args[0] : __Usual._NIL;
            uint dwFieldPos = (uint)FieldPos(uField);
            VO.FieldSpec oFieldSpec = null;
            if (dwFieldPos != 0u)
            {
                oFieldSpec = (VO.FieldSpec)__Usual.ToObject(RT.IVarGet(__Usual.ToObject(auFieldInfo[(int)dwFieldPos - 1, BVSFI_DATAFIELD - 1]), "FieldSpec"));
            }
            return new __Usual(oFieldSpec);
        }

        /// <summary>
        /// Returns the prefixed NameSym of the combined field, or an empty symbol for an unknown
        /// field.
        /// </summary>
        [ClipperCallingConvention(new string[] { "uField" })]
        public override __Usual FieldSym(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual uField = nArgs >= 1 ? args[0] : __Usual._NIL;
            uint dwFieldPos = (uint)FieldPos(uField);
            __Symbol symField = default(__Symbol);
            if (dwFieldPos != 0u)
            {
                symField = (__Symbol)RT.IVarGet(__Usual.ToObject(auFieldInfo[(int)dwFieldPos - 1, BVSFI_DATAFIELD - 1]), "NameSym");
            }
            return symField;
        }

        /// <summary>
        /// Public GoBottom: clients may veto the move, notification is suspended while __GoBottom
        /// moves all sources, and clients then get notification 4. Any error is turned into status
        /// information and passed to Error, and the result is false.
        /// </summary>
        [ClipperCallingConvention(new string[] { })]
        public override __Usual GoBottom(params __Usual[] args)
        {
            bool lOk;
            __Usual uError;
            lErrorFlag = false;
            int iSuspended = iSuspendNotification;
            // The installed block makes runtime errors break out as exceptions, so the catch below
            // can handle them; the previous block is saved for restoring.
            __Usual oldErrorHandler = RT.ErrorBlock(new CodeBlock(oError => RT._Break(oError), "{|oError| _Break(oError)}"));
            try
            {
                try
                {
                    CompilerServices.EnterBeginSequence();
                    // Notify(2) collects client answers; a false answer throws
                    // WrappedException(false), which the catch turns into a plain false result
                    // without an error report.
                    if (!Notify(2))
                    {
                        throw new WrappedException(false);
                    }
                    // Suspending here also suspends every source server, so the many intermediate
                    // moves do not reach clients one by one.
                    SuspendNotification();
                    lOk = __GoBottom();
                    ResetNotification();
                    // Clients are notified once, after the final position is set and notification
                    // has resumed.
                    Notify(4);
                    // On the success path the previous error block is restored here; the catch
                    // restores it on the error path.
                    RT.ErrorBlock((XSharp.Codeblock)__Usual.ToObject(oldErrorHandler));
                }
                finally
                {
                    CompilerServices.ExitBeginSequence();
                }
            }
            catch (Exception oException)
            {
                // The exception is normalized into a usual: a wrapped break value, an X# Error as
                // is, or any other exception wrapped as an Error.
                if (oException is WrappedException)
                {
                    uError = new __Usual(((WrappedException)oException).Value);
                }
                else if (oException is XSharp.Error)
                {
                    uError = new __Usual(oException);
                }
                else
                {
                    uError = new __Usual(XSharp.Error.WrapRawException(oException));
                }
                // The suspension count is compared with the value saved on entry, so a move that
                // failed after SuspendNotification still resets the count once.
                if (iSuspendNotification > iSuspended)
                {
                    ResetNotification();
                }
                RT.ErrorBlock((XSharp.Codeblock)__Usual.ToObject(oldErrorHandler));
                // A logic break value, such as the veto above, becomes the result directly.
                if (RT.IsLogic(uError))
                {
                    lOk = uError;
                }
                else
                {
                    // Error objects are stored by __CreateErrorInfo and then passed to Error with
                    // the gobottom symbol; other non-logic values only make the result false.
                    if (RT.IsObject(uError))
                    {
                        __CreateErrorInfo(uError);
                        Error(uError, RddSymbols._gobottom);
                    }
                    lOk = false;
                }
            }
            return lOk;
        }

        /// <summary>
        /// Same sequence as GoBottom around GoToCore, with notification 3 afterwards and the goto
        /// symbol used for errors.
        /// </summary>
        [ClipperCallingConvention(new string[] { "uRecNo" })]
        public override __Usual GoTo(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual uRecNo = nArgs >= 1 ? args[0] : __Usual._NIL;
            bool lOk;
            __Usual uError;
            lErrorFlag = false;
            int iSuspended = iSuspendNotification;
            __Usual oldErrorHandler = RT.ErrorBlock(new CodeBlock(oError => RT._Break(oError), "{|oError| _Break(oError)}"));
            try
            {
                try
                {
                    CompilerServices.EnterBeginSequence();
                    if (!Notify(2))
                    {
                        throw new WrappedException(false);
                    }
                    SuspendNotification();
                    lOk = GoToCore(uRecNo);
                    ResetNotification();
                    // Notification 3 follows a goto here, as it does after Skip.
                    Notify(3);
                    RT.ErrorBlock((XSharp.Codeblock)__Usual.ToObject(oldErrorHandler));
                }
                finally
                {
                    CompilerServices.ExitBeginSequence();
                }
            }
            catch (Exception oException)
            {
                if (oException is WrappedException)
                {
                    uError = new __Usual(((WrappedException)oException).Value);
                }
                else if (oException is XSharp.Error)
                {
                    uError = new __Usual(oException);
                }
                else
                {
                    uError = new __Usual(XSharp.Error.WrapRawException(oException));
                }
                if (iSuspendNotification > iSuspended)
                {
                    ResetNotification();
                }
                RT.ErrorBlock((XSharp.Codeblock)__Usual.ToObject(oldErrorHandler));
                if (RT.IsLogic(uError))
                {
                    lOk = uError;
                }
                else
                {
                    if (RT.IsObject(uError))
                    {
                        __CreateErrorInfo(uError);
                        Error(uError, RddSymbols._goto);
                    }
                    lOk = false;
                }
            }
            return lOk;
        }

        /// <summary>
        /// Same sequence as GoBottom around __GoTop, with notification 5 afterwards and the gotop
        /// symbol used for errors.
        /// </summary>
        [ClipperCallingConvention(new string[] { })]
        public override __Usual GoTop(params __Usual[] args)
        {
            bool lOk;
            __Usual uError;
            lErrorFlag = false;
            int iSuspended = iSuspendNotification;
            __Usual oldErrorHandler = RT.ErrorBlock(new CodeBlock(oError => RT._Break(oError), "{|oError| _Break(oError)}"));
            try
            {
                try
                {
                    CompilerServices.EnterBeginSequence();
                    if (!Notify(2))
                    {
                        throw new WrappedException(false);
                    }
                    SuspendNotification();
                    lOk = __GoTop();
                    ResetNotification();
                    Notify(5);
                    RT.ErrorBlock((XSharp.Codeblock)__Usual.ToObject(oldErrorHandler));
                }
                finally
                {
                    CompilerServices.ExitBeginSequence();
                }
            }
            catch (Exception oException)
            {
                if (oException is WrappedException)
                {
                    uError = new __Usual(((WrappedException)oException).Value);
                }
                else if (oException is XSharp.Error)
                {
                    uError = new __Usual(oException);
                }
                else
                {
                    uError = new __Usual(XSharp.Error.WrapRawException(oException));
                }
                if (iSuspendNotification > iSuspended)
                {
                    ResetNotification();
                }
                RT.ErrorBlock((XSharp.Codeblock)__Usual.ToObject(oldErrorHandler));
                if (RT.IsLogic(uError))
                {
                    lOk = uError;
                }
                else
                {
                    if (RT.IsObject(uError))
                    {
                        __CreateErrorInfo(uError);
                        Error(uError, RddSymbols._gotop);
                    }
                    lOk = false;
                }
            }
            return lOk;
        }

        /// <summary>
        /// For code 2, asks each client in order and stops at the first false; while suspended it
        /// asks no one and returns true. Other codes are sent to all clients unless notification is
        /// suspended, and then return the default usual.
        /// </summary>
        [ClipperCallingConvention(new string[] { "iNotification", "uDescription" })]
        public override __Usual Notify(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual iNotification = nArgs >= 1 ? args[0] : __Usual._NIL;
            __Usual uDescription = nArgs >= 2 ? args[1] : __Usual._NIL;
            __Usual uOk = default(__Usual);
            if (__Usual.__InexactEquals(iNotification, 2))
            {
                uOk = true;
                // While notification is suspended, code 2 returns true without asking clients, so
                // nested moves are not vetoed.
                if (iSuspendNotification == 0)
                {
                    if (!RT.Empty(aClients))
                    {
                        uint dwClientLen = RT.ALen(aClients);
                        for (uint dwClient = 1u; dwClient <= dwClientLen; dwClient++)
                        {
                            uOk = RT.Send(aClients[(int)dwClient - 1], "Notify", iNotification, uDescription);
                            // A non-logic answer counts as consent, so clients that do not answer
                            // still allow the move.
                            if (!RT.IsLogic(uOk))
                            {
                                uOk = true;
                            }
                            else if (!uOk)
                            {
                                // The first false answer ends polling, and later clients are not
                                // asked.
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                // All other codes are broadcast with ASend, and their results are ignored.
                if (iSuspendNotification == 0)
                {
                    RT.ASend(aClients, (string)RddSymbols._notify, iNotification, uDescription);
                }
            }
            return uOk;
        }

        /// <summary>
        /// Removes the entry for symProperty and returns true; a missing symbol returns false.
        /// </summary>
        [ClipperCallingConvention(new string[] { "symProperty" })]
        public virtual __Usual PropertyDelete(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual symProperty = nArgs >= 1 ? args[0] : __Usual._NIL;
            uint dwPos = RT.AScan(auProperty, new __Usual(new CodeBlock(aProperty => (__Usual)__Usual.__InexactEquals(((__Array)__Usual.ToObject(aProperty))[0], symProperty), "{|auProperty| auProperty[1]=symProperty}")));
            bool lOk = false;
            if (dwPos != 0u)
            {
                RT.ADel(auProperty, dwPos);
                RT.ASize(auProperty, RT.ALen(auProperty) - 1u);
                lOk = true;
            }
            return lOk;
        }

        /// <summary>
        /// True when auProperty has an entry whose first element equals symProperty.
        /// </summary>
        public virtual __Usual PropertyExist(__Symbol symProperty)
        {
            bool lOk = false;
            uint dwPos = RT.AScan(auProperty, new __Usual(new CodeBlock(aProperty => (__Usual)__Usual.__InexactEquals(((__Array)__Usual.ToObject(aProperty))[0], symProperty), "{|auProperty| auProperty[1] = symProperty}")));
            if (dwPos != 0u)
            {
                lOk = true;
            }
            return lOk;
        }

        /// <summary>
        /// Returns the stored value, or uDefault when no entry exists; with neither, the result is
        /// the default usual.
        /// </summary>
        [ClipperCallingConvention(new string[] { "symProperty", "uDefault" })]
        public virtual __Usual PropertyGet(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual symProperty = nArgs >= 1 ? args[0] : __Usual._NIL;
            __Usual uDefault = nArgs >= 2 ? args[1] : __Usual._NIL;
            uint dwPos = RT.AScan(auProperty, new __Usual(new CodeBlock(aProperty => (__Usual)__Usual.__InexactEquals(((__Array)__Usual.ToObject(aProperty))[0], symProperty), "{|auProperty| auProperty[1]=symProperty}")));
            __Usual uRetVal = default(__Usual);
            if (dwPos != 0u)
            {
                // Column 1 of the {symbol, value} pair holds the value.
                uRetVal = auProperty[(int)dwPos - 1, 1];
            }
            else if (!RT.IsNil(uDefault))
            {
                uRetVal = uDefault;
            }
            return uRetVal;
        }

        /// <summary>
        /// Adds a new {symbol, value} pair or overwrites the existing value; it always returns
        /// true.
        /// </summary>
        [ClipperCallingConvention(new string[] { "symProperty", "uProperty" })]
        public virtual __Usual PropertyPut(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual symProperty = nArgs >= 1 ? args[0] : __Usual._NIL;
            __Usual uProperty = nArgs >= 2 ? args[1] : __Usual._NIL;
            uint dwPos = RT.AScan(auProperty, new __Usual(new CodeBlock(aProperty => (__Usual)__Usual.__InexactEquals(((__Array)__Usual.ToObject(aProperty))[0], symProperty), "{|auProperty| auProperty[1]=symProperty}")));
            if (dwPos == 0u)
            {
                RT.AAdd(auProperty, new __Array(new __Usual[] { symProperty, uProperty }));
            }
            else
            {
                auProperty[(int)dwPos - 1, 1] = uProperty;
            }
            return true;
        }

        /// <summary>
        /// Hands each element of a RecordSave array to the source at the same position; if any
        /// source fails, the result is false, but the remaining sources are still processed.
        /// </summary>
        [ClipperCallingConvention(new string[] { "uRecord" })]
        public virtual __Usual RecordRelease(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual uRecord = nArgs >= 1 ? args[0] : __Usual._NIL;
            bool lOk = true;
            bVirtualDataSource oDataSource;
            // rRecNo is invalidated, so the next RecNo read re-encodes from the sources.
            rRecNo = BVSRECNO_UNKNOWN;
            __Array aRecord = (__Array)__Usual.ToObject(uRecord);
            uint dwLen = RT.ALen(aRecord);
            for (uint i = 1u; i <= dwLen; i++)
            {
                // Elements pair with sources by index, so the source list must have the same order
                // as at RecordSave time, and at least as many entries as the saved array.
                oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[(int)i - 1]);
                if (!oDataSource.RecordRelease(aRecord[(int)i - 1]))
                {
                    lOk = false;
                }
            }
            return lOk;
        }

        /// <summary>
        /// Restores each source from the matching element of a RecordSave array with notification
        /// suspended; it returns false if any source fails, and continues with the others.
        /// </summary>
        [ClipperCallingConvention(new string[] { "uRecord" })]
        public virtual __Usual RecordRestore(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual uRecord = nArgs >= 1 ? args[0] : __Usual._NIL;
            bool lOk = true;
            bVirtualDataSource oDataSource;
            rRecNo = BVSRECNO_UNKNOWN;
            // Suspension and reset are paired around the loop, so clients are not notified as each
            // source moves.
            SuspendNotification();
            __Array aRecord = (__Array)__Usual.ToObject(uRecord);
            uint dwLen = RT.ALen(aRecord);
            for (uint i = 1u; i <= dwLen; i++)
            {
                oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[(int)i - 1]);
                if (!oDataSource.RecordRestore(aRecord[(int)i - 1]))
                {
                    lOk = false;
                }
            }
            ResetNotification();
            return lOk;
        }

        /// <summary>
        /// Collects one snapshot per source, in source order, into a new array for RecordRestore
        /// and RecordRelease.
        /// </summary>
        [ClipperCallingConvention(new string[] { })]
        public virtual __Usual RecordSave(params __Usual[] args)
        {
            __Array aRecord = new __Array(new __Usual[0]);
            bVirtualDataSource oDataSource;
            for (uint i = 1u; i <= iDataSourceCount; i++)
            {
                oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[(int)i - 1]);
                RT.AAdd(aRecord, oDataSource.RecordSave());
            }
            return aRecord;
        }

        /// <summary>
        /// Decrements the suspension count and calls ResetNotification on every used source server;
        /// each call must pair with an earlier SuspendNotification, and the new count is returned.
        /// </summary>
        [ClipperCallingConvention(new string[] { })]
        public override __Usual ResetNotification(params __Usual[] args)
        {
            iSuspendNotification -= 1;
            bVirtualDataSource oDataSource;
            for (uint i = 1u; i <= iDataSourceCount; i++)
            {
                oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[(int)i - 1]);
                if (oDataSource.Used)
                {
                    RT.Send(new __Usual(oDataSource.Server), "ResetNotification");
                }
            }
            return iSuspendNotification;
        }

        /// <summary>
        /// Public Skip: a NIL count means 1. It runs the same veto, suspend, __Skip and error
        /// sequence as GoBottom, then sends notification 3 with the count.
        /// </summary>
        [ClipperCallingConvention(new string[] { "iRecCount" })]
        public override __Usual Skip(params __Usual[] args)
        {
            int nArgs = args == null ? 0 : args.Length;
            __Usual iRecCount = nArgs >= 1 ? args[0] : __Usual._NIL;
            bool lOk;
            __Usual uError;
            if (RT.IsNil(iRecCount))
            {
                iRecCount = 1;
            }
            lErrorFlag = false;
            int iSuspended = iSuspendNotification;
            __Usual oldErrorHandler = RT.ErrorBlock(new CodeBlock(oError => RT._Break(oError), "{|oError| _Break(oError)}"));
            try
            {
                try
                {
                    CompilerServices.EnterBeginSequence();
                    if (!Notify(2))
                    {
                        throw new WrappedException(false);
                    }
                    SuspendNotification();
                    lOk = __Skip(iRecCount);
                    ResetNotification();
                    // The original count goes with the notification; __Skip received it as an
                    // argument, so this local value keeps its sign.
                    Notify(3, iRecCount);
                    RT.ErrorBlock((XSharp.Codeblock)__Usual.ToObject(oldErrorHandler));
                }
                finally
                {
                    CompilerServices.ExitBeginSequence();
                }
            }
            catch (Exception oException)
            {
                if (oException is WrappedException)
                {
                    uError = new __Usual(((WrappedException)oException).Value);
                }
                else if (oException is XSharp.Error)
                {
                    uError = new __Usual(oException);
                }
                else
                {
                    uError = new __Usual(XSharp.Error.WrapRawException(oException));
                }
                if (iSuspendNotification > iSuspended)
                {
                    ResetNotification();
                }
                RT.ErrorBlock((XSharp.Codeblock)__Usual.ToObject(oldErrorHandler));
                if (RT.IsLogic(uError))
                {
                    lOk = uError;
                }
                else
                {
                    if (RT.IsObject(uError))
                    {
                        __CreateErrorInfo(uError);
                        Error(uError, RddSymbols._skip);
                    }
                    lOk = false;
                }
            }
            return lOk;
        }

        /// <summary>
        /// Increments the suspension count and calls SuspendNotification on every used source
        /// server; it returns the new count, which ResetNotification later lowers again.
        /// </summary>
        [ClipperCallingConvention(new string[] { })]
        public override __Usual SuspendNotification(params __Usual[] args)
        {
            iSuspendNotification += 1;
            bVirtualDataSource oDataSource;
            for (uint i = 1u; i <= iDataSourceCount; i++)
            {
                oDataSource = (bVirtualDataSource)__Usual.ToObject(aoDataSource[(int)i - 1]);
                if (oDataSource.Used)
                {
                    RT.Send(new __Usual(oDataSource.Server), "SuspendNotification");
                }
            }
            return iSuspendNotification;
        }
    }
}
