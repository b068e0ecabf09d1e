/*
 * Moves a record cursor over an in-memory table, either by record number or through the active
 * order's sorted key list in auOrder. Going to top picks record 1 or the order's first key, then
 * calls __Skip(1) when that record is deleted while deletions are out of scope, or fails the
 * filter block. Seeking walks the key list from its start, honouring top and bottom scope,
 * deletion and the filter. It stops on a match, a soft-seek neighbour, or the past-end record
 * iLastRec + 1. Locating turns its arguments into for and while blocks, hands them to __Eval, then
 * re-tests the record it stops on.
 */
using XSharp;
using static XSharp.RT.Functions;
using static solreTor_bServer.Functions;

namespace solreTor.bServer {
	public partial class bArrayServer {
		#region Methods
		/// <summary>
		/// With no order and an empty table (iLastRec 0), both BOF and EOF are set while iRecNo
		/// stays 1.
		/// </summary>
		public virtual __Usual __GoTop(params __Usual[] o) {
			if (iOrderNo == 0) {
				iRecNo = 1;
				if (iLastRec == 0) {
					AtBof = true;
					AtEof = true;
				} else {
					AtBof = false;
					AtEof = false;
					// The filter is tested only when the record was not already skipped for
					// deletion, so each branch calls __Skip at most once.
					if (!(bool)IsDeletedInScope() && (bool)alDeleted[iRecNo - 1]) {
						__Skip(1);
					} else {
						if (!XSharp.RT.Functions.Empty(uFilter)) {
							// __UpdateRelations runs before the filter block, so the block is
							// evaluated after relations are synchronized for this record.
							__UpdateRelations(RddSymbols._synchronize);
							if (!(bool)XSharp.RT.Functions.Eval(uFilter, new __Usual(this), auFilterArg[0], auFilterArg[1], auFilterArg[2], auFilterArg[3], auFilterArg[4])) {
								__Skip(1);
							}
						}
					}
				}
			} else {
				// An order with no keys sets key number 1 and a past-end record, e.g. iLastRec 10
				// gives iRecNo 11.
				if (auOrder[(int)iOrderNo - 1, BASOI_KEYCOUNT - 1] == 0) {
					auOrder[(int)iOrderNo - 1, BASOI_KEYNO - 1] = 1;
					iRecNo = (int)iLastRec + 1;
					AtBof = true;
					AtEof = true;
				} else {
					// A top scope is reached by a soft seek on the scope value, which also sets
					// the key number and the BOF and EOF flags.
					if (auOrder[(int)iOrderNo - 1, BASOI_SCOPETOP - 1] != __Usual._NIL) {
						__Seek(auOrder[(int)iOrderNo - 1, BASOI_SCOPETOP - 1], true);
					} else {
						auOrder[(int)iOrderNo - 1, BASOI_KEYNO - 1] = 1;
						iRecNo = (int)auOrder[(int)iOrderNo - 1, BASOI_KEYLIST - 1, 0, BASOI_KEYLIST_RECNO - 1];
						AtBof = false;
						AtEof = false;
						if (!(bool)IsDeletedInScope() && (bool)alDeleted[iRecNo - 1]) {
							__Skip(1);
						} else {
							if (!XSharp.RT.Functions.Empty(uFilter)) {
								__UpdateRelations(RddSymbols._synchronize);
								if (!(bool)XSharp.RT.Functions.Eval(uFilter, new __Usual(this), auFilterArg[0], auFilterArg[1], auFilterArg[2], auFilterArg[3], auFilterArg[4])) {
									__Skip(1);
								}
							}
						}
					}
				}
			}
			return true;
		}

		public virtual __Usual __Locate(params __Usual[] o) {
			var nArgs = o == null ? 0 : o.Length;							// nr of args
			var uForBlock = nArgs>=1 ? o[0] : __Usual._NIL;					// %1, expression, block to evalutate for matching each record
			var uWhileBlock = nArgs>=2 ? o[1] : __Usual._NIL;				// %2, expression, block to evalutate while processing records
			var uScope = nArgs>=3 ? o[2] : __Usual._NIL;					// +3, integer,scope
			var lReturn = false;
			__Usual cbFor, cbWhile;
			uint dwNext = 0;
			var lLogicallyScoped = false;
			if (XSharp.RT.Functions.IsNil(uForBlock)) {
				cbFor = new CodeBlock2(() => true, "{|| True}");
			} else if (XSharp.RT.Functions.IsString(uForBlock)) {
				// A string expression becomes a one-parameter block, e.g. "Age > 30" becomes
				// "{|Server|Age > 30}".
				cbFor = Evaluate("{|Server|" + (string)uForBlock + "}");
			} else {
				cbFor = uForBlock;
			}
			if (XSharp.RT.Functions.IsNil(uWhileBlock)) {
				cbWhile = new CodeBlock2(() => true, "{|| True}");
			} else {
				lLogicallyScoped = true;
				if (XSharp.RT.Functions.IsString(uWhileBlock)) {
					cbWhile = Evaluate("{|Server|" + (string)uWhileBlock + "}");
				} else {
					cbWhile = uWhileBlock;
				}
			}
			// A numeric scope is a NEXT count. Any other value is cast to bool and replaces the
			// flag, so false cancels the scoping turned on by a while block.
			if (!XSharp.RT.Functions.IsNil(uScope)) {
				if (XSharp.RT.Functions.IsNumeric(uScope)) {
					dwNext = (uint)uScope;
				} else {
					lLogicallyScoped = (bool)uScope;
				}
			}
			// A scoped search starts from the record after the current one.
			if (lLogicallyScoped) {
				__Skip(1);
			}
			__Eval(new CodeBlock2(() => true, "{|| True}"), cbFor, cbWhile, dwNext, lLogicallyScoped, true, false);
			// The search succeeds only when __Eval stops before EOF on a record where both the
			// while and the for block still hold.
			if (!(bool)EoF && (bool)XSharp.RT.Functions.Eval(cbWhile, this) && (bool)XSharp.RT.Functions.Eval(cbFor, this)) {
				lReturn = true;
			}
			return lReturn;
		}

