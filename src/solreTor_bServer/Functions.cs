#pragma warning disable 1591
using System;
using System.Runtime.CompilerServices;
using XSharp;
using static XSharp.Core.Functions;
using static XSharp.RT.Functions;

namespace solreTor_bServer
{
	public static class Functions
	{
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
		public const int DBR_ITEMCOUNT = 6;
		public const int DBR_RECNO = 6;
		public const int DBR_SAVED = 3;
		public const int DBR_SAVED_COUNT = 2;
		public const int DBR_SAVED_RECNO = 1;
		public const int DBRELI_CHILDSERVER = 1;
		public const int DBRELI_EXPRESSION = 2;
		public const int DBRELI_EXPRESSIONBLOCK = 3;
		public const int DBRELI_ITEMCOUNT = 3;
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
		public const int BVDSI_INITIALIZE = -1;
		public const int BVDSI_JOINKEY = -2;
		public const int BVDSI_JOINVALUE = -3;
		public const int BVDSI_ROWNO = -4;
		public const int BVDSI_ROWNOLAST = -5;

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

		internal static __Array AsciiTableCache;

		[XSharp.Internal.ClipperCallingConventionAttribute(new string[] { "kOrderInfoType", "uIndex", "uOrder", "uValue" })]
		public static __Usual bdbOrderInfo([CompilerGenerated] params __Usual[] args)
		{
			int nArgs;
			__Usual kOrderInfoType;
			__Usual uidx;
			__Usual uvalue;
			__Usual nextra;
			nArgs = args == null ? 0 : args.Length;
			kOrderInfoType = nArgs >= 1 ? args[0] : __Usual._NIL;
			uidx = nArgs >= 2 ? args[1] : __Usual._NIL;
			uvalue = nArgs >= 3 ? args[2] : __Usual._NIL;
			nextra = nArgs >= 4 ? args[3] : __Usual._NIL;
			try
			{
				string cIndex;
				cIndex = "";
				if (IsInstanceOfUsual(uidx, (string)RddSymbols._filespec))
				{
					cIndex = (string)IVarGet(__Usual.ToObject(uidx), "FullPath");
				}
				else if (IsString(uidx))
				{
					cIndex = (string)uidx;
				}
				if (__Usual.__InexactEquals(kOrderInfoType, 3) || __Usual.__InexactEquals(kOrderInfoType, 26))
				{
					bool lDeleted;
					lDeleted = SetDeleted(false);
					VoDbOrderInfo((uint)kOrderInfoType, cIndex, uvalue, ref nextra);
					SetDeleted(lDeleted);
				}
				else
				{
					VoDbOrderInfo((uint)kOrderInfoType, cIndex, uvalue, ref nextra);
				}
				return nextra;
			}
			finally {
				if (nArgs >= 4)
				{
					args[3] = nextra;
				}
			}
		}

		public static uint bdbRestoreSelect(uint iSelect)
		{
			uint o;
			o = VoDbSetSelect((int)iSelect);
			return o;
		}

		public static bool bdbSeek(__Usual uValue, bool lSoftSeek, bool lLast)
		{
			bool o;
			string cDriver;
			__Usual uKeyValue = __Usual._NIL;
			o = false;
			cDriver = Upper(RddName());
			if (cDriver == "DBFCDX" || cDriver == RDDNAME_ADSCDX || cDriver == RDDNAME_ADSADT)
			{
				if (DbSeek(uValue, lSoftSeek, lLast))
				{
					o = VoDbFound();
				}
			}
			else
			{
				if (!lLast || lSoftSeek)
				{
					if (VoDbSeek(uValue, lSoftSeek))
					{
						o = VoDbFound();
					}
				}
				else
				{
					__Usual cKeyStart;
					if ((bool)DbOrderInfo(22))
					{
						cKeyStart = bValueDecrease(uValue);
					}
					else
					{
						cKeyStart = bValueIncrease(uValue);
					}
					VoDbSeek(cKeyStart, true);
					if (VoDbSkip(-1))
					{
						if (VoDbOrderInfo(38u, "", 0, ref uKeyValue))
						{
							o = __Usual.__InexactEquals(uKeyValue, uValue);
						}
					}
					if (!o)
					{
						if (!VoDbEof())
						{
							VoDbGoBottom();
							VoDbSkip(1);
						}
					}
				}
			}
			return o;
		}

		public static bool bIsCodeblock(__Usual uValue)
		{
			bool o;
			o = IsCodeBlock(uValue);
			if (!o)
			{
				if (IsObject(uValue))
				{
					if (IsMethod(__Usual.ToObject(uValue), (string)RddSymbols._eval))
					{
						o = true;
					}
				}
			}
			return o;
		}

