/*
 * Answers order-information queries for an array-backed server by comparing iInfoType against
 * DbOrder_Info values and a few private codes. Most answers read a row of auOrder, the per-order
 * table indexed by order number minus one, and fall back to a default when the order number is
 * outside 1..iOrderCount. Name, scope and position queries can also change state when a new value
 * is passed. While the query is dispatched, the error block is swapped for one that throws, so
 * runtime errors reach the catch block, which restores the block and reports the error through
 * Error.
 */
using System;
using XSharp;
using XSharp.Internal;
using XSharp.RDD.Enums;
using static XSharp.RT.Functions;
using static solreTor_bServer.Functions;

namespace solreTor.bServer
{
	public partial class bArrayServer : VO.DataServer
	{
		/// <summary>
		/// Private info codes, checked against iInfoType next to the DbOrder_Info values.
		/// </summary>
		private const int InfoUserHandle = 21;
		private const int InfoOrderFlag = 22;
		private const int InfoConditionEmpty = 23;
		private const int InfoFilterOff = 43;
		private const int InfoOrderCount = 44;
		private const int InfoCachedKeyCount = 48;

		/// <summary>
		/// Sent once after a scope change has moved the server to its new top record.
		/// </summary>
		private const int NotifyFileChange = 10;

		#region Methodes
		[ClipperCallingConvention(new string[] { "iInfoType", "uReserved", "iOrderNo", "uValueNew" })]
		public virtual __Usual OrderInfo(params __Usual[] args)
		{
			// Arguments arrive by position, following the calling-convention names, and missing
			// ones become NIL. args[1] (uReserved) is never read.
			int pCount = args == null ? 0 : args.Length;
			__Usual iInfoType = pCount < 1 ? __Usual._NIL : args[0];
			__Usual iOrderNo = pCount < 3 ? __Usual._NIL : args[2];
			__Usual uValueNew = pCount < 4 ? __Usual._NIL : args[3];
			__Usual uRetVal = __Usual._NIL;
			__Usual uOldErrorBlock;
			__Usual uErrorValue;
			try
			{
				// An empty order number, NIL or 0, means the active order.
				if (Empty(iOrderNo))
				{
					iOrderNo = this.iOrderNo;
				}
				lErrorFlag = false;

				// Errors raised through the error block become WrappedException here. The old
				// block is restored on both the success path and the catch path.
				uOldErrorBlock = ErrorBlock(new BreakErrorBlock());
				try
				{
					if (iInfoType == InfoOrderCount)
					{
						uRetVal = iOrderCount;
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_NUMBER)		// Return order number of current tag
					{
						uRetVal = this.iOrderNo;
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_KEYCOUNT)
					{
						// An order number outside 1..iOrderCount, such as natural order 0, reports
						// iLastRec.
						if (!Between(iOrderNo, 1, iOrderCount))
						{
							uRetVal = iLastRec;
						}
						else
						{
							// Old Version without filter support
							if (oSelection == null)
							{
								// With no top or bottom scope set, the cached key count is
								// returned. Otherwise the count is measured by moving between the
								// scoped ends.
								if (IsNil(auOrder[(int)iOrderNo - 1, BASOI_SCOPETOP - 1]) && IsNil(auOrder[(int)iOrderNo - 1, BASOI_SCOPEBOTTOM - 1]))
								{
									uRetVal = auOrder[(int)iOrderNo - 1, BASOI_KEYCOUNT - 1];
								}
								else
								{
									uRetVal = 0;

									// The record is saved, and the requested order is made active
									// so that __GoTop and __GoBottom follow its scopes. Example:
									// top at key position 4 and bottom at 9 gives 9 - 4 + 1 = 6.
									__Usual uRecBackUp = RecordSave();
									uint iCurrentOrderNo = this.iOrderNo;
									this.iOrderNo = (uint)iOrderNo;

									__GoTop();

									if (!EoF)
									{
										// Order 0 counts as empty in the recursive call, so it
										// resolves to this.iOrderNo, which here is the temporarily
										// selected order.
										int nMin = (int)OrderInfo((int)DbOrder_Info.DBOI_POSITION, __Usual._NIL, 0);

										__GoBottom();

										int nMax = (int)OrderInfo((int)DbOrder_Info.DBOI_POSITION, __Usual._NIL, 0);

										// If the bottom position comes before the top position,
										// the count stays 0.
										if (nMin <= nMax)
										{
											uRetVal = Max(0, nMax - nMin + 1);
										}
									}

									this.iOrderNo = iCurrentOrderNo;
									RecordRestore(uRecBackUp);
								}
							}
							// New version with filter support
							else
							{
								// The count covers the keys that match SelectionValue. The first
								// seek finds the first match and the second finds the last one,
								// and both positions are read in the active order.
								uRetVal = 0;

								__Usual uRecBackUp = RecordSave();

								// If no key matches, the result stays 0.
								if (__Seek(oSelection.SelectionValue, true))
								{
									int nMin = (int)OrderInfo((int)DbOrder_Info.DBOI_POSITION, __Usual._NIL, 0);

									__Seek(oSelection.SelectionValue, false, true);

									int nMax = (int)OrderInfo((int)DbOrder_Info.DBOI_POSITION, __Usual._NIL, 0);

									if (nMin <= nMax)
									{
										uRetVal = Max(0, nMax - nMin + 1);
									}
								}
								RecordRestore(uRecBackUp);
							}
						}
					}
					else if (iInfoType == InfoCachedKeyCount)
					{
						// Unlike DBOI_KEYCOUNT, this always returns the cached count and ignores
						// any scopes.
						if (!Between(iOrderNo, 1, iOrderCount))
						{
							uRetVal = iLastRec;
						}
						else
						{
							uRetVal = auOrder[(int)iOrderNo - 1, BASOI_KEYCOUNT - 1];
						}
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_POSITION)
					{
						if (!Between(iOrderNo, 1, iOrderCount))
						{
							uRetVal = iRecNo;
						}
						else
						{
							// The active order reads its cached key number. Other orders map the
							// current record through OrderKeyNoToRecord.
							if (iOrderNo == this.iOrderNo)
							{
								uRetVal = auOrder[(int)iOrderNo - 1, BASOI_KEYNO - 1];
							}
							else
							{
								uRetVal = OrderKeyNoToRecord(iOrderNo, iRecNo);
							}

							// The result is the position before the move. A numeric new value then
							// jumps to that key position, but only for the active order.
							if (IsNumeric(uValueNew) && iOrderNo == this.iOrderNo)
							{
								OrderKeyGoTo(uValueNew);
							}
						}
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_RECNO)
					{
						uRetVal = iRecNo;
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_EXPRESSION)
					{
						if (!Between(iOrderNo, 1, iOrderCount))
						{
							uRetVal = "";
						}
						else
						{
							uRetVal = auOrder[(int)iOrderNo - 1, BASOI_EXPRESSION - 1];
						}
					}
					else if (iInfoType == InfoConditionEmpty)
					{
						if (!Between(iOrderNo, 1, iOrderCount))
						{
							uRetVal = false;
						}
						else
						{
							// True when the order has no condition block.
							uRetVal = Empty(auOrder[(int)iOrderNo - 1, BASOI_CONDITIONBLOCK - 1]);
						}
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_CONDITION)
					{
						if (!Between(iOrderNo, 1, iOrderCount))
						{
							uRetVal = "";
						}
						else
						{
							uRetVal = auOrder[(int)iOrderNo - 1, BASOI_CONDITION - 1];
						}
					}
					else if (iInfoType == InfoOrderFlag)
					{
						if (!Between(iOrderNo, 1, iOrderCount))
						{
							uRetVal = false;
						}
						else
						{
							uRetVal = auOrder[(int)iOrderNo - 1, BASOI_DESCEND - 1];
						}
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_KEYTYPE)
					{
						uRetVal = "U";
						if (Between(iOrderNo, 1, iOrderCount))
						{
							// The key expression is evaluated against the current record, and its
							// type letter is returned.
							uRetVal = ValType(XSharp.RT.Functions.Eval(auOrder[(int)iOrderNo - 1, BASOI_EXPRESSIONBLOCK - 1], this));
						}
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_KEYSIZE)
					{
						uRetVal = 0;
						if (Between(iOrderNo, 1, iOrderCount))
						{
							__Usual uKey = XSharp.RT.Functions.Eval(auOrder[(int)iOrderNo - 1, BASOI_EXPRESSIONBLOCK - 1], this);
							if (IsString(uKey))
							{
								// Strings give their length, dates 8, logicals 1, and numerics the
								// width of their Str output.
								uRetVal = (uint)(((string)uKey)?.Length ?? 0);
							}
							else if (IsDate(uKey))
							{
								uRetVal = 8;
							}
							else if (IsLogic(uKey))
							{
								uRetVal = 1;
							}
							else if (IsNumeric(uKey))
							{
								uRetVal = (uint)(Str(uKey)?.Length ?? 0);
							}
						}
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_KEYDEC)
					{
						uRetVal = 0;
						if (Between(iOrderNo, 1, iOrderCount))
						{
							__Usual uKey = XSharp.RT.Functions.Eval(auOrder[(int)iOrderNo - 1, BASOI_EXPRESSIONBLOCK - 1], this);
							if (IsNumeric(uKey))
							{
								uKey = Str(uKey);
								// RAt returns the 1-based position of the last decimal separator,
								// or 0 if there is none. Example: "   12.50" has length 8 and the
								// separator at 6, giving 2 decimals.
								uint nDecimalPos = XSharp.Core.Functions.RAt(XSharp.Core.Functions.Chr(XSharp.Core.Functions.SetDecimalSep()), (string)uKey);
								if (nDecimalPos != 0)
								{
									uRetVal = (uint)(((string)uKey)?.Length ?? 0) - nDecimalPos;
								}
							}
						}
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_KEYVAL)			// Get Key Value
					{
						if (Between(iOrderNo, 1, iOrderCount))
						{
							uRetVal = XSharp.RT.Functions.Eval(auOrder[(int)iOrderNo - 1, BASOI_EXPRESSIONBLOCK - 1], this);
						}
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_NAME)
					{
						uRetVal = "";
						if (Between(iOrderNo, 1, iOrderCount))
						{
							// The old name is returned, and a string new value renames the order.
							uRetVal = auOrder[(int)iOrderNo - 1, BASOI_NAME - 1];

							if (IsString(uValueNew))
							{
								auOrder[(int)iOrderNo - 1, BASOI_NAME - 1] = uValueNew;
							}
						}
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_SCOPETOP)
					{
						if (Between(iOrderNo, 1, iOrderCount))
						{
							uRetVal = auOrder[(int)iOrderNo - 1, BASOI_SCOPETOP - 1];

							// Any fourth argument, even NIL, sets the scope, and the previous
							// scope is returned. The change happens only if Notify approves the
							// move. The steps are: commit, store the scope, move to the top with
							// notifications suspended, then send one file-change notice.
							if (pCount >= 4)
							{
								if (Notify(NotifyIntentToMove))
								{
									Commit();
									auOrder[(int)iOrderNo - 1, BASOI_SCOPETOP - 1] = uValueNew;
									SuspendNotification();
									__GoTop();
									ResetNotification();
									Notify(NotifyFileChange);
								}
							}
						}
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_SCOPETOPCLEAR)
					{
						// Passing all four arguments makes pCount reach 4 in the recursive call,
						// so NIL is stored as the new scope.
						uRetVal = OrderInfo((int)DbOrder_Info.DBOI_SCOPETOP, __Usual._NIL, iOrderNo, __Usual._NIL);
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_SCOPEBOTTOM)
					{
						if (Between(iOrderNo, 1, iOrderCount))
						{
							uRetVal = auOrder[(int)iOrderNo - 1, BASOI_SCOPEBOTTOM - 1];

							if (pCount >= 4)
							{
								if (Notify(NotifyIntentToMove))
								{
									Commit();
									auOrder[(int)iOrderNo - 1, BASOI_SCOPEBOTTOM - 1] = uValueNew;
									SuspendNotification();
									// Setting the bottom scope also repositions to the top.
									__GoTop();
									ResetNotification();
									Notify(NotifyFileChange);
								}
							}
						}
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_SCOPEBOTTOMCLEAR)
					{
						uRetVal = OrderInfo((int)DbOrder_Info.DBOI_SCOPEBOTTOM, __Usual._NIL, iOrderNo, __Usual._NIL);
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_CUSTOM)
					{
						// These info types get fixed default answers.
						uRetVal = false;
					}
					else if (iInfoType == InfoUserHandle)
					{
						uRetVal = (__Usual)IntPtr.Zero;
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_FULLPATH)
					{
						uRetVal = "";
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_HPLOCKING)
					{
						uRetVal = false;
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_BAGEXT)
					{
						uRetVal = "";
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_BAGNAME)
					{
						uRetVal = "";
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_LOCKOFFSET)
					{
						uRetVal = 0;
					}
					else if (iInfoType == (int)DbOrder_Info.DBOI_SETCODEBLOCK)
					{
						if (!Between(iOrderNo, 1, iOrderCount))
						{
							uRetVal = __Usual._NIL;
						}
						else
						{
							uRetVal = auOrder[(int)iOrderNo - 1, BASOI_EXPRESSIONBLOCK - 1];
						}
					}
					else if (iInfoType == InfoFilterOff)
					{
						uRetVal = false;
					}

					// Restores the caller's error block after a successful dispatch.
					ErrorBlock((Codeblock)__Usual.ToObject(uOldErrorBlock));
				}
				catch (Exception exc)
				{
					// A WrappedException carries the value that was handed to the error block. An
					// XSharp.Error is used as it is, and any other exception is wrapped.
					if (exc is WrappedException)
					{
						uErrorValue = new __Usual(((WrappedException)exc).Value);
					}
					else if (exc is XSharp.Error)
					{
						uErrorValue = new __Usual((object)exc);
					}
					else
					{
						uErrorValue = new __Usual((object)XSharp.Error.WrapRawException(exc));
					}
					ErrorBlock((Codeblock)__Usual.ToObject(uOldErrorBlock));
					__CreateErrorInfo(uErrorValue);
					// Reported under the ORDERINFO symbol. If Error returns, uRetVal holds
					// whatever was assigned before the failure.
					Error(uErrorValue, new __Symbol("ORDERINFO"));
				}
			}
			finally
			{
				// The resolved order number is written back into the caller's array, so an empty
				// argument comes back as the active order.
				if (pCount >= 3)
				{
					args[2] = iOrderNo;
				}
			}

			return uRetVal;
		}
		#endregion

		/// <summary>
		/// A one-parameter codeblock whose evaluation throws its first argument wrapped in
		/// WrappedException. This turns an error-block call into an exception.
		/// </summary>
		private sealed class BreakErrorBlock : Codeblock
		{
			public BreakErrorBlock() : base(1)
			{
			}

			public override __Usual Eval(params __Usual[] args)
			{
				throw new WrappedException(args != null && args.Length > 0 ? args[0] : __Usual._NIL);
			}
		}
	}
}
