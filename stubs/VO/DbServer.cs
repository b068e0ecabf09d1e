// Stand-in for the VO SDK class DbServer: a DataServer over one DBF work area (WorkArea.cs). Each method selects the
// server's area, acts, and restores the area selected before. Moves ask the clients first (Notify 2) and tell them
// afterwards (5 top, 4 bottom, 3 record change); notifications are silent while SuspendNotification is counted up.
using System;
using System.Collections.Generic;
using XSharp;
using RT = XSharp.RT.Functions;

namespace VO
{
    public class DbServer : DataServer
    {
        protected uint wWorkArea;
        protected int siSuspendNotification;
        protected bool lRelationsActive;
        protected __Array aRelationChildren = new __Array();
        protected bool lActiveScope;
        protected __Usual cbStoredForBlock, cbStoredWhileBlock;
        protected bool lStoredRestOfFile;
        protected int nStoredNextCount;
        protected uint nEffectiveCCMode;
        protected bool lCCOptimisticRecChg;
        protected Error oErrorInfo;
        protected bool lErrorFlag;
        private FileSpec oFileSpec;
        private readonly List<KeyValuePair<DbServer, __Usual>> aRelations = new List<KeyValuePair<DbServer, __Usual>>();

        /// <summary>(file as string or FileSpec, lShare, lReadOnly, cDriver, acRDD); no arguments opens nothing.
        /// A file that cannot be opened leaves Used FALSE and the error in oErrorInfo.</summary>
        public DbServer(params __Usual[] args)
        {
            if (args.Length == 0 || args[0].IsNil) return;
            oFileSpec = __Usual.ToObject(args[0]) as FileSpec ?? new FileSpec(WorkArea.DbfPath(args[0]));
            // The driver falls back to DBFNTX and acRDD is never read. lShare is ignored as well,
            // because WorkArea always opens the file with FileShare.ReadWrite. The VO class takes
            // the driver from RDDSetDefault() and opens the file exclusively when lShare is FALSE.
            string cDriver = args.Length > 3 && RT.IsString(args[3]) ? ((string)args[3]).ToUpperInvariant() : "DBFNTX";
            try
            {
                WorkArea oArea = WorkArea.Open(WorkArea.DbfPath(oFileSpec), cDriver, args.Length > 2 && RT.IsLogic(args[2]) && (bool)args[2]);
                wWorkArea = oArea.Number;
                foreach (DbfField f in oArea.Fields)
                    RT.AAdd(aDataFields, new DataField(f.Name, new FieldSpec(f.Name, f.Type.ToString(), f.Len, f.Dec)));
                wFieldCount = RT.ALen(aDataFields);
                oHyperLabel = new HyperLabel(oArea.Alias, oArea.Alias, oArea.FilePath);
            }
            catch (Exception e)
            {
                oErrorInfo = Error.WrapRawException(e);
                lErrorFlag = true;
            }
        }

        private static __Usual Arg(__Usual[] args, int i) => args != null && args.Length > i ? args[i] : __Usual._NIL;

        private WorkArea Area => wWorkArea == 0 ? null : WorkArea.Get(wWorkArea);

        /// <summary>Runs f on this server's area while it is the selected one.</summary>
        private T InArea<T>(Func<WorkArea, T> f, T tClosed)
        {
            WorkArea a = Area;
            if (a == null) return tClosed;
            uint wOld = WorkArea.Selected;
            WorkArea.Selected = wWorkArea;
            try { return f(a); }
            finally { WorkArea.Selected = wOld; }
        }

        /// <summary>Asks the clients (Notify 2), moves, lets the related children follow, then notifies.</summary>
        private bool Move(Func<WorkArea, bool> fMove, params __Usual[] aNotify)
        {
            if (!(bool)Notify(2)) return false;
            bool lOk = InArea(a => { bool l = fMove(a); __SyncRelations(); return l && __ProcessConcurrency(false); }, false);
            Notify(aNotify);
            return lOk;
        }

