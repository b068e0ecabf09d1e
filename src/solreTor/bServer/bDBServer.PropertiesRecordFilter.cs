/*
 * Keeps a per-server list of key/value properties and moves the current record through a record
 * filter that runs in one of two modes, set by iRecordFilterMode. In exclude mode, aiRecordFilter
 * lists record numbers to step over. In include mode, it lists the only reachable record numbers,
 * and auRecordFilterOrder has one entry per order (order number minus one): either NIL or a cache
 * of {recno, key} rows sorted by key. The filter methods select wWorkArea unless lSelectAreaActive
 * is set, and restore the previous area with bdbRestoreSelect at the end. When lProcessConcurrency
 * is set they call __ProcessConcurrency, and a failure turns the result false. Cache entries left
 * NIL are rebuilt on demand by RecordFilterOrderBuild in GoTo and GoBottom, so setting an entry to
 * NIL is how a cache is invalidated.
 */
namespace solreTor.bServer
{
	using System;
	using XSharp;
	using XSharp.Internal;
	using RT = XSharp.RT.Functions;
	using Core = XSharp.Core.Functions;
	using static solreTor_bServer.Functions;
	using XSharp.RDD.Enums;

	public partial class bDBServer : VO.DbServer
	{
		[ClipperCallingConvention(new string[] { "symProperty", "uDefault" })]
		public virtual __Usual PropertyGet(params __Usual[] args)
		{
			// Arguments arrive Clipper-style and any missing trailing ones become NIL, so a call
			// with no arguments scans for a NIL key.
			int count = args == null ? 0 : args.Length;
			__Usual symProperty = count >= 1 ? args[0] : __Usual._NIL;
			__Usual uDefault = count >= 2 ? args[1] : __Usual._NIL;
			__Usual uAnswer = default(__Usual);
			// auProperty rows are {key, value} pairs; AScan returns the 1-based row of the first
			// matching key or 0, hence the -1 when indexing.
			uint dwRow = RT.AScan(auProperty, new CodeBlock(row => row[0] == symProperty, "{|auProperty| auProperty[1]=symProperty}"));
			if (dwRow > 0u)
			{
				uAnswer = auProperty[(int)dwRow - 1, 1];
			}
			else if (!RT.IsNil(uDefault))
			{
				// A missing key with a NIL default leaves uAnswer as default(__Usual).
				uAnswer = uDefault;
			}
			return uAnswer;
		}

		[ClipperCallingConvention(new string[] { "symProperty", "uProperty" })]
		public virtual __Usual PropertyPut(params __Usual[] args)
		{
			int count = args == null ? 0 : args.Length;
			__Usual symProperty = count >= 1 ? args[0] : __Usual._NIL;
			__Usual uProperty = count >= 2 ? args[1] : __Usual._NIL;
			// Keys stay unique: the first matching row is overwritten in place, otherwise a new
			// {key, value} pair is appended; the result is always true.
			uint dwRow = RT.AScan(auProperty, (__Usual)new CodeBlock(new Func<__Usual, __Usual>(row => row[0] == symProperty), "{|auProperty| auProperty[1]=symProperty}"));
			if (dwRow == 0u)
			{
				RT.AAdd(auProperty, (__Usual)new __Array(new __Usual[] { symProperty, uProperty }));
			}
			else
			{
				auProperty[(int)dwRow - 1, 1] = uProperty;
			}
			return true;
		}

