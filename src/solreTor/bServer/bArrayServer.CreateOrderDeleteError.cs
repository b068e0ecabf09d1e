/*
 * Builds, removes and reports on in-memory orders and records for an array-backed data server.
 * CreateOrder scans every record, evaluates the key, for and while expressions against the server,
 * sorts the collected key/record pairs and appends them as a new entry in auOrder. If anything
 * fails, it removes that entry, restores the record position and routes the error through Error.
 * Delete either flags a record or physically removes it from the data arrays and from every order,
 * then repositions. Error attaches context to an error object and passes it to the first client or
 * to the error block. DefaultValue supplies an empty value that matches a field's type.
 */
using System;
using XSharp;
using XSharp.Internal;
using VO;
using XSharp.RDD.Enums;
using static XSharp.RT.Functions;
using static solreTor_bServer.Functions;

namespace solreTor.bServer
{
	public partial class bArrayServer : DataServer
	{
		/// <summary>
		/// The expression may be a string, compiled into a block that takes the server, a
		/// codeblock, a bCodeBlock whose Expression text is kept, or another object; anything else
		/// makes the call return false before any state changes.
		/// </summary>
		[ClipperCallingConvention(new string[] { "uExpression", "uForCondition", "uWhileCondition", "lDescend", "cbEval", "iInterval" })]
		public virtual __Usual CreateOrder(params __Usual[] args)
		{
			int argCount = args != null ? args.Length : 0;
			__Usual uExpression = argCount >= 1 ? args[0] : __Usual._NIL;
			__Usual uForCondition = argCount >= 2 ? args[1] : __Usual._NIL;
			__Usual uWhileCondition = argCount >= 3 ? args[2] : __Usual._NIL;
			__Usual lDescend = argCount >= 4 ? args[3] : __Usual._NIL;
			__Usual cbEval = argCount >= 5 ? args[4] : __Usual._NIL;
			__Usual iInterval = argCount >= 6 ? args[5] : __Usual._NIL;
			bool lOk = false;
			string cExpression;
			string cForCondition;
			__Usual uBlockWhile = __Usual._NIL;
			bool lWhile = false;
			bool lFor;
			__Usual uOldEB;
			__Usual oError;
			uint dwKeyCount;
			// Captured before any validation so the catch block can restore the position wherever
			// a failure happens.
			int iOldRecNo = iRecNo;
			int iOldLastRec;
			__Array uKeyList;
			int i;
			__Usual uKey;
			cExpression = "";
			cForCondition = "";
			if (IsString(uExpression))
			{
				cExpression = (string)uExpression;
				// The source text is kept in cExpression so the order entry can report its
				// expression later.
				uExpression = Evaluate("{|Server| " + (string)uExpression + "}");
			}
			else if (IsCodeBlock(uExpression))
			{
				cExpression = "";
			}
			else if (IsInstanceOfUsual(uExpression, "bCodeBlock"))
			{
				cExpression = (string)IVarGet(__Usual.ToObject(uExpression), "Expression");
			}
			else if (IsObject(uExpression))
			{
				cExpression = "";
			}
			else
			{
				cExpression = "";
				uExpression = __Usual._NIL;
			}
			// Unsupported types were reset to NIL above, so they are rejected here and no order
			// entry is added.
			if (Empty(uExpression))
			{
				return false;
			}
			if (IsString(uForCondition))
			{
				cForCondition = (string)uForCondition;
				uForCondition = Evaluate("{|Server| " + (string)uForCondition + "}");
			}
			else if (IsCodeBlock(uForCondition))
			{
				cForCondition = "";
			}
			else if (IsInstanceOfUsual(uForCondition, "bCodeBlock"))
			{
				cForCondition = (string)IVarGet(__Usual.ToObject(uForCondition), "Expression");
			}
			else if (IsObject(uForCondition))
			{
				cForCondition = "";
			}
			else
			{
				cForCondition = "";
				uForCondition = __Usual._NIL;
			}
			// With no usable for condition, every scanned record gets a key.
			lFor = !Empty(uForCondition);
			// A while condition may be a string, which is compiled, or a codeblock or object,
			// which is used as is; any other value leaves lWhile false.
			if (IsString(uWhileCondition))
			{
				uBlockWhile = Evaluate("{|Server| " + (string)uWhileCondition + "}");
				lWhile = true;
			}
			else if (IsCodeBlock(uWhileCondition))
			{
				uBlockWhile = uWhileCondition;
				lWhile = true;
			}
			else if (IsObject(uWhileCondition))
			{
				uBlockWhile = uWhileCondition;
				lWhile = true;
			}
			if (!IsLogic(lDescend))
			{
				lDescend = false;
			}
			// With cbEval and no interval, the interval becomes 1 and cbEval runs at every record;
			// without cbEval it becomes 0 and is never run. With an interval of 5, it runs at
			// records 5, 10 and so on.
			if (IsNil(iInterval))
			{
				if (!IsNil(cbEval))
				{
					iInterval = 1;
				}
				else
				{
					iInterval = 0;
				}
			}
			// A client can veto the move, and nothing has been changed at that point.
			if (!(bool)Notify(NotifyIntentToMove))
			{
				return false;
			}
			Commit();
			lErrorFlag = false;
			// The catch block compares against this count to tell whether SuspendNotification was
			// reached and must be balanced.
			int iSuspended = iSuspendNotification;
			// The temporary block turns any runtime error into a break, so it reaches the catch
			// below; the old block is restored on both paths.
			uOldEB = ErrorBlock(new DelegateBlock(1, a => { _Break(a[0]); return __Usual._NIL; }));
			try
			{
				// Only the first order becomes active automatically; later orders leave iOrderNo
				// unchanged.
				if (iOrderCount == 0)
				{
					iOrderNo = 1;
				}
				iOrderCount += 1;
				// The entry is appended before its keys are built, so the catch block has to
				// remove it again.
				AAdd(auOrder, ArrayCreate(BASOI_ITEMCOUNT));
				auOrder[(int)iOrderCount - 1, BASOI_EXPRESSION - 1] = cExpression;
				auOrder[(int)iOrderCount - 1, BASOI_EXPRESSIONBLOCK - 1] = uExpression;
				auOrder[(int)iOrderCount - 1, BASOI_CONDITION - 1] = cForCondition;
				auOrder[(int)iOrderCount - 1, BASOI_CONDITIONBLOCK - 1] = uForCondition;
				auOrder[(int)iOrderCount - 1, BASOI_DESCEND - 1] = lDescend;
				auOrder[(int)iOrderCount - 1, BASOI_KEYNO - 1] = 0;
				auOrder[(int)iOrderCount - 1, BASOI_KEYCOUNT - 1] = 0;
				auOrder[(int)iOrderCount - 1, BASOI_NAME - 1] = "";
				auOrder[(int)iOrderCount - 1, BASOI_SCOPETOP - 1] = __Usual._NIL;
				auOrder[(int)iOrderCount - 1, BASOI_SCOPEBOTTOM - 1] = __Usual._NIL;
				SuspendNotification();
				AtEof = false;
				iOldRecNo = iRecNo;
				iOldLastRec = iLastRec;
				if (iOldLastRec == 0)
				{
					dwKeyCount = 0;
					uKeyList = new __Array();
				}
				else
				{
					dwKeyCount = 0;
					// One row is reserved for each record, and the list is trimmed to dwKeyCount
					// once the loop ends.
					uKeyList = ArrayNew(iOldLastRec, BASOI_KEYLIST_ITEMCOUNT);
					for (i = 1; i <= iOldLastRec; i++)
					{
						iRecNo = i;
						// Relations are synchronised for each record so that expressions reading
						// related servers see the matching rows.
						__UpdateRelations(String2Symbol("SYNCHRONIZE"));
						// A failing while condition, or cbEval returning false, stops the scan and
						// leaves later records unindexed; a failing for condition only skips the
						// record.
						if (lWhile && !(bool)XSharp.RT.Functions.Eval(uBlockWhile, new __Usual(this)))
						{
							break;
						}
						if (iInterval > 0 && (__Usual)i % iInterval == 0)
						{
							if (!(bool)XSharp.RT.Functions.Eval(cbEval))
							{
								break;
							}
						}
						if (lFor && !(bool)XSharp.RT.Functions.Eval(uForCondition, new __Usual(this)))
						{
							continue;
						}
						uKey = XSharp.RT.Functions.Eval(uExpression, new __Usual(this));
						// A NIL key aborts the whole build through the catch path.
						if (IsNil(uKey))
						{
							_Break(__CreateErrorObject(String2Symbol("CREATEORDER"), String2Symbol("EVAL"), "Order expression returns NIL"));
						}
						dwKeyCount += 1;
						uKeyList[(int)dwKeyCount - 1, BASOI_KEYLIST_VALUE - 1] = uKey;
						uKeyList[(int)dwKeyCount - 1, BASOI_KEYLIST_RECNO - 1] = i;
					}
					ASize(uKeyList, dwKeyCount);
					if (dwKeyCount != 0)
					{
						// The comparator is chosen from the type of the first key only. Logic and
						// symbol keys are compared in a converted form. Equal keys are ordered by
						// record number in the same direction as the order: keys at records 3 and
						// 7 sort 3, 7 ascending and 7, 3 descending.
						if ((bool)lDescend)
						{
							if (IsLogic(uKeyList[0, BASOI_KEYLIST_VALUE - 1]))
							{
								ASort(uKeyList, 1, dwKeyCount, new DelegateBlock(2, a =>
									(LogicKey(a[0]) == LogicKey(a[1]) && KeyRecNo(a[0]) > KeyRecNo(a[1]))
									|| LogicKey(a[0]) > LogicKey(a[1])));
							}
							else if (IsSymbol(uKeyList[0, BASOI_KEYLIST_VALUE - 1]))
							{
								ASort(uKeyList, 1, dwKeyCount, new DelegateBlock(2, a =>
									(SymbolKey(a[0]) == SymbolKey(a[1]) && KeyRecNo(a[0]) > KeyRecNo(a[1]))
									|| SymbolKey(a[0]) > SymbolKey(a[1])));
							}
							else
							{
								ASort(uKeyList, 1, dwKeyCount, new DelegateBlock(2, a =>
									(KeyValue(a[0]) == KeyValue(a[1]) && KeyRecNo(a[0]) > KeyRecNo(a[1]))
									|| KeyValue(a[0]) > KeyValue(a[1])));
							}
						}
						else
						{
							if (IsLogic(uKeyList[0, BASOI_KEYLIST_VALUE - 1]))
							{
								ASort(uKeyList, 1, dwKeyCount, new DelegateBlock(2, a =>
									(LogicKey(a[0]) == LogicKey(a[1]) && KeyRecNo(a[0]) < KeyRecNo(a[1]))
									|| LogicKey(a[0]) < LogicKey(a[1])));
							}
							else if (IsSymbol(uKeyList[0, BASOI_KEYLIST_VALUE - 1]))
							{
								ASort(uKeyList, 1, dwKeyCount, new DelegateBlock(2, a =>
									(SymbolKey(a[0]) == SymbolKey(a[1]) && KeyRecNo(a[0]) < KeyRecNo(a[1]))
									|| SymbolKey(a[0]) < SymbolKey(a[1])));
							}
							else
							{
								ASort(uKeyList, 1, dwKeyCount, new DelegateBlock(2, a =>
									(KeyValue(a[0]) == KeyValue(a[1]) && KeyRecNo(a[0]) < KeyRecNo(a[1]))
									|| KeyValue(a[0]) < KeyValue(a[1])));
							}
						}
					}
				}
				auOrder[(int)iOrderCount - 1, BASOI_KEYCOUNT - 1] = dwKeyCount;
				auOrder[(int)iOrderCount - 1, BASOI_KEYLIST - 1] = uKeyList;
				iRecNo = iOldRecNo;
				__UpdateRelations(String2Symbol("SYNCHRONIZE"));
				// Stores where the current record sits in the new order.
				auOrder[(int)iOrderCount - 1, BASOI_KEYNO - 1] = OrderKeyNoToRecord(iOrderCount, iRecNo);
				// If the first order does not contain the current record, the server moves to the
				// top; otherwise a position past the last record is marked as Eof.
				if (iOrderCount == 1 && auOrder[(int)iOrderCount - 1, BASOI_KEYNO - 1] == 0)
				{
					GoTop();
				}
				else if (iRecNo > iLastRec)
				{
					AtEof = true;
				}
				ResetNotification();
				Notify(NotifyFileChange);
				lOk = true;
				ErrorBlock((Codeblock)__Usual.ToObject(uOldEB));
			}
			catch (Exception e)
			{
				// A break arrives wrapped, so the original error object is unwrapped here; any
				// other exception is wrapped into an Error.
				if (e is WrappedException)
				{
					oError = new __Usual(((WrappedException)e).Value);
				}
				else if (e is XSharp.Error)
				{
					oError = new __Usual(e);
				}
				else
				{
					oError = new __Usual(XSharp.Error.WrapRawException(e));
				}
				// The entry is deleted only if it was actually appended, which is what the length
				// check guards.
				iOrderCount -= 1;
				if (ALen(auOrder) > iOrderCount)
				{
					ADel(auOrder, iOrderCount + 1);
					ASize(auOrder, iOrderCount);
				}
				// Keeps the active order within the remaining order count.
				if (iOrderNo > iOrderCount)
				{
					iOrderNo = iOrderCount;
				}
				iRecNo = iOldRecNo;
				AtEof = iRecNo > iLastRec;
				__UpdateRelations(String2Symbol("SYNCHRONIZE"));
				// Resets only a suspension made during this call, so the notification counter
				// stays balanced.
				if (iSuspendNotification > iSuspended)
				{
					ResetNotification();
				}
				ErrorBlock((Codeblock)__Usual.ToObject(uOldEB));
				__CreateErrorInfo(oError);
				Error(oError, String2Symbol("CREATEORDER"));
			}
			return lOk;
		}

