/*
 * Holds one server of a virtual server, along with its option bits, row-state flags and a
 * fixed-size array of info items, and reaches the server only through late-bound calls (IVarGet,
 * Send, IsMethod). Info reads and writes the stored items by positive index, keeping each
 * expression item's compiled codeblock in the slot just before it, and works out the negative
 * items from those blocks. RecordSave builds a position array. RecordRestore and RecordRelease
 * accept it only when it names this same server object, so a saved position must go back to the
 * source that made it.
 */
using XSharp;
using XSharp.Internal;
using RT = XSharp.RT.Functions;
using static solreTor_bServer.Functions;

namespace solreTor.bServer
{
    /// <summary>
    /// One data source of a bVirtualServer: a server, its relation to the source before it (BVDSO_* options),
    /// its row state (BVDSF_* flags) and its BVDSI_* items.
    /// </summary>
    public class bVirtualDataSource
    {
        protected object oServer;
        protected uint dwOptions;
        protected uint dwFlags;
        protected __Array auInfo;

        public bVirtualDataSource(object oServer, uint dwOptions)
        {
            this.oServer = oServer;
            this.dwOptions = dwOptions;
            auInfo = RT.ArrayNew(BVDSI_ITEMCOUNT);
            auInfo[BVDSI_FIELDPREFIX - 1] = "";
        }

        public virtual uint Flags
        {
            get
            {
                return dwFlags;
            }
            set
            {
                dwFlags = value;
            }
        }

        public virtual uint Options
        {
            get
            {
                return dwOptions;
            }
        }

        public virtual object Server
        {
            get
            {
                return oServer;
            }
        }

        public virtual bool Used
        {
            get
            {
                // The null check comes first so a source without a server reports FALSE; otherwise
                // the server must have a Used access that yields a logic.
                return oServer != null && (bool)RT.IVarGet(oServer, "Used");
            }
        }

        [ClipperCallingConvention(new string[] { "iInfo", "uValue" })]
        public virtual __Usual Info(params __Usual[] args)
        {
            // A null or empty argument list gives iInfo 0, which matches no branch, so Info()
            // returns NIL.
            int nArgs = args == null ? 0 : args.Length;
            int iInfo = nArgs >= 1 ? (int)args[0] : 0;
            __Usual uValue = nArgs >= 2 ? args[1] : __Usual._NIL;
            __Usual uBlock;
            if (iInfo >= 1 && iInfo <= BVDSI_ITEMCOUNT)
            {
                // Any second argument, even NIL, counts as a write; with a single argument the
                // call only reads the item.
                if (nArgs >= 2)
                {
                    auInfo[iInfo - 1] = uValue;
                    // An expression (3, 5, ..., 15) also sets the block before it.
                    if (iInfo >= BVDSI_JOINKEYEXPRESSION && iInfo <= BVDSI_ROWNOLASTEXPRESSION && iInfo % 2 == 1)
                    {
                        // The block is compiled with two parameters, Server and uJoinKey. A
                        // non-string or empty value sets the block slot to NIL, so clearing an
                        // expression also disables its block.
                        auInfo[iInfo - 2] = RT.IsString(uValue) && !RT.Empty(uValue) ? RT.Evaluate("{|Server, uJoinKey| " + (string)uValue + "}") : __Usual._NIL;
                    }
                }
                return auInfo[iInfo - 1];
            }
            // Computed items: join key (-2) and join value (-3) of the current row, row number (-4) and last row number (-5).
            if (iInfo == BVDSI_JOINKEY || iInfo == BVDSI_JOINVALUE)
            {
                uBlock = auInfo[iInfo == BVDSI_JOINKEY ? BVDSI_JOINKEYBLOCK - 1 : BVDSI_JOINVALUEBLOCK - 1];
                // Only the server is passed, so a block that uses uJoinKey sees NIL here.
                return bIsCodeblock(uBlock) ? RT.Eval(uBlock, new __Usual(oServer)) : __Usual._NIL;
            }
            if (iInfo == BVDSI_ROWNO || iInfo == BVDSI_ROWNOLAST)
            {
                uBlock = auInfo[iInfo == BVDSI_ROWNO ? BVDSI_ROWNOBLOCK - 1 : BVDSI_ROWNOLASTBLOCK - 1];
                if (bIsCodeblock(uBlock))
                {
                    return RT.Eval(uBlock, new __Usual(oServer));
                }
                // Without a block only the first source counts: its record number and its last record.
                bVirtualServer oOwner = __Usual.ToObject(auInfo[BVDSI_OWNER - 1]) as bVirtualServer;
                // Any other case returns 0: an unused server, no owner stored in BVDSI_OWNER, or a
                // position other than 1.
                if (Used && oOwner != null && oOwner.DataSourceGetPos(new __Usual(this)) == 1u)
                {
                    return RT.IVarGet(oServer, iInfo == BVDSI_ROWNO ? "RecNo" : "LastRec");
                }
                return 0;
            }
            return __Usual._NIL;
        }