		[ClipperCallingConvention(new string[] { "uOrder", "cIndexFileName", "lSelectAreaActive", "lProcessConcurrency" })]
		public virtual __Usual RecordFilterClearIndex(params __Usual[] args)
		{
			int count = args == null ? 0 : args.Length;
			__Usual uOrder = count >= 1 ? args[0] : __Usual._NIL;
			__Usual cIndexFileName = count >= 2 ? args[1] : __Usual._NIL;
			__Usual lSelectAreaActive = count >= 3 ? args[2] : __Usual._NIL;
			__Usual lProcessConcurrency = count >= 4 ? args[3] : __Usual._NIL;
			bool lAnswer = false;
			__Array acOrder1 = null, acOrder2 = null;
			uint dwOrder1, dwOrder2, dwSelect = 0u;
			uint dw;
			// Paired with ResetNotification at the end; there is no early return, so every path
			// reaches it.
			SuspendNotification();
			// An empty lSelectAreaActive means the caller has not selected this server's area, so
			// it is selected here and the previous area is kept in dwSelect.
			if (RT.Empty(lSelectAreaActive))
			{
				RT.VoDbSelect(wWorkArea, out dwSelect);
			}
			if (iRecordFilterMode == DBRFM_EXCLUDE)
			{
				lAnswer = (bool)base.ClearIndex(uOrder, cIndexFileName);
			}
			else if (iRecordFilterMode == DBRFM_INCLUDE)
			{
				// Order names are captured before and after the clear so that cache entries of
				// removed orders can be found; DbOrderInfo(44) is used here as the count of open
				// orders.
				dwOrder1 = (uint)RT.DbOrderInfo(44);
				if (dwOrder1 != 0u)
				{
					acOrder1 = RT.ArrayCreate(dwOrder1);
					for (dw = 1u; dw <= dwOrder1; dw++)
					{
						acOrder1[(int)dw - 1] = RT.DbOrderInfo((int)DbOrder_Info.DBOI_NAME, __Usual._NIL, dw);
					}
				}
				lAnswer = (bool)base.ClearIndex(uOrder, cIndexFileName);
				if (lAnswer)
				{
					dwOrder2 = (uint)RT.DbOrderInfo(44);
					if (dwOrder2 != 0u)
					{
						acOrder2 = RT.ArrayCreate(dwOrder2);
						for (dw = 1u; dw <= dwOrder2; dw++)
						{
							acOrder2[(int)dw - 1] = RT.DbOrderInfo((int)DbOrder_Info.DBOI_NAME, __Usual._NIL, dw);
						}
					}
					// Equal counts mean nothing was removed and the cache is kept; zero remaining
					// orders drop the whole cache.
					if (dwOrder1 == dwOrder2)
					{
					}
					else if (dwOrder2 == 0u)
					{
						auRecordFilterOrder = null;
					}
					else
					{
						// dwPos tracks the cache slot that matches acOrder1[dw]. With orders A,B,C
						// before and A,C after: A is found (dwPos becomes 2), B is missing (slot 2
						// is deleted and the cache shrinks to 2), and C is found, leaving the
						// caches for A and C.
						uint dwOrderCount = dwOrder1;
						uint dwPos = 1u;
						for (dw = 1u; dw <= dwOrderCount; dw++)
						{
							if (RT.AScanExact(acOrder2, acOrder1[(int)dw - 1]) == 0u)
							{
								dwOrder1 -= 1u;
								RT.ADel(auRecordFilterOrder, dwPos);
								RT.ASize(auRecordFilterOrder, dwOrder1);
							}
							else
							{
								dwPos++;
							}
						}
					}
					// The current record is checked again against the filter under the now-active
					// order; if that order's cache lacks it, GoTo moves to EOF.
					RecordFilterGoTo((int)RT.VoDbRecno(), true, false);
				}
			}
			if (!RT.Empty(lProcessConcurrency))
			{
				if (!__ProcessConcurrency(false))
				{
					lAnswer = false;
				}
			}
			if (RT.Empty(lSelectAreaActive))
			{
				solreTor_bServer.Functions.bdbRestoreSelect(dwSelect);
			}
			ResetNotification();
			return lAnswer;
		}