		private static __Usual KeyValue(__Usual entry)
		{
			return ((__Array)entry)[BASOI_KEYLIST_VALUE - 1];
		}

		private static __Usual KeyRecNo(__Usual entry)
		{
			return ((__Array)entry)[BASOI_KEYLIST_RECNO - 1];
		}

		/// <summary>
		/// Logic values are compared through their Logic2Bin form so the sort blocks can apply &lt;
		/// and &gt;.
		/// </summary>
		private static __Usual LogicKey(__Usual entry)
		{
			return XSharp.Core.Functions.Logic2Bin((bool)KeyValue(entry));
		}

		/// <summary>
		/// Symbols are ordered by their name text.
		/// </summary>
		private static __Usual SymbolKey(__Usual entry)
		{
			return Symbol2String((__Symbol)KeyValue(entry));
		}

		/// <summary>
		/// Wraps a C# delegate as a runtime Codeblock so it can be passed to ErrorBlock and ASort;
		/// paramCount declares the block's arity.
		/// </summary>
		private sealed class DelegateBlock : Codeblock
		{
			private readonly Func<__Usual[], __Usual> body;

			public DelegateBlock(int paramCount, Func<__Usual[], __Usual> body) : base(paramCount)
			{
				this.body = body;
			}

			public override __Usual Eval(params __Usual[] args)
			{
				return body(args);
			}
		}

