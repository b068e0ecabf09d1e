// Stand-in for the X# RDD layer (the DBFNTX / DBFCDX drivers): numbered work areas over dBASE III .dbf files with
// C, N, D and L fields. Records are read into memory on open and written through to the file on every change.
// Orders live in memory: an index file is plain text of the stand-in's own ("KEY=expr", "FOR=expr", "DESCEND=T|F"),
// and opening it evaluates the key for every record while the area is the current one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using XSharp;
using XSharp.RDD.Enums;
using RT = XSharp.RT.Functions;

namespace VO
{
    internal sealed class DbfField
    {
        public string Name;
        public char Type;
        public int Len, Dec, Offset;
    }

    /// <summary>An order: its definition from the index file and its keys {key, recno}, sorted.</summary>
    internal sealed class DbOrder
    {
        public string Name, Bag, KeyExpr, ForExpr = "";
        public bool Descend;
        public __Usual KeyBlock, ForBlock, ScopeTop, ScopeBottom;
        public readonly List<KeyValuePair<__Usual, int>> Keys = new List<KeyValuePair<__Usual, int>>();

        /// <summary>Compares in the order's direction; a string value shorter than the key matches its prefix.</summary>
        public int Cmp(__Usual uKey, __Usual uValue)
        {
            if (RT.IsString(uKey) && RT.IsString(uValue) && ((string)uKey).Length > ((string)uValue).Length)
                uKey = ((string)uKey).Substring(0, ((string)uValue).Length);
            int i = uKey < uValue ? -1 : uKey > uValue ? 1 : 0;
            return Descend ? -i : i;
        }

        public bool InScope(__Usual uKey) =>
            (ScopeTop.IsNil || Cmp(uKey, ScopeTop) >= 0) && (ScopeBottom.IsNil || Cmp(uKey, ScopeBottom) <= 0);
    }

    /// <summary>Field values as DBF text and back.</summary>
    internal static class Dbf
    {
        /// <summary>
        /// Text is always decoded and encoded as Latin-1, whatever code page the file header names;
        /// the real RDD picks the code page from the header and the ANSI setting.
        /// </summary>
        public static readonly Encoding Ansi = Encoding.Latin1;

        public static string Format(string cType, int iLen, int iDec, __Usual u)
        {
            string c;
            switch (cType)
            {
                case "N":
                    c = u.IsNil ? "" : ((double)u).ToString("F" + iDec, CultureInfo.InvariantCulture);
                    return c.Length > iLen ? new string('*', iLen) : c.PadLeft(iLen);
                case "D": c = u.IsNil ? "" : RT.DToS((__Date)u); break;
                case "L": c = u.IsNil ? "" : (bool)u ? "T" : "F"; break;
                default: c = u.IsNil ? "" : RT.AsString(u); break;
            }
            return c.Length > iLen ? c.Substring(0, iLen) : c.PadRight(iLen);
        }

        public static __Usual Parse(DbfField f, string c)
        {
            switch (f.Type)
            {
                case 'N':
                    c = c.Trim();
                    double d = c.Length == 0 || c[0] == '*' ? 0 : double.Parse(c, CultureInfo.InvariantCulture);
                    return f.Dec == 0 && Math.Abs(d) < int.MaxValue ? (__Usual)(int)d : new __Float(d, f.Len, f.Dec);
                case 'D':
                    return c.Trim().Length < 8 ? __Date.NullDate()
                        : new __Date(int.Parse(c.Substring(0, 4)), int.Parse(c.Substring(4, 2)), int.Parse(c.Substring(6, 2)));
                case 'L': return c.Length > 0 && "TtYy".IndexOf(c[0]) >= 0;
                default: return c;
            }
        }
    }

    internal sealed class WorkArea
    {
        private static readonly Dictionary<uint, WorkArea> aAreas = new Dictionary<uint, WorkArea>();
        public static uint Selected = 1;
        public static WorkArea Current => Get(Selected);
        public static WorkArea Get(uint n) => aAreas.TryGetValue(n, out WorkArea a) ? a : null;
        public static uint FreeNumber() { uint n = 1; while (aAreas.ContainsKey(n)) n++; return n; }