		[ClipperCallingConvention(new string[] { "uField", "uValue", "lSelectAreaActive" })]
		public virtual __Usual RecordFilterFieldPut(params __Usual[] args)
		{
			int count = args == null ? 0 : args.Length;
			__Usual uField = count >= 1 ? args[0] : __Usual._NIL;
			__Usual uValue = count >= 2 ? args[1] : __Usual._NIL;
			__Usual lSelectAreaActive = count >= 3 ? args[2] : __Usual._NIL;
			uint dwSelect = 0u;
			bool lAnswer = false;
			string cField = "";
			__Array aOrder;
			bool lChkRec;
			int iOrder;
			int iRecNo;
			string cSource, cChar;
			uint dwAt, dw, dwLength, dwCount;
			int iOrderActive;
			int iOrderCount;
			// Only include mode keeps order caches, so in exclude mode nothing changes and the
			// result is still true.
			if (iRecordFilterMode == DBRFM_INCLUDE)
			{
				if (RT.Empty(lSelectAreaActive))
				{
					RT.VoDbSelect(wWorkArea, out dwSelect);
				}
				iOrderCount = (int)RT.DbOrderInfo(44);
				if (iOrderCount > 0)
				{
					// Expressions are searched in upper case, so a string name is uppercased;
					// symbols and other values go through Symbol2String or FieldInfo(1, ...).
					if (RT.IsString(uField))
					{
						cField = Core.Upper((string)uField);
					}
					else if (RT.IsSymbol(uField))
					{
						cField = RT.Symbol2String((__Symbol)uField);
					}
					else
					{
						cField = (string)FieldInfo(1, uField);
					}
					// When records are buffered, or optimistic concurrency mode 1 is on, cache
					// changes are deferred as {order, recno, action} rows in
					// auRecordFilterOrderChange instead of being applied now.
					if ((bool)RecordInfo(DBRI_BUFFERED))
					{
						lChkRec = true;
					}
					else if (nEffectiveCCMode == 1u && lCCOptimisticRecChg)
					{
						lChkRec = true;
					}
					else
					{
						lChkRec = false;
					}
					iRecNo = (int)RT.VoDbRecno();
					iOrderActive = (int)RT.DbOrderInfo(OrderInfoNumber);
					for (iOrder = 1; iOrder <= iOrderCount; iOrder++)
					{
						// Orders without a built cache are skipped, since a later build reads
						// current data.
						if (RT.IsArray(auRecordFilterOrder[iOrder - 1]))
						{
							// Element 1 is the key expression and element 2 the condition; the dw
							// == 1 and dw == 2 branches below rely on that order.
							aOrder = new __Array(new __Usual[] { RT.DbOrderInfo((int)DbOrder_Info.DBOI_EXPRESSION, __Usual._NIL, iOrder), RT.DbOrderInfo((int)DbOrder_Info.DBOI_CONDITION, __Usual._NIL, iOrder) });
							dwCount = RT.ALen(aOrder);
							for (dw = 1u; dw <= dwCount; dw++)
							{
								cSource = Core.Upper((string)aOrder[(int)dw - 1]);
								if (!RT.Empty((__Usual)cSource))
								{
									dwLength = (uint)(cSource != null ? cSource.Length : 0);
									for (dwAt = 1u; dwAt <= dwLength; dwAt++)
									{
										cChar = Core.CharPos(cSource, dwAt);
										// Each listed operator or punctuation character is
										// replaced by a single '~', which keeps the length
										// unchanged so dwAt stays a valid position.
										if (Core.Instr(cChar, "()[]+-*\\,.:$%#!<>='\""))
										{
											cSource = Core.Stuff(cSource, dwAt, 1u, "~");
										}
									}
									// At returns the 1-based position of cField anywhere in
									// cSource, so an occurrence inside a longer name also counts.
									if (Core.At(cField, cSource) != 0u)
									{
										if (dw == 1u)
										{
											// A key change matters only for a record already
											// cached; if the record is not found, nothing is done
											// for this order.
											dwAt = RT.AScan((__Array)auRecordFilterOrder[iOrder - 1], (__Usual)new CodeBlock(new Func<__Usual, __Usual>(row => row[0] == iRecNo), "{|auRecord| auRecord[1]=iRecNo}"));
											if (dwAt != 0u)
											{
												if (lChkRec)
												{
													// At most one pending row per order is kept; an
													// existing row for the order keeps its recno and
													// action.
													if (RT.Empty((__Usual)auRecordFilterOrderChange))
													{
														auRecordFilterOrderChange = new __Array(new __Usual[] { (__Usual)new __Array(new __Usual[] { iOrder, iRecNo, (__Usual)RddSymbols._update }) });
													}
													else
													{
														dwAt = RT.AScan(auRecordFilterOrderChange, (__Usual)new CodeBlock(new Func<__Usual, __Usual>(row => row[0] == iOrder), "{|auOrder| auOrder[1]=iOrder}"));
														if (dwAt == 0u)
														{
															RT.AAdd(auRecordFilterOrderChange, (__Usual)new __Array(new __Usual[] { iOrder, iRecNo, (__Usual)RddSymbols._update }));
														}
													}
												}
												else
												{
													// The row's second element takes the current key
													// value, and the rows are then re-sorted in the
													// order's direction so that positional navigation
													// stays in key order.
													auRecordFilterOrder[iOrder - 1, (int)dwAt - 1, 1] = RT.DbOrderInfo((int)DbOrder_Info.DBOI_KEYVAL, __Usual._NIL, iOrder);
													if (RT.Empty(RT.DbOrderInfo(OrderInfoDescending, __Usual._NIL, iOrder)))
													{
														RT.ASort((__Array)auRecordFilterOrder[iOrder - 1], __Usual._NIL, __Usual._NIL, new SortBlock((x, y) => x[1] < y[1], "{|x, y| x[2]<y[2]}"));
													}
													else
													{
														RT.ASort((__Array)auRecordFilterOrder[iOrder - 1], __Usual._NIL, __Usual._NIL, new SortBlock((x, y) => x[1] > y[1], "{|x, y| x[2]>y[2]}"));
													}
													// Only a change to the active order leads to
													// Notify(-1) at the end.
													if (iOrder == iOrderActive)
													{
														lAnswer = true;
													}
												}
											}
										}
										else if (dw == 2u)
										{
											// A condition change can add the record to the order
											// or remove it, so the pending action becomes #create,
											// overwriting an existing action for that order.
											if (lChkRec)
											{
												if (RT.Empty((__Usual)auRecordFilterOrderChange))
												{
													auRecordFilterOrderChange = new __Array(new __Usual[] { (__Usual)new __Array(new __Usual[] { iOrder, iRecNo, (__Usual)RddSymbols._create }) });
												}
												else
												{
													dwAt = RT.AScan(auRecordFilterOrderChange, (__Usual)new CodeBlock(new Func<__Usual, __Usual>(row => row[0] == iOrder), "{|auOrder| auOrder[1]=iOrder}"));
													if (dwAt == 0u)
													{
														RT.AAdd(auRecordFilterOrderChange, (__Usual)new __Array(new __Usual[] { iOrder, iRecNo, (__Usual)RddSymbols._create }));
													}
													else
													{
														auRecordFilterOrderChange[(int)dwAt - 1, 2] = (__Usual)RddSymbols._create;
													}
												}
											}
											else
											{
												// The active order is rebuilt at once; any other
												// order is set to NIL and rebuilt when GoTo or
												// GoBottom next uses it.
												if (iOrder == iOrderActive)
												{
													// Refresh the Order List
													RecordFilterOrderBuild(iOrder, true);
													lAnswer = true;
												}
												else
												{
													auRecordFilterOrder[iOrder - 1] = __Usual._NIL;
												}
											}
										}
									}
								}
							}
						}
					}
				}
				if (RT.Empty(lSelectAreaActive))
				{
					solreTor_bServer.Functions.bdbRestoreSelect(dwSelect);
				}
				if (lAnswer)
				{
					Notify(-1);
				}
			}
			// Always true; lAnswer only decides whether to notify.
			return true;
		}