		/// <summary>
		/// Returns NIL for an unknown field or an unlisted type. C and M give an empty string, N
		/// gives a number, and D and L give empty values.
		/// </summary>
		[ClipperCallingConvention(new string[] { "uField" })]
		public virtual __Usual DefaultValue(params __Usual[] args)
		{
			__Usual uField = args != null && args.Length >= 1 ? args[0] : __Usual._NIL;
			__Usual uValue = __Usual._NIL;
			FieldSpec oFS;
			uint dwField;
			string strType;
			dwField = (uint)FieldPos(uField);
			if (dwField != 0)
			{
				oFS = (FieldSpec)__Usual.ToObject(IVarGet(__Usual.ToObject(DataField(dwField)), "FieldSpec"));
				strType = (string)oFS.ValType;
				if (XSharp.Core.Functions.Instr(strType, "CM"))
				{
					uValue = EmptyUsual((uint)__UsualType.String);
				}
				else if (strType == "N")
				{
					// With decimals, the value is 0 formatted to the field's length and decimals,
					// such as length 10 and 2 decimals; otherwise it is an empty long.
					int iDecimals = (int)oFS.Decimals;
					if (iDecimals > 0)
					{
						uValue = FloatFormat((__Float)0, (int)oFS.Length, iDecimals);
					}
					else
					{
						uValue = EmptyUsual((uint)__UsualType.Long);
					}
				}
				else if (strType == "D")
				{
					uValue = EmptyUsual((uint)__UsualType.Date);
				}
				else if (strType == "L")
				{
					uValue = EmptyUsual((uint)__UsualType.Logic);
				}
			}
			return uValue;
		}

