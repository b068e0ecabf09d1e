using System;
using XSharp;

namespace solreTor.bServer {
	public partial class bArrayServer {
		#region Methods
		public virtual __Usual __GoTop(params __Usual[] o) {
			if (iOrderNo == 0) {
				iRecNo = 1;
				if (iLastRec == 0) {
					AtBof = true;
					AtEof = true;
				} else {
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
			} else {
				if (auOrder[(int)iOrderNo - 1, 6] == 0) {
					auOrder[(int)iOrderNo - 1, 5] = 1;
					iRecNo = (int)iLastRec + 1;
					AtBof = true;
					AtEof = true;
				} else {
					if (auOrder[(int)iOrderNo - 1, 9] != __Usual._NIL) {
						__Seek(auOrder[(int)iOrderNo - 1, 9], true);
					} else {
						auOrder[(int)iOrderNo - 1, 5] = 1;
						iRecNo = (int)auOrder[(int)iOrderNo - 1, 7, 0, 0];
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
			__Usual __uForBlock, __uWhileBlock;
			uint __uScope = 0;
			var lLogicallyScoped = false;
			if (XSharp.RT.Functions.IsNil(uForBlock)) {
				__uForBlock = new __Usual(new CodeBlock2(() => true, "{|| True}"));
			} else if (XSharp.RT.Functions.IsString(uForBlock)) {
				__uForBlock = XSharp.RT.Functions.Evaluate("{|Server|" + (string)uForBlock + "}");
			} else {
				__uForBlock = uForBlock;
			}
			if (XSharp.RT.Functions.IsNil(uWhileBlock)) {
				__uWhileBlock = new __Usual(new CodeBlock2(() => true, "{|| True}"));
			} else {
				lLogicallyScoped = true;
				if (XSharp.RT.Functions.IsString(uWhileBlock)) {
					__uWhileBlock = XSharp.RT.Functions.Evaluate("{|Server|" + (string)uWhileBlock + "}");
				} else {
					__uWhileBlock = uWhileBlock;
				}
			}
			if (!XSharp.RT.Functions.IsNil(uScope)) {
				if (XSharp.RT.Functions.IsNumeric(uScope)) {
					__uScope = (uint)uScope;
				} else {
					lLogicallyScoped = (bool)uScope;
				}
			}
			if (lLogicallyScoped) {
				__Skip(1);
			}
			__Eval(new __Usual(new CodeBlock2(() => true, "{|| True}")), __uForBlock, __uWhileBlock, __uScope, lLogicallyScoped, true, false);
			if (!(bool)EoF && (bool)XSharp.RT.Functions.Eval(__uWhileBlock, new __Usual(this)) && (bool)XSharp.RT.Functions.Eval(__uForBlock, new __Usual(this))) {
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
			bool lBreak = false;

			try {
				if (iOrderNo == 0) {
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
				var lNoDeleted = (bool)IsDeletedInScope();
				var lAscending = (bool)auOrder[(int)iOrderNo - 1, 4];		// is Asc or Desc
				var uSeekSkipL = auOrder[(int)iOrderNo - 1, 9];				// Lower Limit
				var uSeekSkipU = auOrder[(int)iOrderNo - 1, 10];			// Upper Limit
				var iOldRecNo = (int)iLastRec + 1;
				var iOrderLast = (int)auOrder[(int)iOrderNo - 1, 6];		// last Rec in Index

				int i;
				for (i = 1; i <= iOrderLast; i++) {
					iRecNo = (int)auOrder[(int)iOrderNo - 1, 7, i - 1, 0];		// iRecNo per Index
					if (!(bool)alDeleted[iRecNo - 1] || lNoDeleted) {
						var uRecordValue = auOrder[(int)iOrderNo - 1, 7, i - 1, 1];	// key value for this rec
						if (uSeekSkipL != __Usual._NIL && uSeekSkipL > uRecordValue) {
							lBreak = false;
						} else if (uSeekSkipU != __Usual._NIL && uRecordValue > uSeekSkipU) {
							if ((bool)uLast && lFound) {
								iRecNo = iOldRecNo;
							} else if (!(bool)uSoft || !lBreak) {
								iRecNo = (int)iLastRec + 1;
							}
							break;
						} else {
							lBreak = true;
						}
						if (lBreak) {
							if (!XSharp.RT.Functions.Empty(uFilter)) {
								__UpdateRelations(RddSymbols._synchronize);
							}
							if (XSharp.RT.Functions.Empty(uFilter) || (bool)XSharp.RT.Functions.Eval(uFilter, new __Usual(this), auFilterArg[0], auFilterArg[1], auFilterArg[2], auFilterArg[3], auFilterArg[4])) {		// Filter
								if (__Usual.__InexactEquals(uRecordValue, uValue)) {
									lFound = true;
									iOldRecNo = iRecNo;
									if (!(bool)uLast || i == iOrderLast) {
										break;
									}
								} else if (!lAscending && uRecordValue > uValue) {
									if ((bool)uLast && lFound) {
										iRecNo = iOldRecNo;
									} else if (!(bool)uSoft) {
										iRecNo = (int)iLastRec + 1;
									}
									break;
								} else if (lAscending && uRecordValue < uValue) {
									if ((bool)uLast && lFound) {
										iRecNo = iOldRecNo;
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
					iRecNo = (bool)uLast && lFound ? iOldRecNo : (int)iLastRec + 1;
				}
				auOrder[(int)iOrderNo - 1, 5] = OrderKeyNoToRecord(iOrderNo, iRecNo);
				if (auOrder[(int)iOrderNo - 1, 5] == 0) {							// Eof, _BOF
					auOrder[(int)iOrderNo - 1, 5] = auOrder[(int)iOrderNo - 1, 6] + 1;
					iRecNo = (int)iLastRec + 1;
					AtEof = true;
				}
				return lFound;
			} finally {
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
