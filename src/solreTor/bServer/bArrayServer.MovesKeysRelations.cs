/*
 * Implements a table kept in memory: records in auData with a parallel alDeleted flag array,
 * cursor moves, per-order key lists, relations to child servers, and filter and structure helpers.
 * Every navigation goes through __Move, which lets clients refuse the move, commits the pending
 * record buffer, performs the move, re-seeks related children and refreshes a selective selection
 * before clients are notified. Each order's entries are {recno, key} pairs kept sorted by
 * KeyBefore. OrderKeyAdd, OrderKeyDel and OrderKeyGoTo keep the BASOI_KEYCOUNT item equal to the
 * length of that list. While iSuspendNotification is above zero, notifications are swallowed.
 */
using System;
using XSharp;
using XSharp.Internal;
using VO;
using static XSharp.RT.Functions;
using static solreTor_bServer.Functions;

namespace solreTor.bServer
{
	public partial class bArrayServer : DataServer
	{
		/// <summary>
		/// Each aStruct row is {name, type, length, decimals} and becomes a DataField with a
		/// FieldSpec. auRecordEmpty holds each field's DefaultValue for a blank record. alDeleted
		/// gets one FALSE per data row. The cursor ends on the first record.
		/// </summary>
		[ClipperCallingConvention(new string[] { "aData", "aStruct" })]
		public bArrayServer(params __Usual[] args)
		{
			int nArgs = args == null ? 0 : args.Length;
			__Usual aData = nArgs >= 1 ? args[0] : __Usual._NIL;
			__Usual aStruct = nArgs >= 2 ? args[1] : __Usual._NIL;
			uint dwField;
			wFieldCount = ALen((__Array)aStruct);
			aDataFields = ArrayCreate(wFieldCount);
			for (dwField = 1; dwField <= wFieldCount; dwField++)
			{
				__Usual uName = ((__Array)aStruct)[(int)dwField - 1, 0];
				aDataFields[(int)dwField - 1] = new DataField(uName, new FieldSpec(uName, ((__Array)aStruct)[(int)dwField - 1, 1], ((__Array)aStruct)[(int)dwField - 1, 2], ((__Array)aStruct)[(int)dwField - 1, 3]));
			}
			auRecordEmpty = ArrayCreate(wFieldCount);
			for (dwField = 1; dwField <= wFieldCount; dwField++)
			{
				auRecordEmpty[(int)dwField - 1] = DefaultValue(dwField);
			}
			// A non-array aData gives an empty table, and iLastRec is the number of rows.
			auData = IsArray(aData) ? (__Array)aData : new __Array();
			iLastRec = (int)ALen(auData);
			alDeleted = ArrayCreate((uint)iLastRec);
			AFill(alDeleted, false, __Usual._NIL, __Usual._NIL);
			auOrder = new __Array();
			auRelation = new __Array();
			auProperty = new __Array();
			// Five empty filter-argument slots; ClearFilter resets the array the same way.
			auFilterArg = ArrayCreate(5);
			cFilter = "";
			__GoTop();
		}

		[ClipperCallingConvention(new string[] { "iNotification", "uDescription" })]
		public override __Usual Notify(params __Usual[] args)
		{
			// While notifications are suspended, every notification answers TRUE. As a result
			// __Move never sees a refusal, and no client hears anything.
			return iSuspendNotification > 0 ? (__Usual)true : base.Notify(args);
		}

		[ClipperCallingConvention(new string[] { })]
		public override __Usual SuspendNotification(params __Usual[] args)
		{
			uint dwChild;

			// The counter is raised here and in each child that has a server in its relation row,
			// so nested suspensions stack. The answer is the new depth.
			iSuspendNotification++;
			for (dwChild = 1; dwChild <= iRelationCount; dwChild++)
			{
				if (!Empty(auRelation[(int)dwChild - 1, BASRELI_CHILDSERVER - 1]))
				{
					Send(auRelation[(int)dwChild - 1, BASRELI_CHILDSERVER - 1], "SuspendNotification");
				}
			}

			return iSuspendNotification;
		}

		[ClipperCallingConvention(new string[] { })]
		public override __Usual GoTop(params __Usual[] args)
		{
			// With a selective relation, the top is found by __Seek on the selection value instead
			// of the physical first record. After the move, clients hear 5.
			return __Move(() => oSelection == null ? __GoTop() : __Seek(oSelection.SelectionValue, false), 5);
		}

