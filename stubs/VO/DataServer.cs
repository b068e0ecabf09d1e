// Stand-in for the VO SDK class DataServer: the base of bArrayServer and bVirtualServer (and, through DbServer, of
// bDBServer). Fields and field metadata over aDataFields, client notification, and virtual placeholders for the
// moves and edits only a subclass can do.
using XSharp;
using RT = XSharp.RT.Functions;

namespace VO
{
    public class DataServer
    {
        protected __Array aClients = new __Array();
        protected uint nClients;
        protected __Array aDataFields = new __Array();
        protected uint wFieldCount;
        protected HyperLabel oHyperLabel;
        protected __Usual oHLStatus;

        public DataServer() { }

        private static __Usual Arg(__Usual[] args, int i) => args != null && args.Length > i ? args[i] : __Usual._NIL;

        // ---- clients ----
        /// <summary>Attaches a client (e.g. a window); Notify sends it every notification.</summary>
        public virtual __Usual RegisterClient(object oObject)
        {
            __Usual oClient = new __Usual(oObject);
            if (RT.AScanExact(aClients, oClient) == 0)
            {
                RT.AAdd(aClients, oClient);
                nClients = RT.ALen(aClients);
            }
            return true;
        }

        /// <summary>Sends Notify(kind, description) to every client that has a Notify method. For 2 (intent to
        /// move) the result is FALSE as soon as a client answers FALSE; otherwise TRUE.</summary>
        public virtual __Usual Notify(params __Usual[] args)
        {
            bool lOk = true;
            foreach (__Usual oClient in aClients.Items.ToArray())
            {
                if (!RT.IsMethod(__Usual.ToObject(oClient), "Notify")) continue;
                __Usual uAnswer = RT.Send(oClient, "Notify", args);
                if ((int)Arg(args, 0) == 2 && RT.IsLogic(uAnswer) && !(bool)uAnswer) lOk = false;
            }
            return lOk;
        }

        public virtual __Usual SuspendNotification(params __Usual[] args) => __Usual._NIL;
        public virtual __Usual ResetNotification(params __Usual[] args) => __Usual._NIL;

        // ---- fields ----
        public virtual __Usual FCount => wFieldCount;

        /// <summary>Position (1-based) of a field given by number, name, symbol or DataField; 0 when none.</summary>
        public virtual __Usual FieldPos(params __Usual[] args)
        {
            __Usual uField = Arg(args, 0);
            if (RT.IsNumeric(uField)) return (long)uField >= 1 && (long)uField <= wFieldCount ? (uint)(long)uField : 0u;
            string cName = __Usual.ToObject(uField) is DataField oDF ? (string)oDF.Name
                : RT.IsString(uField) || RT.IsSymbol(uField) ? ((string)uField).Trim() : null;
            if (cName == null) return 0u;
            for (int i = 0; i < wFieldCount; i++)
                if (string.Equals((string)((DataField)__Usual.ToObject(aDataFields[i])).Name, cName, System.StringComparison.OrdinalIgnoreCase))
                    return (uint)(i + 1);
            return 0u;
        }

        private DataField Field(__Usual uField)
        {
            uint dwPos = (uint)FieldPos(uField);
            return dwPos == 0 || dwPos > RT.ALen(aDataFields) ? null : (DataField)__Usual.ToObject(aDataFields[(int)dwPos - 1]);
        }

        public virtual __Usual DataField(params __Usual[] args) => new __Usual(Field(Arg(args, 0)));
        public virtual __Usual FieldName(params __Usual[] args) => Field(Arg(args, 0))?.Name ?? "";
        public virtual __Usual FieldSpec(params __Usual[] args) => Field(Arg(args, 0))?.FieldSpec ?? __Usual._NIL;
        public virtual __Usual FieldHyperLabel(params __Usual[] args) => Field(Arg(args, 0))?.HyperLabel ?? __Usual._NIL;
        public virtual __Usual FieldSym(params __Usual[] args) => Field(Arg(args, 0))?.NameSym ?? default(__Symbol);

        /// <summary>The base holds no data: a subclass keeps the values.</summary>
        public virtual __Usual FIELDGET(params __Usual[] args) => __Usual._NIL;
        public virtual __Usual FIELDPUT(params __Usual[] args) => __Usual._NIL;

        public virtual __Usual FieldGetFormatted(params __Usual[] args)
        {
            FieldSpec oFS = __Usual.ToObject(FieldSpec(Arg(args, 0))) as FieldSpec;
            return oFS == null ? __Usual._NIL : oFS.Transform(FIELDGET(Arg(args, 0)));
        }

        /// <summary>TRUE when the value's type fits the field's FieldSpec.</summary>
        public virtual __Usual FieldValidate(params __Usual[] args)
        {
            FieldSpec oFS = __Usual.ToObject(FieldSpec(Arg(args, 0))) as FieldSpec;
            return oFS != null && oFS.Fits(Arg(args, 1));
        }

        /// <summary>Late-bound server:FIELDNAME reads go to FIELDGET, writes to FIELDPUT.</summary>
        public virtual __Usual NoIVarGet(__Usual symField)
        {
            if ((uint)FieldPos(symField) == 0) throw new Error("No exported variable " + (string)symField) { GenCode = 16, FuncSym = (string)symField };
            return FIELDGET(symField);
        }

        public virtual __Usual NoIVarPut(__Usual symField, __Usual uValue)
        {
            if ((uint)FieldPos(symField) == 0) throw new Error("No exported variable " + (string)symField) { GenCode = 16, FuncSym = (string)symField };
            return FIELDPUT(symField, uValue);
        }

        // ---- label ----
        public virtual __Usual HyperLabel => new __Usual(oHyperLabel);
        public virtual __Usual Name => oHyperLabel == null ? "" : oHyperLabel.Name;
        /// <summary>The HyperLabel of the last error the server reported (oHLStatus), NIL when none.</summary>
        public virtual __Usual Status => oHLStatus;

        // ---- moves and edits only a subclass can do ----
        public virtual __Usual GoTop(params __Usual[] args) => false;
        public virtual __Usual GoBottom(params __Usual[] args) => false;
        public virtual __Usual GoTo(params __Usual[] args) => false;
        public virtual __Usual Skip(params __Usual[] args) => false;
        public virtual __Usual Seek(params __Usual[] args) => false;
        public virtual __Usual Delete(params __Usual[] args) => false;
        public virtual __Usual Commit(params __Usual[] args) => false;
        public virtual __Usual Close(params __Usual[] args) => false;
        public virtual __Usual FLOCK(params __Usual[] args) => false;
        public virtual __Usual RLOCK(params __Usual[] args) => false;
        public virtual __Usual RLockVerify(params __Usual[] args) => false;

        public virtual __Usual BoF => true;
        public virtual __Usual EoF => true;
        public virtual __Usual DBStruct => new __Array();
        public virtual __Usual RecCount => 0;
        public virtual __Usual RecNo { get => 0; set => GoTo(value); }

        public static implicit operator __Usual(DataServer o) => new __Usual(o);
    }
}