        public readonly uint Number;
        public readonly string FilePath, Driver, Alias;
        public readonly List<DbfField> Fields = new List<DbfField>();
        public readonly List<DbOrder> Orders = new List<DbOrder>();
        public int Order;                       // active order, 1-based; 0 = natural order
        public int RecNo = 1;
        public bool Eof = true, Bof = true, Found;
        private readonly List<byte[]> aRecs = new List<byte[]>();
        private readonly FileStream oFile;
        private readonly int iHeader, iRecLen;
        private readonly bool lReadOnly;

        public int RecCount => aRecs.Count;
        public DbOrder Active => Order == 0 ? null : Orders[Order - 1];

        private WorkArea(string cPath, string cDriver, bool lRO)
        {
            Number = FreeNumber();
            FilePath = cPath;
            Driver = cDriver;
            Alias = Path.GetFileNameWithoutExtension(cPath).ToUpperInvariant();
            lReadOnly = lRO;
            // The file is always opened shared and this stub has no record or file locks; the real
            // drivers honour exclusive use and lock records and files.
            oFile = new FileStream(cPath, FileMode.Open, lRO ? FileAccess.Read : FileAccess.ReadWrite, FileShare.ReadWrite);
            byte[] h = Read(0, 32);
            int iCount = BitConverter.ToInt32(h, 4);
            iHeader = BitConverter.ToUInt16(h, 8);
            iRecLen = BitConverter.ToUInt16(h, 10);
            for (int iPos = 32, iOff = 1; iPos + 32 < iHeader; iPos += 32)
            {
                byte[] d = Read(iPos, 32);
                if (d[0] == 0x0D) break;
                var f = new DbfField { Name = Dbf.Ansi.GetString(d, 0, 11).Split('\0')[0].ToUpperInvariant(), Type = (char)d[11], Len = d[16], Dec = d[17], Offset = iOff };
                Fields.Add(f);
                iOff += f.Len;
            }
            for (int i = 0; i < iCount; i++) aRecs.Add(Read(iHeader + (long)i * iRecLen, iRecLen));
        }

        private byte[] Read(long lPos, int iLen)
        {
            var b = new byte[iLen];
            oFile.Position = lPos;
            oFile.ReadExactly(b, 0, iLen);
            return b;
        }

        public static WorkArea Open(string cPath, string cDriver, bool lReadOnly)
        {
            var a = new WorkArea(cPath, cDriver, lReadOnly);
            aAreas[a.Number] = a;
            a.GoTop();
            return a;
        }

        public void Close()
        {
            oFile.Dispose();
            aAreas.Remove(Number);
        }

        /// <summary>Path of a .dbf given as a string or FileSpec; ".dbf" is added when there is no extension.</summary>
        public static string DbfPath(__Usual uFile)
        {
            string c = __Usual.ToObject(uFile) is FileSpec oFS ? (string)oFS.FullPath : Path.GetFullPath(RT.AsString(uFile).Trim());
            return Path.HasExtension(c) ? c : c + ".dbf";
        }

        /// <summary>Path of an index file: beside the .dbf unless a directory is given; ".ntx" or ".cdx" by driver.</summary>
        public string IndexPath(__Usual uFile)
        {
            string c = __Usual.ToObject(uFile) is FileSpec oFS ? (string)oFS.FullPath : RT.AsString(uFile).Trim();
            c = Path.Combine(Path.GetDirectoryName(FilePath), c);
            return Path.HasExtension(c) ? c : c + (Driver == "DBFCDX" ? ".cdx" : ".ntx");
        }

