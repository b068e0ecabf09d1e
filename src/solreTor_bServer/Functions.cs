/*
 * Constants and helpers for a data-server layer over XSharp RDD workareas. The helpers cover
 * order-info queries, seeks, ValType mapping and stepping key values one step up or down. bdbSeek
 * copies a "seek last" on drivers that lack it: it asks bValueIncrease or bValueDecrease for a key
 * just past the target, soft-seeks there and skips back one record. The string branches of those
 * two helpers use AsciiTable, which builds the 256 byte values once, sorted by the runtime's
 * string comparison, and caches them in AsciiTableCache. Neighbouring characters therefore follow
 * the collation, not raw code order.
 */
using System;
using XSharp;
using XSharp.RDD.Enums;
using static XSharp.Core.Functions;
using static XSharp.RT.Functions;

namespace solreTor_bServer
{
	public static class Functions
	{
		/// <summary>
		/// Order-info item indices; BASOI_ITEMCOUNT and BASOI_SCOPEBOTTOM share 11, the highest
		/// index.
		/// </summary>
		public const int BASOI_CONDITION = 3;
		public const int BASOI_CONDITIONBLOCK = 4;
		public const int BASOI_DESCEND = 5;
		public const int BASOI_EXPRESSION = 1;
		public const int BASOI_EXPRESSIONBLOCK = 2;
		public const int BASOI_ITEMCOUNT = 11;
		public const int BASOI_KEYCOUNT = 7;
		public const int BASOI_KEYLIST = 8;
		public const int BASOI_KEYLIST_ITEMCOUNT = 2;
		public const int BASOI_KEYLIST_RECNO = 1;
		public const int BASOI_KEYLIST_VALUE = 2;
		public const int BASOI_KEYNO = 6;
		public const int BASOI_NAME = 9;
		public const int BASOI_SCOPEBOTTOM = 11;
		public const int BASOI_SCOPETOP = 10;
		public const int BASRELI_AUTOCLOSE = 4;
		public const int BASRELI_CHILDSERVER = 1;
		public const int BASRELI_EXPRESSION = 2;
		public const int BASRELI_EXPRESSIONBLOCK = 3;
		public const int BASRELI_ITEMCOUNT = 4;
		public const int BDATAFORMAT_DBASE = 1;
		public const int BDATAFORMAT_NORMAL = 0;
		public const int DBR_APPENDPENDING = 4;
		public const int DBR_BUFFERED = 1;
		public const int DBR_BUFFEREDDATA = 2;
		public const int DBR_BUFFEREDDATA_RECNO = 1;
		public const int DBR_BUFFEREDDATA_RECORD = 2;
		public const int DBR_CHANGED = 5;
		/// <summary>
		/// DBR_ITEMCOUNT and DBR_RECNO share the value 6.
		/// </summary>
		public const int DBR_ITEMCOUNT = 6;
		public const int DBR_RECNO = 6;
		public const int DBR_SAVED = 3;
		public const int DBR_SAVED_COUNT = 2;
		public const int DBR_SAVED_RECNO = 1;
		public const int DBRELI_CHILDSERVER = 1;
		public const int DBRELI_EXPRESSION = 2;
		public const int DBRELI_EXPRESSIONBLOCK = 3;
		public const int DBRELI_ITEMCOUNT = 3;
		/// <summary>
		/// Bit values, so DBRFF flags can be OR-ed together.
		/// </summary>
		public const uint DBRFF_NONE = 0;
		public const uint DBRFF_REMOVEDUPLICATERECNO = 2;
		public const uint DBRFF_SORTRECORDS = 1;
		public const int DBRFM_EXCLUDE = 1;
		public const int DBRFM_INCLUDE = 0;
		public const int DBRI_APPENDPENDING = 6005;
		public const int DBRI_BDBSERVER = 6000;
		public const int DBRI_BUFFERED = 6001;
		public const int DBRI_BUFFEREDAPPENDCOUNT = 6007;
		public const int DBRI_BUFFEREDAPPENDPENDING = 6006;
		public const int DBRI_BUFFEREDDATA = 6002;
		public const int DBRI_CHANGED = 6003;
		public const int DBRI_INITIALIZE = 16008;
		public const int DBRI_SAVED = 6004;
		public const uint BDSS_SRVFLG_ADSRDD = 0x00000001;
		public const int BAUTO = 0;
		public const int BACTIVE = 1;
		public const int BINACTIVE = 2;