		[ClipperCallingConvention(new string[] { "lSelectAreaActive", "lProcessConcurrency" })]
		public virtual __Usual RecordFilterGoBottom(params __Usual[] args)
		{
			int count = args == null ? 0 : args.Length;
			__Usual lSelectAreaActive = count >= 1 ? args[0] : __Usual._NIL;
			__Usual lProcessConcurrency = count >= 2 ? args[1] : __Usual._NIL;
			bool lAnswer = false;
			uint dwSelect = 0u;
			int iOrder;
			uint dwLen;
			if (RT.Empty(lSelectAreaActive))
			{
				RT.VoDbSelect(wWorkArea, out dwSelect);
			}
			if (iRecordFilterMode == DBRFM_EXCLUDE)
			{
				// Starting at the bottom, the loop steps back while the record number is listed in
				// aiRecordFilter; for example, if 10 and 9 are listed and 8 is not, it stops at 8.
				lAnswer = RT.VoDbGoBottom();
				if (lAnswer && !RT.Empty((__Usual)aiRecordFilter))
				{
					while (lAnswer && !RT.VoDbBof() && RT.AScan(aiRecordFilter, (__Usual)RT.VoDbRecno()) != 0u)
					{
						lAnswer = RT.VoDbSkip(-1);
					}
					// Reaching BOF during the walk sends the area to EOF through GoBottom followed
					// by Skip(1).
					if (RT.VoDbBof()) lAnswer = RT.VoDbGoBottom() && RT.VoDbSkip(1);
					if (lAnswer)
					{
						// With an active order, the final position goes through
						// RecordFilterOrderScopeSync with direction -1.
						if (!RT.VoDbEof() && (int)RT.DbOrderInfo(OrderInfoNumber) > 0)
						{
							lAnswer = (bool)RecordFilterOrderScopeSync(-1, true, false);
						}
					}
				}
			}
			else if (iRecordFilterMode == DBRFM_INCLUDE)
			{
				iOrder = (int)RT.DbOrderInfo(OrderInfoNumber);
				if (iOrder == 0)
				{
					// Without an order, the last element of aiRecordFilter is taken as the bottom
					// record.
					dwLen = RT.ALen(aiRecordFilter);
					if (dwLen != 0u)
					{
						lAnswer = RT.VoDbGoto(aiRecordFilter[(int)dwLen - 1]);
						// A deleted record hidden by SET DELETED is left by skipping backward
						// through the filter.
						if (lAnswer && RT.VoDbDeleted() && Core.SetDeleted())
						{
							lAnswer = (bool)RecordFilterSkip(-1, true, false);
						}
					}
					else
					{
						// An empty filter has no reachable record, so the area moves to EOF and
						// the result is that of Skip(1).
						RT.VoDbGoBottom();
						lAnswer = RT.VoDbSkip(1);
					}
				}
				else
				{
					if (!RT.IsArray(auRecordFilterOrder[iOrder - 1]))
					{
						RecordFilterOrderBuild(iOrder, true);
					}
					dwLen = RT.ALen((__Array)auRecordFilterOrder[iOrder - 1]);
					if (dwLen != 0u)
					{
						// Index 0 of the last row is its recno, the final record in the cache's
						// key order.
						lAnswer = RT.VoDbGoto(auRecordFilterOrder[iOrder - 1, (int)dwLen - 1, 0]);
						if (lAnswer)
						{
							if (RT.VoDbDeleted() && Core.SetDeleted())
							{
								lAnswer = (bool)RecordFilterSkip(-1, true, false);
							}
							else
							{
								lAnswer = (bool)RecordFilterOrderScopeSync(-1, true, false);
							}
						}
					}
					else
					{
						RT.VoDbGoBottom();
						lAnswer = RT.VoDbSkip(1);
					}
				}
			}
			if (!RT.Empty(lProcessConcurrency))
			{
				if (!__ProcessConcurrency(false))
				{
					lAnswer = false;
				}
			}
			if (RT.Empty(lSelectAreaActive))
			{
				solreTor_bServer.Functions.bdbRestoreSelect(dwSelect);
			}
			return lAnswer;
		}