        /// <summary>Creates an empty .dbf from rows {name, type, length, decimals}.</summary>
        public static void Create(string cPath, __Array aStruct)
        {
            var aFields = new List<DbfField>();
            int iRecLen = 1;
            foreach (__Usual row in aStruct)
            {
                var f = new DbfField { Name = ((string)row[0]).Trim().ToUpperInvariant(), Type = char.ToUpperInvariant(((string)row[1])[0]), Len = (int)row[2], Dec = (int)row[3] };
                if (f.Type == 'D') f.Len = 8;
                if (f.Type == 'L') f.Len = 1;
                aFields.Add(f);
                iRecLen += f.Len;
            }
            using var w = new BinaryWriter(File.Create(cPath));
            DateTime dt = DateTime.Today;
            w.Write(new byte[] { 3, (byte)(dt.Year - 1900), (byte)dt.Month, (byte)dt.Day });
            w.Write(0);
            w.Write((ushort)(32 + 32 * aFields.Count + 1));
            w.Write((ushort)iRecLen);
            w.Write(new byte[20]);
            foreach (DbfField f in aFields)
            {
                var d = new byte[32];
                byte[] n = Dbf.Ansi.GetBytes(f.Name);
                Array.Copy(n, d, Math.Min(10, n.Length));
                d[11] = (byte)f.Type;
                d[16] = (byte)f.Len;
                d[17] = (byte)f.Dec;
                w.Write(d);
            }
            w.Write(new byte[] { 0x0D, 0x1A });
        }

        // ---- record values ----
        private byte[] Blank() { var b = new byte[iRecLen]; Array.Fill(b, (byte)' '); return b; }
        private byte[] Record => Eof || RecNo > aRecs.Count ? Blank() : aRecs[RecNo - 1];

        public int FieldIndex(string cName) => Fields.FindIndex(f => string.Equals(f.Name, cName.Trim(), StringComparison.OrdinalIgnoreCase));
        public __Usual GetValue(int i) => Dbf.Parse(Fields[i], Dbf.Ansi.GetString(Record, Fields[i].Offset, Fields[i].Len));
        public bool Deleted => !Eof && Record[0] == '*';

        public bool PutValue(int i, __Usual u)
        {
            if (Eof || lReadOnly) return false;
            DbfField f = Fields[i];
            Array.Copy(Dbf.Ansi.GetBytes(Dbf.Format(f.Type.ToString(), f.Len, f.Dec, u)), 0, aRecs[RecNo - 1], f.Offset, f.Len);
            Write();
            return true;
        }

        public bool Delete()
        {
            if (Eof || lReadOnly) return false;
            aRecs[RecNo - 1][0] = (byte)'*';
            Write();
            return true;
        }

        public bool Append()
        {
            if (lReadOnly) return false;
            aRecs.Add(Blank());
            RecNo = aRecs.Count;
            Eof = Bof = false;
            oFile.Position = 4;
            oFile.Write(BitConverter.GetBytes(aRecs.Count));
            Write();
            return true;
        }

        /// <summary>Writes the current record through to the file and re-keys it in every order.</summary>
        private void Write()
        {
            oFile.Position = iHeader + (long)(RecNo - 1) * iRecLen;
            oFile.Write(aRecs[RecNo - 1]);
            if (RecNo == aRecs.Count) oFile.WriteByte(0x1A);
            foreach (DbOrder o in Orders)
            {
                o.Keys.RemoveAll(k => k.Value == RecNo);
                if (!Included(o)) continue;
                __Usual uKey = Eval(o.KeyBlock);
                int i = o.Keys.FindIndex(k => o.Cmp(k.Key, uKey) > 0 || o.Cmp(k.Key, uKey) == 0 && k.Value > RecNo);
                o.Keys.Insert(i < 0 ? o.Keys.Count : i, new KeyValuePair<__Usual, int>(uKey, RecNo));
            }
        }

        public void Flush() => oFile.Flush();

        // ---- orders ----
        private __Usual Eval(__Usual uBlock)
        {
            uint wOld = Selected;
            Selected = Number;
            try { return RT.Eval(uBlock); }
            finally { Selected = wOld; }
        }

        private bool Included(DbOrder o) => o.ForBlock.IsNil || (bool)Eval(o.ForBlock);

        public static void WriteIndex(string cPath, string cKey, string cFor, bool lDescend) =>
            File.WriteAllLines(cPath, new[] { "KEY=" + cKey, "FOR=" + cFor, "DESCEND=" + (lDescend ? "T" : "F") });