		public const string RDDNAME_ADSADT = "ADSADT";
		public const string RDDNAME_ADSCDX = "AXDBFCDX";
		public const string RDDNAME_ADSNTX = "AXDBFNTX";
		public const uint BVDSF_NONE = 0;
		public const uint BVDSF_RECORDFIRSTNULL = 0x00000001;
		public const uint BVDSF_RECORDLASTNULL = 0x00000002;
		public const uint BVDSF_SERVERORDERSUPPORT = 0x00000004;
		public const int BVDSI_OWNER = 1;
		public const int BVDSI_JOINKEYBLOCK = 2;
		public const int BVDSI_JOINKEYEXPRESSION = 3;
		public const int BVDSI_JOINVALUEBLOCK = 4;
		public const int BVDSI_JOINVALUEEXPRESSION = 5;
		public const int BVDSI_JOINGOTOPBLOCK = 6;
		public const int BVDSI_JOINGOTOPEXPRESSION = 7;
		public const int BVDSI_JOINGOBOTTOMBLOCK = 8;
		public const int BVDSI_JOINGOBOTTOMEXPRESSION = 9;
		public const int BVDSI_JOINSEARCHBLOCK = 10;
		public const int BVDSI_JOINSEARCHEXPRESSION = 11;
		public const int BVDSI_ROWNOBLOCK = 12;
		public const int BVDSI_ROWNOEXPRESSION = 13;
		public const int BVDSI_ROWNOLASTBLOCK = 14;
		public const int BVDSI_ROWNOLASTEXPRESSION = 15;
		public const int BVDSI_RECORDFACTOR = 16;
		public const int BVDSI_FIELDPREFIX = 17;
		public const int BVDSI_FIELDLIST = 18;
		public const int BVDSI_ITEMCOUNT = 18;
		/// <summary>
		/// These negative values cannot collide with the positive item indices 1 to 18 above.
		/// </summary>
		public const int BVDSI_INITIALIZE = -1;
		public const int BVDSI_JOINKEY = -2;
		public const int BVDSI_JOINVALUE = -3;
		public const int BVDSI_ROWNO = -4;
		public const int BVDSI_ROWNOLAST = -5;

		/// <summary>
		/// Single-bit option values meant to be combined with OR.
		/// </summary>
		public const uint BVDSO_NONE = 0;
		// Settings for the relation of two servers
		public const uint BVDSO_RELATION_1_1 = 0x00000001; // 1:1
		public const uint BVDSO_RELATION_1_N = 0x00000002; // 1:N (All servers with BVDSO_RELATION_1_NP)
		public const uint BVDSO_RELATION_1_NP = 0x00000004; // 1:N (Parent server with BVDSO_RELATION_1_NP)
		// Register if a child server should autoclose as soon as the parent server is no longer containing the current record
		public const uint BVDSO_SERVER_AUTOCLOSE = 0x00000008;
		// Setting for the Data Server (Performs a seek with SoftSeek := FALSE for last record)
		// Can only be set with BDSS_SRV_ADSRDD
		public const uint BVDSO_SERVER_SEEK = 0x00000010;
		public const uint BVDSO_SERVER_SEEK_LAST = 0x00000020;
		// Register, if BVDSI_INITIALIZE should expect a field list or the exclusion of a field list
		public const uint BVDSO_EXCLUDEFIELDLIST = 0x00000040;
		// Register if the fields should use automatic field prefix
		public const uint BVDSO_AUTOFIELDPREFIX = 0x00000080;
		public const uint BVDSO_EMPTYFIELDVALUE_STRINGWITHSPACE = 0x00000100;
		/// <summary>
		/// Occupies the top four bits, clear of every single-bit BVDSO option above.
		/// </summary>
		public const uint BVDSO_AUTO = 0xF0000000;
		public const int BDSRSC_SERVER = 1;
		public const int BDSRSC_RECORD = 2;
		public const int BDSRSC_CARGO = 3;
		public const int BDSRSC_ITEMCOUNT = 3;
		public const int BDSRSC_RECORD_RECNO = 1;
		public const int BDSRSC_RECORD_BOF = 2;
		public const int BDSRSC_RECORD_EOF = 3;
		public const int BDSRSC_RECORD_CARGO = 4;
		public const int BDSRSC_RECORD_ITEMCOUNT = 4;
		public const int BVSDSSD_BACKWARDS = 1;
		public const int BVSDSSD_FORWARDS = 2;
		public const uint BVSDSSO_RECORDBOTTOM = 0x00000002;
		public const uint BVSDSSO_RECORDTOP = 0x00000001;
		public const int BVSFI_ALIAS = 5;
		public const int BVSFI_DATAFIELD = 8;
		public const int BVSFI_DATASOURCE = 9;
		public const int BVSFI_DEC = 4;
		public const int BVSFI_ITEMCOUNT = 9;
		public const int BVSFI_LEN = 3;
		public const int BVSFI_NAME = 1;
		public const int BVSFI_SERVER = 6;
		public const int BVSFI_SERVERFIELDSYM = 7;
		public const int BVSFI_TYPE = 2;
		public const uint BVSO_NONE = 0;
		public const uint BVSO_READONLY = 0x00000001;
		public const int BVSRECNO_UNKNOWN = -1;
		public const int BVSS_BOF = 3;
		public const int BVSS_EOF = 2;
		public const int BVSS_SUCCESS = 1;
		public const int BVSS_UNKNOWN = 0;

