// Stand-in for the X# runtime: XSharp.Core.Functions (typed string functions, SET DELETED / SOFTSEEK,
// decimal separator, error texts and the low-level file functions FCreate2/FClose).
using System;
using System.Collections.Concurrent;
using System.IO;

namespace XSharp.Core
{
    public static partial class Functions
    {
        // ---------------- strings (positions are 1-based, 0 = not found) ----------------
        public static string Upper(string c) => c?.ToUpperInvariant();
        public static string Left(string c, uint dwLen) => c == null ? null : c.Substring(0, (int)Math.Min(dwLen, (uint)c.Length));
        public static string RTrim(string c) => c?.TrimEnd(' ');
        public static string Space(uint dwLen) => new string(' ', (int)dwLen);
        public static uint SLen(string c) => (uint)(c?.Length ?? 0);
        public static string Chr(uint dwCode) => ((char)dwCode).ToString();
        public static uint Asc(string c) => string.IsNullOrEmpty(c) ? 0u : c[0];

        public static string CharPos(string c, uint dwPos) => dwPos >= 1 && dwPos <= SLen(c) ? c[(int)dwPos - 1].ToString() : "";

        public static string SubStr2(string c, uint dwStart) =>
            c == null ? null : dwStart < 1 ? c : dwStart > c.Length ? "" : c.Substring((int)dwStart - 1);

        public static uint At(string cSearch, string c) =>
            string.IsNullOrEmpty(cSearch) || c == null ? 0u : (uint)(c.IndexOf(cSearch, StringComparison.Ordinal) + 1);

        public static uint RAt(string cSearch, string c) =>
            string.IsNullOrEmpty(cSearch) || c == null ? 0u : (uint)(c.LastIndexOf(cSearch, StringComparison.Ordinal) + 1);

        public static bool Instr(string cSearch, string c) => At(cSearch, c) > 0;

        public static string Stuff(string c, uint dwStart, uint dwDel, string cInsert)
        {
            c ??= "";
            int start = (int)Math.Min(Math.Max(dwStart, 1u) - 1, (uint)c.Length);
            int del = (int)Math.Min(dwDel, (uint)(c.Length - start));
            return c.Substring(0, start) + (cInsert ?? "") + c.Substring(start + del);
        }

        public static string LTOC(bool l) => l ? "T" : "F";
        public static string Logic2Bin(bool l) => ((char)(l ? 1 : 0)).ToString();

        // ---------------- settings ----------------
        private static bool lSetDeleted, lSetSoftSeek;

        public static bool SetDeleted() => lSetDeleted;
        public static bool SetDeleted(bool lNew) { bool lOld = lSetDeleted; lSetDeleted = lNew; return lOld; }
        public static bool SetSoftSeek() => lSetSoftSeek;
        public static bool SetSoftSeek(bool lNew) { bool lOld = lSetSoftSeek; lSetSoftSeek = lNew; return lOld; }
        /// <summary>
        /// The decimal separator is always '.' in this stub and cannot be changed, unlike X#, where
        /// SetDecimalSep reads a runtime setting that can be set to another character.
        /// </summary>
        public static uint SetDecimalSep() => '.';

        // ---------------- error texts ----------------
        public static string ErrString(uint dwGenCode)
        {
            // Only the codes listed below get a message text here. Any other code gives a generic
            // "Error code" text, whereas X# has a message for each generic error code.
            switch (dwGenCode)
            {
                case 5: return "Division by zero";
                case 14: return "No object";
                case 15: return "No method";
                case 16: return "No exported variable";
                case 33: return "Data type error";
                case 36: return "Array bound error";
                case 53: return "Incorrect type of argument";
                default: return "Error code " + dwGenCode;
            }
        }

        public static string DosErrString(uint dwOSCode) =>
            dwOSCode == 0 ? "" : dwOSCode == 2 ? "File not found" : dwOSCode == 3 ? "Path not found" : dwOSCode == 5 ? "Access denied" : "OS error " + dwOSCode;

        // ---------------- files ----------------
        public const uint FC_NORMAL = 0;
        public static readonly IntPtr F_ERROR = new IntPtr(-1);

        internal static readonly ConcurrentDictionary<IntPtr, FileStream> Files = new ConcurrentDictionary<IntPtr, FileStream>();
        private static long nLastHandle;

        /// <summary>
        /// This stub ignores the attribute argument, whereas X# FCreate2 applies it to the file it
        /// creates.
        /// </summary>
        public static IntPtr FCreate2(string cFile, uint dwAttr)
        {
            try
            {
                var fs = new FileStream(cFile, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                var h = new IntPtr(System.Threading.Interlocked.Increment(ref nLastHandle));
                Files[h] = fs;
                return h;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return F_ERROR;
            }
        }

        public static bool FClose(IntPtr pHandle)
        {
            if (!Files.TryRemove(pHandle, out var fs)) return false;
            fs.Dispose();
            return true;
        }
    }
}