		[ClipperCallingConvention(new string[] { })]
		public override __Usual GoBottom(params __Usual[] args)
		{
			// The bottom uses the same seek with a third argument of TRUE, and clients then hear
			// 4.
			return __Move(() => oSelection == null ? __GoBottom() : __Seek(oSelection.SelectionValue, false, true), 4);
		}

		[ClipperCallingConvention(new string[] { "iSkip" })]
		public override __Usual Skip(params __Usual[] args)
		{
			// A missing or NIL count skips one record. The count is also passed to the clients
			// together with NotifyRecordChange.
			__Usual iSkip = args != null && args.Length >= 1 && !IsNil(args[0]) ? args[0] : 1;
			return __Move(() => __Skip(iSkip), NotifyRecordChange, iSkip);
		}

		[ClipperCallingConvention(new string[] { "iRecNo" })]
		public override __Usual GoTo(params __Usual[] args)
		{
			return __Move(() => GoTo2(args), NotifyRecordChange);
		}

		// Notify(2) may refuse the move; then Commit, the move, the relations and the selection, and the clients hear auNotification
		private __Usual __Move(Func<__Usual> oMove, params __Usual[] auNotification)
		{
			__Usual lOk = false;
			if ((bool)Notify(NotifyIntentToMove))
			{
				// Commit runs before the move, while iRecNo still names the old record, so the
				// buffered edits are written to that record and not to the destination.
				Commit();
				lOk = oMove();
				// Children are re-synchronized whatever the move answered.
				__UpdateRelations(RddSymbols._synchronize);
				oSelection?.Update(true, false);
				Notify(auNotification);
			}
			return lOk;
		}

		// Writes the record buffer; at EOF the buffered record is appended.
		[ClipperCallingConvention(new string[] { })]
		public override __Usual Commit(params __Usual[] args)
		{
			// When nothing has changed, nothing is written and the answer is still TRUE.
			if (lRecordChanged)
			{
				// A record number past iLastRec means the cursor is on the EOF position, so the
				// buffer is appended with a FALSE deleted flag and becomes the current record. For
				// example, with 3 rows and iRecNo 4 it is stored as record 4 and iLastRec becomes
				// 4.
				if (iRecNo > iLastRec)
				{
					AAdd(auData, auRecord);
					AAdd(alDeleted, false);
					iLastRec += 1;
					iRecNo = iLastRec;
					AtBof = false;
					AtEof = false;
				}
				else
				{
					auData[iRecNo - 1] = auRecord;
				}
				// Dropping the buffer after the write means a second Commit writes nothing.
				auRecord = null;
				lRecordChanged = false;
			}
			return true;
		}

		[ClipperCallingConvention(new string[] { })]
		public override __Usual Close(params __Usual[] args)
		{
			// Only the records and the buffer are released; the order, relation and filter arrays
			// are kept.
			auData = null;
			alDeleted = null;
			auRecord = null;
			lRecordChanged = false;
			return true;
		}

		// TRUE while deleted records stay visible
		[ClipperCallingConvention(new string[] { })]
		public virtual __Usual IsDeletedInScope(params __Usual[] args)
		{
			// BINACTIVE always shows deleted records. BAUTO shows them only while SET DELETED is
			// off.
			return iDeletedScope == BINACTIVE || (iDeletedScope == BAUTO && !XSharp.Core.Functions.SetDeleted());
		}

		[ClipperCallingConvention(new string[] { "iOrder", "iRecNo" })]
		public virtual __Usual OrderKeyNoToRecord(params __Usual[] args)
		{
			// Answers the AScan position in order iOrder's key list, or 0 when no entry matches.
			// Each entry is tested with RecordLookup.MatchRecordNumber against iRecNo.
			RecordLookup oLookup = new RecordLookup();
			__Usual iOrder = args[0];
			oLookup.iRecNo = args[1];
			return AScan((__Array)auOrder[(int)iOrder - 1, BASOI_KEYLIST - 1], new CodeBlock(new Func<__Usual, __Usual>(oLookup.MatchRecordNumber), "{|auKey| auKey[1]=iRecNo}"));
		}