		/// <summary>
		/// Null until the first call to AsciiTable.bGetASCIITable, then reused by every later call.
		/// </summary>
		internal static __Array AsciiTableCache;

		/// <summary>
		/// Arguments are optional and missing ones become NIL. uIndex may be a filespec-class
		/// object, whose FullPath is used, or a string; anything else becomes an empty string. The
		/// finally block writes uValue back into args[3], so a caller passing a fourth argument by
		/// reference sees what VoDbOrderInfo filled in.
		/// </summary>
		[XSharp.Internal.ClipperCallingConvention(new string[] { "kOrderInfoType", "uIndex", "uOrder", "uValue" })]
		public static __Usual bdbOrderInfo(params __Usual[] args)
		{
			int nArgs;
			__Usual kOrderInfoType;
			__Usual uIndex;
			__Usual uOrder;
			__Usual uValue;
			nArgs = args == null ? 0 : args.Length;
			kOrderInfoType = nArgs >= 1 ? args[0] : __Usual._NIL;
			uIndex = nArgs >= 2 ? args[1] : __Usual._NIL;
			uOrder = nArgs >= 3 ? args[2] : __Usual._NIL;
			uValue = nArgs >= 4 ? args[3] : __Usual._NIL;
			try
			{
				string cIndex;
				cIndex = "";
				if (IsInstanceOfUsual(uIndex, (string)RddSymbols._filespec))
				{
					cIndex = (string)IVarGet(__Usual.ToObject(uIndex), "FullPath");
				}
				else if (IsString(uIndex))
				{
					cIndex = (string)uIndex;
				}
				if (__Usual.__InexactEquals(kOrderInfoType, (int)DbOrder_Info.DBOI_POSITION) || __Usual.__InexactEquals(kOrderInfoType, (int)DbOrder_Info.DBOI_KEYCOUNT))
				{
					bool lDeleted;
					// Position and key count are taken with SetDeleted off, so deleted records are
					// counted too; the prior setting is put back after the call.
					lDeleted = SetDeleted(false);
					VoDbOrderInfo((uint)kOrderInfoType, cIndex, uOrder, ref uValue);
					SetDeleted(lDeleted);
				}
				else
				{
					VoDbOrderInfo((uint)kOrderInfoType, cIndex, uOrder, ref uValue);
				}
				return uValue;
			}
			finally {
				// Only writes back when the caller actually supplied a fourth slot.
				if (nArgs >= 4)
				{
					args[3] = uValue;
				}
			}
		}

		/// <summary>
		/// Selects the workarea with the given number and returns the VoDbSetSelect result.
		/// </summary>
		public static uint bdbRestoreSelect(uint iSelect)
		{
			return VoDbSetSelect((int)iSelect);
		}

		/// <summary>
		/// The DBFCDX and ADS drivers take lLast directly in DbSeek. Other drivers use a plain seek
		/// unless a non-soft "last" seek is wanted, which is emulated below.
		/// </summary>
		public static bool bdbSeek(__Usual uValue, bool lSoftSeek, bool lLast)
		{
			bool lFound;
			string cDriver;
			__Usual uKeyValue = __Usual._NIL;
			lFound = false;
			cDriver = Upper(RddName());
			if (cDriver == "DBFCDX" || cDriver == RDDNAME_ADSCDX || cDriver == RDDNAME_ADSADT)
			{
				if (DbSeek(uValue, lSoftSeek, lLast))
				{
					lFound = VoDbFound();
				}
			}
			else
			{
				if (!lLast || lSoftSeek)
				{
					if (VoDbSeek(uValue, lSoftSeek))
					{
						lFound = VoDbFound();
					}
				}
				else
				{
					__Usual cKeyStart;
					// When order info 22 is true, the key is stepped down instead of up.
					if ((bool)DbOrderInfo(22))
					{
						cKeyStart = bValueDecrease(uValue);
					}
					else
					{
						cKeyStart = bValueIncrease(uValue);
					}
					// A soft seek lands on the first key at or past the stepped value, just beyond
					// every key matching uValue. For example, "AB" steps to "AC", and skipping
					// back from there reaches the last "AB..." record. The inexact compare then
					// accepts keys that start with uValue.
					VoDbSeek(cKeyStart, true);
					if (VoDbSkip(-1))
					{
						if (VoDbOrderInfo((uint)DbOrder_Info.DBOI_KEYVAL, "", 0, ref uKeyValue))
						{
							lFound = __Usual.__InexactEquals(uKeyValue, uValue);
						}
					}
					// On a miss the record pointer is moved to EOF, as a failed seek would leave
					// it; this is skipped if it is already there.
					if (!lFound)
					{
						if (!VoDbEof())
						{
							VoDbGoBottom();
							VoDbSkip(1);
						}
					}
				}
			}
			return lFound;
		}