        /// <summary>Opens an index file and builds its order; the first order opened becomes the active one.</summary>
        public DbOrder OpenIndex(string cPath)
        {
            var o = new DbOrder { Bag = cPath, Name = Path.GetFileNameWithoutExtension(cPath).ToUpperInvariant() };
            foreach (string cLine in File.ReadAllLines(cPath))
            {
                int p = cLine.IndexOf('=');
                if (p < 0) continue;
                string cKey = cLine.Substring(0, p).Trim().ToUpperInvariant(), cValue = cLine.Substring(p + 1).Trim();
                if (cKey == "KEY") o.KeyExpr = cValue;
                else if (cKey == "FOR") o.ForExpr = cValue;
                else if (cKey == "DESCEND") o.Descend = cValue.StartsWith("T", StringComparison.OrdinalIgnoreCase);
            }
            o.KeyBlock = RT.Evaluate("{|| " + o.KeyExpr + "}");
            if (o.ForExpr.Length > 0) o.ForBlock = RT.Evaluate("{|| " + o.ForExpr + "}");
            int iRec = RecNo;
            bool lEof = Eof, lBof = Bof;
            for (RecNo = 1, Eof = false; RecNo <= aRecs.Count; RecNo++)
                if (Included(o)) o.Keys.Add(new KeyValuePair<__Usual, int>(Eval(o.KeyBlock), RecNo));
            (RecNo, Eof, Bof) = (iRec, lEof, lBof);
            o.Keys.Sort((x, y) => o.Cmp(x.Key, y.Key) != 0 ? o.Cmp(x.Key, y.Key) : x.Value.CompareTo(y.Value));
            Orders.Add(o);
            if (Order == 0) Order = Orders.Count;
            return o;
        }

        /// <summary>Closes the order given (number or name), or the orders of a bag, or all orders.</summary>
        public void CloseOrders(__Usual uOrder, string cBag)
        {
            DbOrder oActive = Active;
            if (!string.IsNullOrEmpty(cBag)) Orders.RemoveAll(o => string.Equals(o.Bag, IndexPath(cBag), StringComparison.OrdinalIgnoreCase));
            else if (!uOrder.IsNil && !(RT.IsNumeric(uOrder) && (int)uOrder == 0)) Orders.Remove(FindOrder(uOrder));
            else Orders.Clear();
            Order = Orders.IndexOf(oActive) + 1;
        }