        /// <summary>The position of this source: {server, {recno, bof, eof, the server's RecordSave() or NIL}, flags} (BDSRSC_*).</summary>
        public virtual __Usual RecordSave()
        {
            __Usual uCargo = __Usual._NIL;
            // Cargo is taken only when the server has both methods, so RecordRestore can send the
            // cargo back later without a further check.
            if (RT.IsMethod(oServer, "RecordSave") && RT.IsMethod(oServer, "RecordRestore"))
            {
                uCargo = RT.Send(new __Usual(oServer), "RecordSave");
            }
            __Array aRecord = new __Array(new __Usual[] { RT.IVarGet(oServer, "RecNo"), RT.IVarGet(oServer, "BoF"), RT.IVarGet(oServer, "EoF"), uCargo });
            return new __Array(new __Usual[] { new __Usual(oServer), aRecord, dwFlags });
        }

        public virtual bool RecordRestore(__Usual uRecord)
        {
            bool lOk = false;
            // The saved server is compared by reference, and the server must be Used; otherwise
            // nothing moves and the result is FALSE.
            if (RT.IsArray(uRecord) && __Usual.ToObject(uRecord[BDSRSC_SERVER - 1]) == oServer && Used)
            {
                __Usual uCargo = uRecord[BDSRSC_RECORD - 1][BDSRSC_RECORD_CARGO - 1];
                if (!RT.IsNil(uCargo))
                {
                    lOk = (bool)RT.Send(new __Usual(oServer), "RecordRestore", uCargo);
                }
                else
                {
                    // Without cargo, the position is rebuilt by GoTo on the saved record number
                    // alone.
                    lOk = (bool)RT.Send(new __Usual(oServer), "GoTo", uRecord[BDSRSC_RECORD - 1][BDSRSC_RECORD_RECNO - 1]);
                }
                // The flags are taken from the third element whether or not the move succeeded.
                dwFlags = (uint)uRecord[2];
            }
            return lOk;
        }

        public virtual bool RecordRelease(__Usual uRecord)
        {
            bool lOk = false;
            // Unlike RecordRestore, Used is not checked, so a position can still be released after
            // its server has closed.
            if (RT.IsArray(uRecord) && __Usual.ToObject(uRecord[BDSRSC_SERVER - 1]) == oServer)
            {
                __Usual uCargo = uRecord[BDSRSC_RECORD - 1][BDSRSC_RECORD_CARGO - 1];
                if (!RT.IsNil(uCargo) && RT.IsMethod(oServer, "RecordRelease"))
                {
                    RT.Send(new __Usual(oServer), "RecordRelease", uCargo);
                }
                // TRUE for any array from this server, whether or not there was cargo or a
                // RecordRelease method to call.
                lOk = true;
            }
            return lOk;
        }
    }
}