		public static uint bUsualTypeFromValType(string cType)
		{
			uint o;
			cType = Upper(cType);
			if ("A" == cType)
			{
				o = 5u;
			}
			else if ("B" == cType)
			{
				o = 9u;
			}
			else if ("C" == cType)
			{
				o = 7u;
			}
			else if ("M" == cType)
			{
				o = 7u;
			}
			else if ("D" == cType)
			{
				o = 2u;
			}
			else if ("L" == cType)
			{
				o = 8u;
			}
			else if ("N" == cType)
			{
				o = 3u;
			}
			else if ("O" == cType)
			{
				o = 6u;
			}
			else if ("U" == cType)
			{
				o = 0u;
			}
			else if ("#" == cType)
			{
				o = 10u;
			}
			else if ("-" == cType)
			{
				o = 18u;
			}
			else
			{
				o = 0u;
			}
			return o;
		}

		public static __Usual bValueDecrease(__Usual uValue)
		{
			__Usual o;
			uint uType;
			o = __Usual._NIL;
			uType = UsualType(uValue);
			if (uType == 8u)
			{
				o = !uValue;
			}
			else if (uType == 2u)
			{
				o = uValue - 1;
			}
			else if (uType == 1u)
			{
				o = uValue - 1;
			}
			else
			{
				byte cChar;
				__Array baWithAsciiOrder;
				int nPos;
				if (uType == 3u)
				{
					uint dwDecimal;
					dwDecimal = SLen(SubStr2(NTrim((__Usual)Frac((__Float)uValue)), 3));
					o = uValue - 1 / Math.Pow(10, dwDecimal);
				}
				else if (uType == 7u)
				{
					uint dwLenNoRight;
					dwLenNoRight = SLen((string)uValue);
					if (dwLenNoRight == 0)
					{
						o = "";
					}
					else
					{
						baWithAsciiOrder = AsciiTable.bGetASCIITable();
						o = uValue;
						cChar = (byte)(Asc(CharPos((string)o, dwLenNoRight)) & 255);
						nPos = (int)AScan(baWithAsciiOrder, cChar);
						if (nPos == 1)
						{
							o = Left((string)o, checked(dwLenNoRight - 1));
						}
						else
						{
							o = Left((string)o, checked(dwLenNoRight - 1)) + Chr((uint)baWithAsciiOrder[checked(nPos - 1) - 1]);
						}
					}
				}
			}
			return o;
		}

		public static __Usual bValueIncrease(__Usual uValue)
		{
			__Usual o;
			uint uType;
			o = __Usual._NIL;
			uType = UsualType(uValue);
			if (uType == 8u)
			{
				o = !uValue;
			}
			else if (uType == 2u)
			{
				o = uValue + 1;
			}
			else if (uType == 1u)
			{
				o = uValue + 1;
			}
			else
			{
				byte cChar;
				__Array baWithAsciiOrder;
				int nPos;
				bool lCharFound;
				if (uType == 3u)
				{
					uint dwDecimal;
					dwDecimal = SLen(SubStr2(NTrim((__Usual)Frac((__Float)uValue)), 3));
					o = uValue + 1 / Math.Pow(10, dwDecimal);
				}
				else if (uType == 7u)
				{
					uint dwLenNoRight;
					uint dwPos;
					dwLenNoRight = SLen((string)uValue);
					if (dwLenNoRight == 0)
					{
						baWithAsciiOrder = AsciiTable.bGetASCIITable();
						o = Chr((uint)baWithAsciiOrder[0]);
					}
					else
					{
						baWithAsciiOrder = AsciiTable.bGetASCIITable();
						// This also delivers a clone
						o = uValue;
						nPos = 0;
						lCharFound = false;
						for (dwPos = dwLenNoRight; dwPos >= 1; dwPos--)
						{
							cChar = (byte)(Asc(CharPos((string)o, dwPos)) & 255);
							nPos = (int)AScan(baWithAsciiOrder, cChar);
							if (nPos < 256)
							{
								lCharFound = true;
								break ;
							}
						}
						if (!lCharFound)
						{
							o += Chr((uint)baWithAsciiOrder[0]);
							// Did not find character that can be increased -> increase size
						}
						else
						{
							o = Left((string)o, checked(dwPos - 1)) + Chr((uint)baWithAsciiOrder[checked(nPos + 1) - 1]);
						}
					}
				}
			}
			return o;
		}
	}

	internal static class AsciiTable
	{
		internal static __Array bGetASCIITable()
		{
			int iASCII;
			if (Functions.AsciiTableCache == null)
			{
				Functions.AsciiTableCache = ArrayCreate(256);
				iASCII = 0;
				AEvalA(Functions.AsciiTableCache, new CodeBlock(new Func<__Usual, __Usual>((x) =>
					iASCII++), "{|x| iASCII++}")
				);
				ASort(Functions.AsciiTableCache, __Usual._NIL, __Usual._NIL, new SortBlock(new Func<__Usual, __Usual, __Usual>((x, y) =>
					__StringCompare(Chr((uint)x), Chr((uint)y)) <= 0), "{|x,y| Chr(x)<=Chr(y)}")
				);
			}
			return Functions.AsciiTableCache;
		}
	}
}