        /// <summary>Each related child seeks the value of its relation block, evaluated for this server.</summary>
        private void __SyncRelations()
        {
            foreach (var r in aRelations.ToArray())
                r.Key.Seek(InArea(a => RT.Eval(r.Value, this), __Usual._NIL));
        }

        // ---- notification ----
        public override __Usual Notify(params __Usual[] args) => siSuspendNotification > 0 ? true : base.Notify(args);
        public override __Usual SuspendNotification(params __Usual[] args) => ++siSuspendNotification;

        public override __Usual ResetNotification(params __Usual[] args)
        {
            if (siSuspendNotification > 0) siSuspendNotification--;
            return siSuspendNotification;
        }

        // ---- navigation ----
        public override __Usual GoTop(params __Usual[] args) => Move(a => { a.GoTop(); return true; }, 5);
        public override __Usual GoBottom(params __Usual[] args) => Move(a => { a.GoBottom(); return true; }, 4);
        public override __Usual GoTo(params __Usual[] args) => Move(a => { a.GoTo((int)Arg(args, 0)); return true; }, 3);

        public override __Usual Skip(params __Usual[] args)
        {
            int n = Arg(args, 0).IsNil ? 1 : (int)Arg(args, 0);
            return Move(a => { a.Skip(n); return true; }, 3, n);
        }

        /// <summary>Seek(value, lSoft, lLast) in the active order; lSoft defaults to SetSoftSeek(); returns found.</summary>
        public override __Usual Seek(params __Usual[] args)
        {
            bool lSoft = RT.IsLogic(Arg(args, 1)) ? (bool)Arg(args, 1) : XSharp.Core.Functions.SetSoftSeek();
            bool lLast = RT.IsLogic(Arg(args, 2)) && (bool)Arg(args, 2);
            return Move(a => a.Seek(Arg(args, 0), lSoft, lLast), 3);
        }

        public override __Usual BoF => Area?.Bof ?? true;
        public override __Usual EoF => Area?.Eof ?? true;
        public override __Usual RecNo { get => Area?.RecNo ?? 0; set => GoTo(value); }
        public override __Usual RecCount => Area?.RecCount ?? 0;
        public virtual __Usual LastRec => Area?.RecCount ?? 0;
        public virtual __Usual Used => Area != null;
        public virtual __Usual FileSpec => new __Usual(oFileSpec);

        public override __Usual DBStruct
        {
            get
            {
                var aStruct = new __Array();
                foreach (DbfField f in Area?.Fields ?? new List<DbfField>())
                    RT.AAdd(aStruct, new __Array(new __Usual[] { f.Name, f.Type.ToString(), f.Len, f.Dec }));
                return aStruct;
            }
        }

        // ---- fields and records ----
        public override __Usual FIELDGET(params __Usual[] args)
        {
            uint n = (uint)FieldPos(Arg(args, 0));
            return n == 0 ? __Usual._NIL : InArea(a => a.GetValue((int)n - 1), __Usual._NIL);
        }

        public override __Usual FIELDPUT(params __Usual[] args)
        {
            uint n = (uint)FieldPos(Arg(args, 0));
            __Usual uValue = Arg(args, 1);
            if (n == 0 || !InArea(a => a.PutValue((int)n - 1, uValue), false)) return __Usual._NIL;
            Notify(-1, FieldSym(n));
            return uValue;
        }

        /// <summary>FieldInfo(kind, field): 1 name, 2 type, 3 length, 4 decimals.</summary>
        public virtual __Usual FieldInfo(params __Usual[] args)
        {
            uint n = (uint)FieldPos(Arg(args, 1));
            if (n == 0) return __Usual._NIL;
            FieldSpec oFS = (FieldSpec)__Usual.ToObject(FieldSpec(n));
            switch ((int)Arg(args, 0))
            {
                case 1: return FieldName(n);
                case 2: return oFS.ValType;
                case 3: return oFS.Length;
                case 4: return oFS.Decimals;
                default: return __Usual._NIL;
            }
        }

        /// <summary>RecordInfo(kind): 1 deleted; other kinds give NIL.</summary>
        public virtual __Usual RecordInfo(params __Usual[] args) => (int)Arg(args, 0) == 1 ? (Area?.Deleted ?? false) : __Usual._NIL;

