// Stand-in for the VO SDK classes HyperLabel, FieldSpec, DataField and FileSpec (members read typed or late-bound
// by the bServer classes; late-bound members are public and typed __Usual).
using System.IO;
using XSharp;
using RT = XSharp.RT.Functions;

namespace VO
{
    /// <summary>A name with a caption and a description.</summary>
    public class HyperLabel
    {
        private string cName, cCaption, cDescription, cHelp;

        public HyperLabel(params __Usual[] args)
        {
            cName = Arg(args, 0);
            cCaption = args.Length > 1 && !args[1].IsNil ? Arg(args, 1) : cName;
            cDescription = Arg(args, 2);
            cHelp = Arg(args, 3);
        }

        private static string Arg(__Usual[] args, int i) => args.Length > i && !args[i].IsNil ? RT.AsString(args[i]) : "";

        public __Usual Name => cName;
        public __Usual NameSym => new __Symbol(cName);
        public __Usual Caption { get => cCaption; set => cCaption = RT.AsString(value); }
        public __Usual Description { get => cDescription; set => cDescription = RT.AsString(value); }
        public __Usual HelpContext => cHelp;
        public override string ToString() => cName;
        public static implicit operator __Usual(HyperLabel o) => new __Usual(o);
    }

    /// <summary>Type, length and decimals of a field.</summary>
    public class FieldSpec
    {
        private readonly HyperLabel oLabel;
        internal readonly string cType;
        internal readonly int iLen, iDec;

        public FieldSpec(params __Usual[] args)
        {
            __Usual uName = args.Length > 0 ? args[0] : __Usual._NIL;
            oLabel = __Usual.ToObject(uName) as HyperLabel ?? new HyperLabel(uName);
            cType = args.Length > 1 && !args[1].IsNil ? RT.AsString(args[1]).Substring(0, 1).ToUpperInvariant() : "C";
            iLen = args.Length > 2 ? (int)args[2] : 0;
            iDec = args.Length > 3 ? (int)args[3] : 0;
        }

        public __Usual ValType => cType;
        public __Usual Length => iLen;
        public __Usual Decimals => iDec;
        public __Usual HyperLabel => oLabel;

        /// <summary>The value as text of the field's width (the form a DBF record stores).</summary>
        public __Usual Transform(params __Usual[] args) => Dbf.Format(cType, iLen, iDec, args.Length > 0 ? args[0] : __Usual._NIL);

        /// <summary>TRUE when the value's type fits the field (NIL always fits).</summary>
        internal bool Fits(__Usual uValue)
        {
            // Only the value's type is checked in this stub; the VO FieldSpec also checks length,
            // range and required values.
            if (uValue.IsNil) return true;
            switch (cType)
            {
                case "C": case "M": return RT.IsString(uValue);
                case "N": return RT.IsNumeric(uValue);
                case "D": return RT.IsDate(uValue);
                case "L": return RT.IsLogic(uValue);
                default: return true;
            }
        }

        public static implicit operator __Usual(FieldSpec o) => new __Usual(o);
    }

    /// <summary>A field of a server: its label and FieldSpec.</summary>
    public class DataField
    {
        private readonly HyperLabel oLabel;
        private readonly FieldSpec oSpec;

        public DataField(params __Usual[] args)
        {
            __Usual uName = args.Length > 0 ? args[0] : __Usual._NIL;
            oLabel = __Usual.ToObject(uName) as HyperLabel ?? new HyperLabel(uName);
            oSpec = args.Length > 1 ? __Usual.ToObject(args[1]) as FieldSpec : null;
        }

        public __Usual FieldSpec => oSpec;
        public __Usual HyperLabel => oLabel;
        public __Usual Name => oLabel.Name;
        public __Usual NameSym => oLabel.NameSym;
        public static implicit operator __Usual(DataField o) => new __Usual(o);
    }

    /// <summary>A file path.</summary>
    public class FileSpec
    {
        private readonly string cPath;

        public FileSpec(params __Usual[] args) { cPath = args.Length > 0 && !args[0].IsNil ? RT.AsString(args[0]) : ""; }

        public __Usual FullPath => cPath.Length == 0 ? "" : Path.GetFullPath(cPath);
        public __Usual FileName => Path.GetFileNameWithoutExtension(cPath);
        public override string ToString() => cPath;
        public static implicit operator __Usual(FileSpec o) => new __Usual(o);
    }
}