		/// <summary>
		/// True for real codeblocks and also for any object that has an Eval method.
		/// </summary>
		public static bool bIsCodeblock(__Usual uValue)
		{
			bool lCodeblock;
			lCodeblock = IsCodeBlock(uValue);
			if (!lCodeblock)
			{
				if (IsObject(uValue))
				{
					if (IsMethod(__Usual.ToObject(uValue), (string)RddSymbols._eval))
					{
						lCodeblock = true;
					}
				}
			}
			return lCodeblock;
		}

		/// <summary>
		/// Case-insensitive. "C" and "M" both map to String, "N" maps to Float rather than Long,
		/// and an unknown letter gives 0.
		/// </summary>
		public static uint bUsualTypeFromValType(string cType)
		{
			uint dwType;
			cType = Upper(cType);
			if ("A" == cType)
			{
				dwType = (uint)__UsualType.Array;
			}
			else if ("B" == cType)
			{
				dwType = (uint)__UsualType.Codeblock;
			}
			else if ("C" == cType)
			{
				dwType = (uint)__UsualType.String;
			}
			else if ("M" == cType)
			{
				dwType = (uint)__UsualType.String;
			}
			else if ("D" == cType)
			{
				dwType = (uint)__UsualType.Date;
			}
			else if ("L" == cType)
			{
				dwType = (uint)__UsualType.Logic;
			}
			else if ("N" == cType)
			{
				dwType = (uint)__UsualType.Float;
			}
			else if ("O" == cType)
			{
				dwType = (uint)__UsualType.Object;
			}
			else if ("U" == cType)
			{
				dwType = (uint)__UsualType.Void;
			}
			else if ("#" == cType)
			{
				dwType = (uint)__UsualType.Symbol;
			}
			else if ("-" == cType)
			{
				dwType = (uint)__UsualType.Ptr;
			}
			else
			{
				dwType = 0u;
			}
			return dwType;
		}

		/// <summary>
		/// Returns the value just before uValue in key order. Logic values are negated, dates and
		/// longs drop by one, and floats drop by one unit of their last decimal. Strings step down
		/// through AsciiTable. Any other type gives NIL.
		/// </summary>
		public static __Usual bValueDecrease(__Usual uValue)
		{
			__Usual uResult;
			uint uType;
			uResult = __Usual._NIL;
			uType = UsualType(uValue);
			if (uType == (uint)__UsualType.Logic)
			{
				uResult = !uValue;
			}
			else if (uType == (uint)__UsualType.Date)
			{
				uResult = uValue - 1;
			}
			else if (uType == (uint)__UsualType.Long)
			{
				uResult = uValue - 1;
			}
			else
			{
				byte cChar;
				__Array baWithAsciiOrder;
				int nPos;
				if (uType == (uint)__UsualType.Float)
				{
					uint dwDecimal;
					// Counts the decimals. For 3.25, Frac gives 0.25, NTrim gives "0.25" and
					// SubStr2 from 3 leaves "25", so the step is 1/10^2 and the result is 3.24. A
					// whole number gives "0", then "", so the step is 1.
					dwDecimal = SLen(SubStr2(NTrim((__Usual)Frac((__Float)uValue)), 3));
					uResult = uValue - 1 / Math.Pow(10, dwDecimal);
				}
				else if (uType == (uint)__UsualType.String)
				{
					uint dwLenNoRight;
					dwLenNoRight = SLen((string)uValue);
					if (dwLenNoRight == 0)
					{
						uResult = "";
					}
					else
					{
						baWithAsciiOrder = AsciiTable.bGetASCIITable();
						uResult = uValue;
						// AScan returns the character's 1-based place in the sorted table; the C#
						// indexer on the array is 0-based.
						cChar = (byte)(Asc(CharPos((string)uResult, dwLenNoRight)) & 255);
						nPos = (int)AScan(baWithAsciiOrder, cChar);
						// If the last character is the lowest in the table, it is dropped, since
						// the shorter prefix sorts before. Otherwise index nPos-2 is the character
						// ranked just below, so "AB" gives "AA".
						if (nPos == 1)
						{
							uResult = Left((string)uResult, dwLenNoRight - 1);
						}
						else
						{
							uResult = Left((string)uResult, dwLenNoRight - 1) + Chr((uint)baWithAsciiOrder[nPos - 2]);
						}
					}
				}
			}
			return uResult;
		}