		/// <summary>
		/// Does nothing on a read-only server or at Eof. A deletion is irrevocable by default
		/// unless iDeletedScope is BAUTO or BACTIVE; a revocable one only sets the flag and sends
		/// notification 6.
		/// </summary>
		[ClipperCallingConvention(new string[] { "lIrrevocable" })]
		public override __Usual Delete(params __Usual[] args)
		{
			__Usual lIrrevocable = args != null && args.Length >= 1 ? args[0] : __Usual._NIL;
			bool lOk = false;
			uint dwTag;
			uint dwRecordOldMatch = 0;
			if (!lReadOnly && !AtEof)
			{
				lOk = true;
				if (IsNil(lIrrevocable))
				{
					lIrrevocable = !InList(iDeletedScope, BAUTO, BACTIVE);
				}
				if (!(bool)lIrrevocable)
				{
					alDeleted[iRecNo - 1] = true;
					Notify(6);
				}
				else
				{
					if (iOrderNo != 0) // Aktuelle Position im alten Index merken
					{
						dwRecordOldMatch = (uint)auOrder[(int)iOrderNo - 1, BASOI_KEYNO - 1];
					}
					//alle Indizes
					for (dwTag = 1; dwTag <= iOrderCount; dwTag++)
					{
						// The result becomes false only when a key removal fails and lErrorFlag is
						// also set.
						if (!(bool)OrderKeyDel(dwTag, iRecNo, true) && lErrorFlag)
						{
							lOk = false; // FALSE wenn Indexaktualisierung nicht geklappt hat
						}
					}

					// Removing the row shifts every later record down by one, so record numbers
					// after iRecNo change.
					iLastRec -= 1;

					ADel(alDeleted, (uint)iRecNo);
					ASize(alDeleted, (uint)iLastRec);

					ADel(auData, (uint)iRecNo);
					ASize(auData, (uint)iLastRec);

					// The buffered record is discarded so stale contents cannot be written back.
					auRecord = null;
					lRecordChanged = false;

					// With no active order, the same record number now holds the following record;
					// deleting the last record moves to Eof at iLastRec + 1.
					if (iOrderNo == 0)
					{
						if (iRecNo > iLastRec)
						{
							iRecNo = iLastRec + 1;
							AtEof = true;
						}
					}
					else
					{
						SuspendNotification();
						// Returns to the old key position, clamped to the new key count: deleting
						// key 5 of 5 leaves 4 keys, so the server moves to key 4.
						OrderKeyGoTo(Min(dwRecordOldMatch, OrderInfo((int)DbOrder_Info.DBOI_KEYCOUNT, __Usual._NIL, iOrderNo)));
						ResetNotification();
					}
					Notify(NotifyFileChange);
				}
			}
			return lOk;
		}