        /// <summary>Locate(for, while, scope): blocks or expression strings; scope TRUE = rest of file, a number = next n.
        /// A WHILE or scope starts at the current record, otherwise at the top. With no arguments the stored ones
        /// are used again. Returns found; not found at the end leaves EOF.</summary>
        public virtual __Usual Locate(params __Usual[] args)
        {
            if (args != null && args.Length > 0)
            {
                cbStoredForBlock = RT.IsString(Arg(args, 0)) ? RT.Evaluate("{|| " + (string)Arg(args, 0) + "}") : Arg(args, 0);
                cbStoredWhileBlock = RT.IsString(Arg(args, 1)) ? RT.Evaluate("{|| " + (string)Arg(args, 1) + "}") : Arg(args, 1);
                nStoredNextCount = RT.IsNumeric(Arg(args, 2)) ? (int)Arg(args, 2) : 0;
                lStoredRestOfFile = !cbStoredWhileBlock.IsNil || RT.IsLogic(Arg(args, 2)) && (bool)Arg(args, 2) || nStoredNextCount > 0;
                lActiveScope = true;
            }
            if (!(bool)Notify(2)) return false;
            bool lFound = InArea(a =>
            {
                int n = nStoredNextCount;
                if (!lStoredRestOfFile) a.GoTop();
                for (; !a.Eof; a.Skip(1))
                {
                    if (!cbStoredWhileBlock.IsNil && !(bool)RT.Eval(cbStoredWhileBlock, this)) return false;
                    if (cbStoredForBlock.IsNil || (bool)RT.Eval(cbStoredForBlock, this)) return true;
                    if (n > 0 && --n == 0) return false;
                }
                return false;
            }, false);
            InArea(a => { __SyncRelations(); return true; }, false);
            Notify(3);
            return lFound;
        }

        public virtual __Usual Append(params __Usual[] args)
        {
            if (!(bool)Notify(2)) return false;
            bool lOk = InArea(a => { bool l = a.Append(); __SyncRelations(); return l; }, false);
            Notify(3);
            return lOk;
        }

        public override __Usual Delete(params __Usual[] args)
        {
            if (!InArea(a => a.Delete(), false)) return false;
            Notify(6);
            return true;
        }

        public override __Usual Commit(params __Usual[] args) => InArea(a => { a.Flush(); return true; }, false);
        /// <summary>
        /// FLOCK, RLOCK and RLockVerify are not overridden, so every lock request answers FALSE in
        /// this stub, where a VO DbServer locks and returns TRUE on success. UnLock releases
        /// nothing here.
        /// </summary>
        public virtual __Usual UnLock(params __Usual[] args) => Area != null;
        public virtual __Usual Refresh(params __Usual[] args) => InArea(a => { a.Skip(0); return true; }, false);

        public override __Usual Close(params __Usual[] args)
        {
            WorkArea a = Area;
            if (a == null) return false;
            a.Close();
            wWorkArea = 0;
            aRelations.Clear();
            return true;
        }

        // ---- orders ----
        /// <summary>CreateIndex(file, keyExpression [, forExpression [, lDescend]]): writes the index file (extension
        /// .ntx, or .cdx for DBFCDX, when none is given; beside the .dbf when no directory is given), opens it and
        /// makes its order the active one, then goes to the top.</summary>
        public virtual __Usual CreateIndex(params __Usual[] args)
        {
            bool lOk = InArea(a =>
            {
                string cPath = a.IndexPath(Arg(args, 0));
                WorkArea.WriteIndex(cPath, (string)Arg(args, 1), RT.IsString(Arg(args, 2)) ? (string)Arg(args, 2) : "", RT.IsLogic(Arg(args, 3)) && (bool)Arg(args, 3));
                a.Order = a.Orders.IndexOf(a.OpenIndex(cPath)) + 1;
                a.GoTop();
                __SyncRelations();
                return true;
            }, false);
            Notify(10);
            return lOk;
        }