		[ClipperCallingConvention(new string[] { "iRecNo", "lSelectAreaActive", "lProcessConcurrency" })]
		public virtual __Usual RecordFilterGoTo(params __Usual[] args)
		{
			int count = args == null ? 0 : args.Length;
			__Usual iRecNo = count >= 1 ? args[0] : __Usual._NIL;
			__Usual lSelectAreaActive = count >= 2 ? args[1] : __Usual._NIL;
			__Usual lProcessConcurrency = count >= 3 ? args[2] : __Usual._NIL;
			bool lAnswer = false;
			uint dwSelect = 0u;
			int iOrder;
			int iAt = 0;
			if (RT.Empty(lSelectAreaActive))
			{
				RT.VoDbSelect(wWorkArea, out dwSelect);
			}
			if (iRecordFilterMode == DBRFM_EXCLUDE)
			{
				// Exclude mode goes straight to iRecNo without consulting aiRecordFilter.
				lAnswer = RT.VoDbGoto(iRecNo);
			}
			else if (iRecordFilterMode == DBRFM_INCLUDE)
			{
				iOrder = (int)RT.DbOrderInfo(OrderInfoNumber);
				if (iOrder == 0)
				{
					if (!RT.Empty((__Usual)aiRecordFilter))
					{
						// AScan on this plain list of record numbers gives the 1-based position or
						// 0; an empty list leaves iAt at 0.
						iAt = (int)RT.AScan(aiRecordFilter, iRecNo);
					}
					if (iAt > 0)
					{
						lAnswer = RT.VoDbGoto(iRecNo);
					}
					else
					{
						// A record outside the filter is unreachable, so the area moves to EOF and
						// the result is that of Skip(1).
						RT.VoDbGoBottom();
						lAnswer = RT.VoDbSkip(1);
					}
				}
				else
				{
					if (!RT.IsArray(auRecordFilterOrder[iOrder - 1]))
					{
						RecordFilterOrderBuild(iOrder, true);
					}
					if (!RT.Empty(auRecordFilterOrder[iOrder - 1]))
					{
						// Cache rows are {recno, key}, and the match is made on the recno element.
						iAt = (int)RT.AScan((__Array)auRecordFilterOrder[iOrder - 1], new CodeBlock(row => row[0] == iRecNo, "{|auRecord| auRecord[1]=iRecNo}"));
					}
					if (iAt > 0)
					{
						lAnswer = RT.VoDbGoto(iRecNo);
					}
					else
					{
						RT.VoDbGoBottom();
						lAnswer = RT.VoDbSkip(1);
					}
				}
			}
			if (!RT.Empty(lProcessConcurrency))
			{
				if (!__ProcessConcurrency(false))
				{
					lAnswer = false;
				}
			}
			if (RT.Empty(lSelectAreaActive))
			{
				solreTor_bServer.Functions.bdbRestoreSelect(dwSelect);
			}
			return lAnswer;
		}
	}
}