		[ClipperCallingConvention(new string[] { "oError", "symMethod" })]
		public virtual __Usual Error(params __Usual[] args)
		{
			int argCount = args != null ? args.Length : 0;
			__Usual oError = argCount >= 1 ? args[0] : __Usual._NIL;
			__Usual symMethod = argCount >= 2 ? args[1] : __Usual._NIL;
			string cValType;
			// IsHandlingError blocks reentry, so a nested call only returns the server.
			if (!IsHandlingError)
			{
				IsHandlingError = true;
				// An argument that is not an Error is replaced by a new Error with GenCode 53 that
				// names the type it received.
				if (!IsInstanceOfUsual(oError, "Error"))
				{
					cValType = ValType(oError);
					oError = new __Usual(new XSharp.Error());
					IVarPut(__Usual.ToObject(oError), "GenCode", 53u);
					IVarPut(__Usual.ToObject(oError), "Description", "Fehler im ErrorHandler" + "\r\n" +
							"Argument: " + cValType + "\r\n" +
							"Erwartet: Error-Objekt");
				}

				IVarPut(__Usual.ToObject(oError), "SubSystem", Symbol2String(ClassName(this)));
				if (IsNil(symMethod) || !IsSymbol(symMethod))
				{
					IVarPut(__Usual.ToObject(oError), "FuncSym", String2Symbol("UNKNOWN"));
				}
				else
				{
					IVarPut(__Usual.ToObject(oError), "FuncSym", symMethod);
				}

				IVarPut(__Usual.ToObject(oError), "MethodSelf", new __Usual(this));

				// The first client is used if it has an Error method, and the flag is reset even
				// if that method throws; otherwise the current error block receives the error.
				if (nClients > 0 && IsMethod(__Usual.ToObject(aClients[0]), "Error"))
				{
					try
					{
						Send(aClients[0], "Error", oError);
					}
					finally
					{
						IsHandlingError = false;
					}
				}
				else
				{
					IsHandlingError = false;
					XSharp.RT.Functions.Eval(ErrorBlock(), oError);
				}
				IsHandlingError = false;
			}
			return new __Usual(this);
		}
	}
}