        /// <summary>Opens an index file (string or FileSpec); the first order opened becomes active; goes to the top.</summary>
        public virtual __Usual SetIndex(params __Usual[] args)
        {
            bool lOk = InArea(a => { a.OpenIndex(a.IndexPath(Arg(args, 0))); a.GoTop(); __SyncRelations(); return true; }, false);
            Notify(10);
            return lOk;
        }

        /// <summary>SetOrder(order [, bag]): order by number or name (0 = natural order); the record stays.</summary>
        public virtual __Usual SetOrder(params __Usual[] args)
        {
            int iOld = (int)IndexOrd();
            bool lOk = InArea(a =>
            {
                DbOrder o = a.FindOrder(Arg(args, 0));
                bool lNatural = RT.IsNumeric(Arg(args, 0)) && (int)Arg(args, 0) == 0;
                if (o == null && !lNatural) return false;
                a.Order = lNatural ? 0 : a.Orders.IndexOf(o) + 1;
                return true;
            }, false);
            if (lOk && (int)IndexOrd() != iOld) Notify(10);
            return lOk;
        }

        /// <summary>ClearIndex([order [, bag]]): closes that order, the bag's orders, or all orders.</summary>
        public virtual __Usual ClearIndex(params __Usual[] args)
        {
            bool lOk = InArea(a => { a.CloseOrders(Arg(args, 0), RT.IsString(Arg(args, 1)) ? (string)Arg(args, 1) : null); return true; }, false);
            Notify(10);
            return lOk;
        }

        public virtual __Usual IndexOrd(params __Usual[] args) => Area?.Order ?? 0;

        // ---- relations ----
        /// <summary>SetRelation(child, uRelation, cRelation, lSelective): the child DbServer seeks Eval(relation, self)
        /// whenever this server moves (now, too). uRelation is a codeblock, an expression string, a field symbol or an
        /// array of field names (joined with +).
        /// With lSelective the child is sent __AcceptSelectiveRelation(self, wWorkArea, block) when it has it.
        /// SetRelation() without a child clears all relations.</summary>
        public virtual __Usual SetRelation(params __Usual[] args)
        {
            DbServer oChild = __Usual.ToObject(Arg(args, 0)) as DbServer;
            __Usual uRelation = Arg(args, 1);
            if (oChild == null)
            {
                aRelations.Clear();
                RT.ASize(aRelationChildren, 0);
                lRelationsActive = false;
                return true;
            }
            if (RT.IsArray(uRelation)) uRelation = string.Join("+", ((__Array)uRelation).Items.ConvertAll(u => RT.AsString(u)));
            __Usual bRelation = RT.IsString(uRelation) ? RT.Evaluate("{|Server| " + (string)uRelation + "}")
                : RT.IsSymbol(uRelation) ? RT.Evaluate("{|Server| Server:" + (string)uRelation + "}") : uRelation;
            aRelations.RemoveAll(r => r.Key == oChild);
            aRelations.Add(new KeyValuePair<DbServer, __Usual>(oChild, bRelation));
            if (RT.AScanExact(aRelationChildren, oChild) == 0) RT.AAdd(aRelationChildren, oChild);
            lRelationsActive = true;
            oChild.Seek(InArea(a => RT.Eval(bRelation, this), __Usual._NIL));
            if (RT.IsLogic(Arg(args, 3)) && (bool)Arg(args, 3) && RT.IsMethod(oChild, "__AcceptSelectiveRelation"))
                RT.Send(oChild, "__AcceptSelectiveRelation", this, wWorkArea, bRelation);
            oChild.Notify(20);
            return true;
        }

        // ---- errors and concurrency ----
        /// <summary>No concurrency control in the stand-in.</summary>
        public bool __ProcessConcurrency(bool lBreak) => true;

        public HyperLabel __GenerateStatusHL(Error oError) =>
            new HyperLabel(string.IsNullOrEmpty(oError?.FuncSym) ? "Unknown" : oError.FuncSym, oError?.Description ?? "", oError?.Description ?? "");
    }
}