		[ClipperCallingConvention(new string[] { "iKeyNo" })]
		public virtual __Usual OrderKeyGoTo(params __Usual[] args)
		{
			__Usual iKeyNo = args[0];
			int iOrder = (int)iOrderNo - 1;
			// Without an active order there is no key list to move in, so the call fails and the
			// cursor stays where it is.
			if (iOrderNo == 0)
			{
				return false;
			}
			AtBof = false;
			// A key number outside 1 to the key count puts the cursor at EOF. For example, with 3
			// keys, iKeyNo 7 sets the order's key number to 4 and iRecNo to one past the last
			// record.
			AtEof = !Between(iKeyNo, 1, auOrder[iOrder, BASOI_KEYCOUNT - 1]);
			if (AtEof)
			{
				auOrder[iOrder, BASOI_KEYNO - 1] = auOrder[iOrder, BASOI_KEYCOUNT - 1] + 1;
				iRecNo = iLastRec + 1;
			}
			else
			{
				auOrder[iOrder, BASOI_KEYNO - 1] = iKeyNo;
				// Otherwise the record number is read from that key entry.
				iRecNo = (int)auOrder[iOrder, BASOI_KEYLIST - 1, (int)iKeyNo - 1, BASOI_KEYLIST_RECNO - 1];
			}
			// Children follow the new record, but unlike moves through __Move, no client is
			// notified here.
			__UpdateRelations(RddSymbols._synchronize);
			return !AtEof;
		}

		// Inserts {iRecNo, uKey} where CreateOrder's sort puts it, when the order's FOR condition accepts the record
		[ClipperCallingConvention(new string[] { "iOrder", "uKey", "iRecNo" })]
		public virtual __Usual OrderKeyAdd(params __Usual[] args)
		{
			int iOrder = (int)args[0] - 1;
			__Usual uEntry = new __Array(new __Usual[] { args[2], args[1] });
			bool lDescend = (bool)auOrder[iOrder, BASOI_DESCEND - 1];
			__Array auKeys = (__Array)auOrder[iOrder, BASOI_KEYLIST - 1];
			uint dwPos;
			// No key is added for a record number past iLastRec unless a changed record is
			// buffered. No key is added either when the order's condition block, evaluated with
			// this server, answers FALSE. Both cases answer FALSE.
			if (((int)args[2] > iLastRec && !lRecordChanged) || (!Empty(auOrder[iOrder, BASOI_CONDITIONBLOCK - 1]) && !(bool)XSharp.RT.Functions.Eval(auOrder[iOrder, BASOI_CONDITIONBLOCK - 1], new __Usual(this))))
			{
				return false;
			}
			// AScan finds the first entry that uEntry sorts before; 0 means the new entry goes at
			// the end. For example, with ascending keys A (record 1) and C (record 2), adding B
			// for record 3 gives position 2, and the list becomes A, B, C.
			dwPos = AScan(auKeys, new CodeBlock(new Func<__Usual, __Usual>(uItem => KeyBefore(uEntry, uItem, lDescend)), "{|uItem| uEntry sorts before uItem}"));
			if (dwPos == 0)
			{
				AAdd(auKeys, uEntry);
			}
			else
			{
				// The list is grown first, because AIns shifts the entries from dwPos one place
				// right and drops the last slot, which is the new empty one. The new entry then
				// fills dwPos.
				ASize(auKeys, ALen(auKeys) + 1);
				AIns(auKeys, dwPos);
				auKeys[(int)dwPos - 1] = uEntry;
			}
			// The key count must stay equal to the list length, because OrderKeyGoTo and
			// __OrderKeyNext check positions against it.
			auOrder[iOrder, BASOI_KEYCOUNT - 1] = auOrder[iOrder, BASOI_KEYCOUNT - 1] + 1;
			return true;
		}

		/// <summary>
		/// Logical and symbol keys are replaced by LogicKey and SymbolKey before comparing. Equal
		/// keys fall back to the record number, so ties keep record order, and that order is
		/// reversed in a descending order.
		/// </summary>
		private static bool KeyBefore(__Usual uEntry1, __Usual uEntry2, bool lDescend)
		{
			__Usual uKey1 = IsLogic(KeyValue(uEntry1)) ? LogicKey(uEntry1) : IsSymbol(KeyValue(uEntry1)) ? SymbolKey(uEntry1) : KeyValue(uEntry1);
			__Usual uKey2 = IsLogic(KeyValue(uEntry2)) ? LogicKey(uEntry2) : IsSymbol(KeyValue(uEntry2)) ? SymbolKey(uEntry2) : KeyValue(uEntry2);
			if (lDescend)
			{
				return (uKey1 == uKey2 && KeyRecNo(uEntry1) > KeyRecNo(uEntry2)) || uKey1 > uKey2;
			}
			return (uKey1 == uKey2 && KeyRecNo(uEntry1) < KeyRecNo(uEntry2)) || uKey1 < uKey2;
		}