        /// <summary>NIL or 0: the active order; a number: that order; a string or symbol: the order of that name.</summary>
        public DbOrder FindOrder(__Usual uOrder)
        {
            if (uOrder.IsNil || RT.IsNumeric(uOrder) && (int)uOrder == 0) return Active;
            if (RT.IsNumeric(uOrder)) return (int)uOrder <= Orders.Count ? Orders[(int)uOrder - 1] : null;
            return Orders.Find(o => string.Equals(o.Name, ((string)uOrder).Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // ---- navigation: over the active order's keys (or the records), skipping hidden entries ----
        private List<KeyValuePair<__Usual, int>> Seq(DbOrder o)
        {
            if (o != null) return o.Keys;
            var s = new List<KeyValuePair<__Usual, int>>();
            for (int r = 1; r <= aRecs.Count; r++) s.Add(new KeyValuePair<__Usual, int>(__Usual._NIL, r));
            return s;
        }

        private bool Shown(DbOrder o, KeyValuePair<__Usual, int> k) =>
            !(XSharp.Core.Functions.SetDeleted() && aRecs[k.Value - 1][0] == '*') && (o == null || o.InScope(k.Key));

        private int Next(DbOrder o, List<KeyValuePair<__Usual, int>> s, int i, int iStep)
        {
            for (i += iStep; i >= 0 && i < s.Count; i += iStep)
                if (Shown(o, s[i])) return i;
            return -1;
        }

        private void Go(int r) { RecNo = r; Eof = Bof = Found = false; }
        private void GoEof() { RecNo = aRecs.Count + 1; Eof = true; Bof = Found = false; }

        public void GoTop()
        {
            var s = Seq(Active);
            int i = Next(Active, s, -1, 1);
            if (i < 0) { GoEof(); Bof = true; } else Go(s[i].Value);
        }

        public void GoBottom()
        {
            var s = Seq(Active);
            int i = Next(Active, s, s.Count, -1);
            if (i < 0) { GoEof(); Bof = true; } else Go(s[i].Value);
        }

        public void GoTo(int r)
        {
            if (r >= 1 && r <= aRecs.Count) Go(r);
            else { GoEof(); Bof = aRecs.Count == 0; }
        }

        public void Skip(int n)
        {
            if (n == 0) return;
            var s = Seq(Active);
            int i = Eof ? s.Count : s.FindIndex(k => k.Value == RecNo);
            if (i < 0) i = n > 0 ? -1 : s.Count;       // the record is not in the order: start from an end
            for (int c = Math.Abs(n); c > 0; c--)
            {
                int j = Next(Active, s, i, Math.Sign(n));
                if (j < 0)
                {
                    if (n > 0) GoEof(); else { GoTop(); Bof = true; }
                    return;
                }
                i = j;
            }
            Go(s[i].Value);
        }

        /// <summary>Positions on the first (or, with lLast, the last) key matching the value in the active order;
        /// when none matches: soft seek stays on the next greater key, otherwise EOF.</summary>
        public bool Seek(__Usual uValue, bool lSoft, bool lLast)
        {
            DbOrder o = Active;
            if (o == null) { GoEof(); return false; }
            int i = Next(o, o.Keys, -1, 1);
            while (i >= 0 && o.Cmp(o.Keys[i].Key, uValue) < 0) i = Next(o, o.Keys, i, 1);
            bool lFound = i >= 0 && o.Cmp(o.Keys[i].Key, uValue) == 0;
            if (lFound && lLast)
                for (int j = Next(o, o.Keys, i, 1); j >= 0 && o.Cmp(o.Keys[j].Key, uValue) == 0; j = Next(o, o.Keys, j, 1)) i = j;
            if (lFound || lSoft && i >= 0) Go(o.Keys[i].Value); else GoEof();
            return Found = lFound;
        }

        /// <summary>DbOrderInfo with the numbers the bServer code uses; scopes are set when uValue is not NIL.</summary>
        public __Usual OrderInfo(uint kInfo, __Usual uOrder, __Usual uValue)
        {
            DbOrder o = FindOrder(uOrder);
            if (kInfo == 44) return Orders.Count;
            if (kInfo == (uint)DbOrder_Info.DBOI_NUMBER) return Orders.IndexOf(o) + 1;
            if (o == null) return __Usual._NIL;
            __Usual uOld;
            switch (kInfo)
            {
                case (uint)DbOrder_Info.DBOI_CONDITION: return o.ForExpr;
                case (uint)DbOrder_Info.DBOI_EXPRESSION: return o.KeyExpr;
                case (uint)DbOrder_Info.DBOI_NAME: return o.Name;
                case 22: return o.Descend;
                case (uint)DbOrder_Info.DBOI_KEYVAL: return Eof ? __Usual._NIL : Eval(o.KeyBlock);
                case (uint)DbOrder_Info.DBOI_POSITION:
                case (uint)DbOrder_Info.DBOI_KEYCOUNT:
                    int n = 0;
                    foreach (var k in o.Keys)
                    {
                        if (!Shown(o, k)) continue;
                        n++;
                        if (kInfo == (uint)DbOrder_Info.DBOI_POSITION && !Eof && k.Value == RecNo) return n;
                    }
                    return kInfo == (uint)DbOrder_Info.DBOI_POSITION ? 0 : n;
                case (uint)DbOrder_Info.DBOI_SCOPETOP: uOld = o.ScopeTop; if (!uValue.IsNil) o.ScopeTop = uValue; return uOld;
                case (uint)DbOrder_Info.DBOI_SCOPEBOTTOM: uOld = o.ScopeBottom; if (!uValue.IsNil) o.ScopeBottom = uValue; return uOld;
                case (uint)DbOrder_Info.DBOI_SCOPETOPCLEAR: uOld = o.ScopeTop; o.ScopeTop = __Usual._NIL; return uOld;
                case (uint)DbOrder_Info.DBOI_SCOPEBOTTOMCLEAR: uOld = o.ScopeBottom; o.ScopeBottom = __Usual._NIL; return uOld;
                // Any info kind not listed above gives NIL here; the real drivers also answer many
                // other DbOrderInfo kinds, such as the bag name.
                default: return __Usual._NIL;
            }
        }
    }
}