		public virtual __Usual __NotifyBufferFlush(params __Usual[] o) {
			return new __Usual(this);
		}

		public virtual __Usual __Seek(params __Usual[] o) {
			var nArgs = o == null ? 0 : o.Length;					// nr of params
			var uValue = nArgs>=1 ? o[0] : __Usual._NIL;			// %1, keyvalue
			var uSoft = nArgs>=2 ? o[1] : __Usual._NIL;				// %2, softseek
			var uLast = nArgs>=3 ? o[2] : __Usual._NIL;				// +3, last
			bool lFound = false;
			bool lInScope = false;

			try {
				if (iOrderNo == 0) {
					// Returns without moving, but the finally block still writes back the soft and
					// last arguments.
					return false;										// No active order, unable to seek
				}
				if (XSharp.RT.Functions.IsNil(uSoft)) {
					uSoft = XSharp.Core.Functions.SetSoftSeek();		// old behaviour
				}
				if (XSharp.RT.Functions.IsNil(uLast)) {
					uLast = false;
				}
				AtBof = false;
				AtEof = false;
				var lDeletedInScope = (bool)IsDeletedInScope();
				var lDescend = (bool)auOrder[(int)iOrderNo - 1, BASOI_DESCEND - 1];		// descending order
				var uScopeTop = auOrder[(int)iOrderNo - 1, BASOI_SCOPETOP - 1];				// Lower Limit
				var uScopeBottom = auOrder[(int)iOrderNo - 1, BASOI_SCOPEBOTTOM - 1];			// Upper Limit
				// Stays past-end until a key matches.
				var iFoundRecNo = iLastRec + 1;
				var iOrderLast = (int)auOrder[(int)iOrderNo - 1, BASOI_KEYCOUNT - 1];		// last Rec in Index

				int i;
				for (i = 1; i <= iOrderLast; i++) {
					iRecNo = (int)auOrder[(int)iOrderNo - 1, BASOI_KEYLIST - 1, i - 1, BASOI_KEYLIST_RECNO - 1];		// iRecNo per Index
					if (!(bool)alDeleted[iRecNo - 1] || lDeletedInScope) {
						var uRecordValue = auOrder[(int)iOrderNo - 1, BASOI_KEYLIST - 1, i - 1, BASOI_KEYLIST_VALUE - 1];	// key value for this rec
						// Keys below the top scope are passed over, and the first key above the
						// bottom scope ends the walk.
						if (uScopeTop != __Usual._NIL && uScopeTop > uRecordValue) {
							lInScope = false;
						} else if (uScopeBottom != __Usual._NIL && uRecordValue > uScopeBottom) {
							if ((bool)uLast && lFound) {
								iRecNo = iFoundRecNo;
							} else if (!(bool)uSoft || !lInScope) {
								iRecNo = (int)iLastRec + 1;
							}
							break;
						} else {
							lInScope = true;
						}
						if (lInScope) {
							if (!XSharp.RT.Functions.Empty(uFilter)) {
								__UpdateRelations(RddSymbols._synchronize);
							}
							if (XSharp.RT.Functions.Empty(uFilter) || (bool)XSharp.RT.Functions.Eval(uFilter, new __Usual(this), auFilterArg[0], auFilterArg[1], auFilterArg[2], auFilterArg[3], auFilterArg[4])) {		// Filter
								// With last set, the walk continues past equal keys. For example,
								// keys A,B,B,C seeking B stop at C and return the record of the
								// second B.
								if (__Usual.__InexactEquals(uRecordValue, uValue)) {
									lFound = true;
									iFoundRecNo = iRecNo;
									if (!(bool)uLast || i == iOrderLast) {
										break;
									}
								} else if (!lDescend && uRecordValue > uValue) {
									if ((bool)uLast && lFound) {
										iRecNo = iFoundRecNo;
									} else if (!(bool)uSoft) {
										iRecNo = (int)iLastRec + 1;
									}
									break;
								} else if (lDescend && uRecordValue < uValue) {
									if ((bool)uLast && lFound) {
										iRecNo = iFoundRecNo;
									} else if (!(bool)uSoft) {
										iRecNo = (int)iLastRec + 1;
									}
									break;
								}
							}
						}
					}
				}
				if (i > iOrderLast) {  // not found
					iRecNo = (bool)uLast && lFound ? iFoundRecNo : iLastRec + 1;
				}
				// The key number is recomputed from the record. A result of 0 means EOF, so it
				// becomes the key count + 1.
				auOrder[(int)iOrderNo - 1, BASOI_KEYNO - 1] = OrderKeyNoToRecord(iOrderNo, iRecNo);
				if (auOrder[(int)iOrderNo - 1, BASOI_KEYNO - 1] == 0) {							// Eof, _BOF
					auOrder[(int)iOrderNo - 1, BASOI_KEYNO - 1] = auOrder[(int)iOrderNo - 1, BASOI_KEYCOUNT - 1] + 1;
					iRecNo = (int)iLastRec + 1;
					AtEof = true;
				}
				return lFound;
			} finally {
				// The resolved soft and last values are written back into the caller's argument
				// array.
				if (nArgs >=2) {							// Soft is var
					o[1] = uSoft;
					if (nArgs >= 3) {
						o[2] = uLast;
					}
				}
			}
		}

		#endregion

	}
}