		// Removes iRecNo's key; lRenumber (a physical delete) also lowers every higher record number
		[ClipperCallingConvention(new string[] { "iOrder", "iRecNo", "lRenumber" })]
		public virtual __Usual OrderKeyDel(params __Usual[] args)
		{
			int iOrder = (int)args[0] - 1;
			__Usual iRecord = args[1];
			__Array auKeys = (__Array)auOrder[iOrder, BASOI_KEYLIST - 1];
			// A record without a key in this order gives position 0, which leaves the list and the
			// count unchanged.
			uint dwPos = (uint)OrderKeyNoToRecord(args[0], iRecord);
			uint dw;
			if (dwPos != 0)
			{
				// ADel shifts the later entries left and leaves NIL at the end, and ASize cuts
				// that NIL off.
				ADel(auKeys, dwPos);
				ASize(auKeys, ALen(auKeys) - 1);
				auOrder[iOrder, BASOI_KEYCOUNT - 1] = auOrder[iOrder, BASOI_KEYCOUNT - 1] - 1;
			}
			// For example, after deleting record 2, the keys of records 3 and 4 point to records 2
			// and 3.
			if (args.Length >= 3 && (bool)args[2])
			{
				for (dw = 1; dw <= ALen(auKeys); dw++)
				{
					if (auKeys[(int)dw - 1, BASOI_KEYLIST_RECNO - 1] > iRecord)
					{
						auKeys[(int)dw - 1, BASOI_KEYLIST_RECNO - 1] = auKeys[(int)dw - 1, BASOI_KEYLIST_RECNO - 1] - 1;
					}
				}
			}
			return true;
		}

		// #SYNCHRONIZE: every related child seeks the relation's value for the current record
		[ClipperCallingConvention(new string[] { "symMode" })]
		public virtual __Usual __UpdateRelations(params __Usual[] args)
		{
			uint dwRelation;
			// The arguments are never read, so every call synchronizes by sending each child Seek
			// with the relation block evaluated for this server.
			for (dwRelation = 1; dwRelation <= iRelationCount; dwRelation++)
			{
				if (!Empty(auRelation[(int)dwRelation - 1, BASRELI_CHILDSERVER - 1]))
				{
					Send(auRelation[(int)dwRelation - 1, BASRELI_CHILDSERVER - 1], "Seek", XSharp.RT.Functions.Eval(auRelation[(int)dwRelation - 1, BASRELI_EXPRESSIONBLOCK - 1], new __Usual(this)));
				}
			}
			return true;
		}

		[ClipperCallingConvention(new string[] { "oChild", "uRelation", "cRelation", "lSelective" })]
		public virtual __Usual SetRelation(params __Usual[] args)
		{
			int nArgs = args == null ? 0 : args.Length;
			__Usual oChild = nArgs >= 1 ? args[0] : __Usual._NIL;
			__Usual uRelation = nArgs >= 2 ? args[1] : __Usual._NIL;
			__Usual cRelation = nArgs >= 3 ? args[2] : __Usual._NIL;
			__Usual lSelective = nArgs >= 4 ? args[3] : __Usual._NIL;
			__Usual cbRelation = uRelation;
			string cExpression = IsString(cRelation) ? (string)cRelation : "";
			__Usual uValue;
			if (Empty(oChild))
			{
				// SetRelation() without a child clears the relations
				iRelationCount = 0;
				auRelation = new __Array();
				return true;
			}
			try
			{
				// A string relation becomes a block with a Server parameter, so "Server:CUSTNO" is
				// evaluated against this server. A symbol #CUSTNO becomes Server:CUSTNO. Any other
				// value is used as the block itself.
				if (IsString(uRelation))
				{
					cExpression = (string)uRelation;
					cbRelation = Evaluate("{|Server| " + cExpression + "}");
				}
				else if (IsSymbol(uRelation))
				{
					cExpression = AsString(uRelation);
					cbRelation = Evaluate("{|Server| Server:" + cExpression + "}");
				}
				// Evaluating the block once checks it before it is stored and also gives the value
				// for the child's first seek.
				uValue = XSharp.RT.Functions.Eval(cbRelation, new __Usual(this));
			}
			catch (System.Exception e)
			{
				// a relation that fails is reported to the clients and not kept
				__Usual oErr = e is WrappedException ? ((WrappedException)e).Value : new __Usual(e is XSharp.Error ? e : XSharp.Error.WrapRawException(e));
				__CreateErrorInfo(oErr);
				Error(oErr, new __Symbol("SetRelation"));
				return false;
			}
			iRelationCount += 1;
			// Each row is {child, expression text, block, FALSE}.
			AAdd(auRelation, new __Array(new __Usual[] { oChild, cExpression, cbRelation, false }));
			if (IsLogic(lSelective) && (bool)lSelective)
			{
				// A selective relation makes the child show only the rows that match this server's
				// value. A parent work area of 0 makes a bDBServer child evaluate the block
				// without switching areas.
				Send(oChild, "__AcceptSelectiveRelation", new __Usual(this), 0, cbRelation);
			}
			// The child is positioned now instead of on the next move.
			Send(oChild, "Seek", uValue);
			return true;
		}