		/// <summary>
		/// Mirror of bValueDecrease, returning the value just after uValue in key order, or NIL for
		/// types it does not handle.
		/// </summary>
		public static __Usual bValueIncrease(__Usual uValue)
		{
			__Usual uResult;
			uint uType;
			uResult = __Usual._NIL;
			uType = UsualType(uValue);
			if (uType == (uint)__UsualType.Logic)
			{
				uResult = !uValue;
			}
			else if (uType == (uint)__UsualType.Date)
			{
				uResult = uValue + 1;
			}
			else if (uType == (uint)__UsualType.Long)
			{
				uResult = uValue + 1;
			}
			else
			{
				byte cChar;
				__Array baWithAsciiOrder;
				int nPos;
				bool lCharFound;
				if (uType == (uint)__UsualType.Float)
				{
					uint dwDecimal;
					dwDecimal = SLen(SubStr2(NTrim((__Usual)Frac((__Float)uValue)), 3));
					uResult = uValue + 1 / Math.Pow(10, dwDecimal);
				}
				else if (uType == (uint)__UsualType.String)
				{
					uint dwLenNoRight;
					uint dwPos;
					dwLenNoRight = SLen((string)uValue);
					if (dwLenNoRight == 0)
					{
						// An empty string steps to the single lowest-ranked character, the
						// smallest non-empty string.
						baWithAsciiOrder = AsciiTable.bGetASCIITable();
						uResult = Chr((uint)baWithAsciiOrder[0]);
					}
					else
					{
						baWithAsciiOrder = AsciiTable.bGetASCIITable();
						// This also delivers a clone
						uResult = uValue;
						nPos = 0;
						lCharFound = false;
						// Walks from the right for the first character that is not ranked 256th,
						// the highest, and so still has a successor. dwPos is unsigned, but the
						// loop ends at 1 before it could wrap.
						for (dwPos = dwLenNoRight; dwPos >= 1; dwPos--)
						{
							cChar = (byte)(Asc(CharPos((string)uResult, dwPos)) & 255);
							nPos = (int)AScan(baWithAsciiOrder, cChar);
							if (nPos < 256)
							{
								lCharFound = true;
								break ;
							}
						}
						// When every character is the highest, appending the lowest character
						// gives a longer string that sorts after.
						if (!lCharFound)
						{
							uResult += Chr((uint)baWithAsciiOrder[0]);
							// Did not find character that can be increased -> increase size
						}
						else
						{
							// Keeps the prefix before dwPos and puts the next-ranked character
							// (index nPos is the 1-based nPos+1) at dwPos. Characters after it are
							// dropped, since any suffix sorts past the new prefix anyway.
							uResult = Left((string)uResult, dwPos - 1) + Chr((uint)baWithAsciiOrder[nPos]);
						}
					}
				}
			}
			return uResult;
		}
	}

	internal static class AsciiTable
	{
		/// <summary>
		/// Builds the table on first call only, so later collation changes do not alter the cached
		/// order.
		/// </summary>
		internal static __Array bGetASCIITable()
		{
			int iASCII;
			if (Functions.AsciiTableCache == null)
			{
				Functions.AsciiTableCache = ArrayCreate(256);
				iASCII = 0;
				// AEvalA stores each block result, and iASCII++ yields the value before the
				// increment, so the elements become 0 to 255.
				AEvalA(Functions.AsciiTableCache, new CodeBlock(new Func<__Usual, __Usual>((x) =>
					iASCII++), "{|x| iASCII++}")
				);
				// Sorts by comparing one-character strings, so the array's order is the runtime's
				// collation order of the 256 byte values.
				ASort(Functions.AsciiTableCache, __Usual._NIL, __Usual._NIL, new SortBlock(new Func<__Usual, __Usual, __Usual>((x, y) =>
					__StringCompare(Chr((uint)x), Chr((uint)y)) <= 0), "{|x,y| Chr(x)<=Chr(y)}")
				);
			}
			return Functions.AsciiTableCache;
		}
	}
}