		[ClipperCallingConvention(new string[] { })]
		public virtual __Usual ClearFilter(params __Usual[] args)
		{
			// Only the filter state is reset; the cursor does not move, and clients hear
			// NotifyRefreshView.
			cFilter = "";
			uFilter = __Usual._NIL;
			auFilterArg = ArrayCreate(5);
			Notify(NotifyRefreshView);
			return true;
		}

		// Creates the DBF of the chosen fields (numbers, names, symbols or DataFields)
		[ClipperCallingConvention(new string[] { "oFileSpec", "auFieldID", "cDriver", "acRDD" })]
		public virtual __Usual CopyStructure(params __Usual[] args)
		{
			__Array aStruct = (__Array)DBStruct;
			__Array aFieldIDs = (__Array)args[1];
			__Array aNewStruct = new __Array();
			uint dwField;
			for (uint dw = 1; dw <= ALen(aFieldIDs); dw++)
			{
				// An object ID is resolved through its Name, and other IDs go straight to
				// FieldPos. Unknown fields give 0 and are skipped. Only fields whose type letter
				// is one of C, D, L or N are copied.
				dwField = (uint)FieldPos(IsObject(aFieldIDs[(int)dw - 1]) ? IVarGet(__Usual.ToObject(aFieldIDs[(int)dw - 1]), "Name") : aFieldIDs[(int)dw - 1]);
				if (dwField != 0 && XSharp.Core.Functions.Instr((string)aStruct[(int)dwField - 1, 1], "CDLN"))
				{
					AAdd(aNewStruct, aStruct[(int)dwField - 1]);
				}
			}
			// The DBF is created at oFileSpec's FullPath.
			return DbCreate((string)IVarGet(__Usual.ToObject(args[0]), "FullPath"), aNewStruct);
		}

		// The key beside the current one in the current order (NIL past its ends), for bDSSelection
		internal __Usual __OrderKeyNext(int iDirection)
		{
			// On key 3 of 5, direction 1 gives key 4's value and direction -1 gives key 2's. On
			// key 5, direction 1 gives NIL, and so does having no order.
			int iPos = iOrderNo == 0 ? 0 : (int)auOrder[(int)iOrderNo - 1, BASOI_KEYNO - 1] + iDirection;
			return iPos >= 1 && iPos <= (int)auOrder[(int)iOrderNo - 1, BASOI_KEYCOUNT - 1] ? auOrder[(int)iOrderNo - 1, BASOI_KEYLIST - 1, iPos - 1, BASOI_KEYLIST_VALUE - 1] : __Usual._NIL;
		}

		private sealed class LookupArgs
		{
			public __Usual uField1;
			public __Usual uField2;
		}

		private sealed class FieldLookup
		{
			public __Symbol symField;

			internal __Usual MatchesNameSymbol(__Usual oDataField)
			{
				// The first matcher compares the HyperLabel's NameSym inexactly (=); the second
				// compares with ==.
				return __Usual.__InexactEquals(IVarGet(__Usual.ToObject(IVarGet(__Usual.ToObject(oDataField), "HyperLabel")), "NameSym"), symField);
			}

			internal __Usual MatchesNameSymbolExact(__Usual oDataField)
			{
				return IVarGet(__Usual.ToObject(IVarGet(__Usual.ToObject(oDataField), "HyperLabel")), "NameSym") == symField;
			}
		}

		private sealed partial class LookupState
		{
			internal LookupArgs Pair;
			internal __Usual auResult;
		}
	}
}
