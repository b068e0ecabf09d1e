/*
 * Copies selected fields of this server's records into a fixed-width text file, a delimited text
 * file or a DBF table, depending on symFormat. Field IDs are first resolved to a list of index,
 * type, length and decimals, keeping only C, D, L and N fields, plus M fields when the target is
 * DBF. The chosen records are then walked from the current or top record under the scope, While
 * and For rules. Notifications and the record position are saved first and restored afterward. A
 * temporary error block turns runtime errors into exceptions that end the copy with a false
 * result.
 */
#pragma warning disable 108
using System;
using XSharp;
using XSharp.Internal;
using VO;
using Rt = XSharp.RT.Functions;
using Core = XSharp.Core.Functions;

namespace solreTor.bServer
{
	public partial class bArrayServer : DataServer
	{
		private static readonly __Symbol symDbf = new __Symbol("DBF");
		private static readonly __Symbol symSdf = new __Symbol("SDF");
		private static readonly __Symbol symDelimited = new __Symbol("DELIMITED");
		private static readonly __Symbol symNone = new __Symbol("NONE");
		private static readonly __Symbol symSimple = new __Symbol("SIMPLE");
		private static readonly __Symbol symDouble = new __Symbol("DOUBLE");
		private static readonly __Symbol symCopyStructure = new __Symbol("COPYSTRUCTURE");
		private static readonly __Symbol symCopyToFile = new __Symbol("COPYTOFILE");

		/// <summary>
		/// Wraps a one-argument delegate as a codeblock, passing NIL when Eval gets no arguments
		/// and returning the given source text from ToString.
		/// </summary>
		private sealed class UsualBlock : Codeblock
		{
			private readonly Func<__Usual, __Usual> body;
			private readonly string source;

			public UsualBlock(Func<__Usual, __Usual> body, string source) : base(1)
			{
				this.body = body;
				this.source = source;
			}

			public override __Usual Eval(params __Usual[] args)
			{
				return body(args != null && args.Length > 0 ? args[0] : __Usual._NIL);
			}

			public override string ToString()
			{
				return source;
			}
		}

		/// <summary>
		/// Arguments are positional and any may be missing or NIL; the method returns true on
		/// success and false when any step fails.
		/// </summary>
		[ClipperCallingConvention(new string[] { "uTarget", "auFieldID", "uForCondition", "uWhileCondition", "uScope", "symFormat", "cDelimiter", "symTextBlockFormat", "cDriver", "acRDD" })]
		public virtual __Usual CopyToFile(params __Usual[] o)
		{
			int nArgs = o == null ? 0 : o.Length;
			__Usual uTarget = nArgs >= 1 ? o[0] : __Usual._NIL;
			__Usual auFieldID = nArgs >= 2 ? o[1] : __Usual._NIL;
			__Usual uForCondition = nArgs >= 3 ? o[2] : __Usual._NIL;
			__Usual uWhileCondition = nArgs >= 4 ? o[3] : __Usual._NIL;
			__Usual uScope = nArgs >= 5 ? o[4] : __Usual._NIL;
			__Usual symFormat = nArgs >= 6 ? o[5] : __Usual._NIL;
			__Usual cDelimiter = nArgs >= 7 ? o[6] : __Usual._NIL;
			__Usual symTextBlockFormat = nArgs >= 8 ? o[7] : __Usual._NIL;
			__Usual cDriver = nArgs >= 9 ? o[8] : __Usual._NIL;
			__Usual acRDD = nArgs >= 10 ? o[9] : __Usual._NIL;

			IntPtr ptrHandle = IntPtr.Zero;
			object oServer = null;
			uint dwScope = 0;
			uint iField = 0;
			bool lOk;
			__Usual oErrorBlock;
			__Usual oErrorInfo;
			__Usual uArea;
			FileSpec oFileSpec;
			DataField oDataField;
			FieldSpec oFieldSpec;
			string cTextDelimiter;
			__Array aServerFields;
			uint dwFieldCount;
			__Array auFields;
			string cValue;
			__Usual xValue;
			__Usual cType;
			bool lDeleted;
			bool lTargetSuspended = false;
			__Usual uRetVal;

			try
			{
				cTextDelimiter = "";
				cValue = "";

				// Paired with the ResetNotification after the copy, so clients are not notified
				// while the loop moves the record pointer.
				SuspendNotification();

				// The saved position is restored by RecordRestore after both success and a caught
				// error, because the copy loop leaves the pointer at EOF or past the scope.
				uArea = RecordSave();

				lErrorFlag = false;

				// The previous error block is kept in oErrorBlock and put back on both paths;
				// meanwhile any runtime error is thrown as a WrappedException carrying the error
				// object, which the catch below unwraps.
				oErrorBlock = Rt.ErrorBlock(new CodeBlock(oError => throw new WrappedException(__Usual.ToObject(oError)), "{|oError| _Break(oError)}"));

				try
				{
					if (Rt.IsString(uForCondition))
					{
						// A string condition becomes a block whose parameter is named Server; each
						// loop below evaluates it with this server as the argument.
						uForCondition = Rt.Evaluate("{|Server| " + (string)uForCondition + "}");
					}

					if (Rt.IsString(uWhileCondition))
					{
						uWhileCondition = Rt.Evaluate("{|Server| " + (string)uWhileCondition + "}");
					}

					if (Rt.IsNil(uScope))
					{
						uScope = false;
					}

					if (Rt.IsNil(auFieldID))
					{
						// With no field list, every field is copied: AEvalA stores the block's
						// result into each element, so with FCount 3 the list becomes {1, 2, 3}.
						auFieldID = Rt.ArrayCreate((uint)FCount);

						iField = 0;
						Rt.AEvalA((__Array)__Usual.ToObject(auFieldID), new CodeBlock(x => { iField += 1; return iField; }, "{|x| iField += 1, iField}"));
					}

					aServerFields = new __Array(new __Usual[0]);

					__Array aFieldIDs = (__Array)__Usual.ToObject(auFieldID);
					uint nFieldIDs = Rt.ALen(aFieldIDs);

					for (uint i = 1; i <= nFieldIDs; i++)
					{
						__Usual uFieldID = aFieldIDs[(int)i - 1];

						// Numbers outside 1 to FCount, unknown types and names that resolve to
						// position 0 all leave iField at 0, and that entry is skipped.
						if (Rt.IsNumeric(uFieldID) && uFieldID > 0 && uFieldID <= FCount)
						{
							iField = (uint)uFieldID;
						}
						else if (Rt.IsString(uFieldID))
						{
							iField = (uint)FieldPos(uFieldID);
						}
						else if (Rt.IsSymbol(uFieldID))
						{
							iField = (uint)FieldPos(uFieldID);
						}
						else if (Rt.IsInstanceOfUsual(uFieldID, "DATAFIELD"))
						{
							iField = (uint)FieldPos(Rt.IVarGet(__Usual.ToObject(uFieldID), "Name"));
						}
						else
						{
							iField = 0;
						}

						if (iField != 0)
						{
							oDataField = (DataField)__Usual.ToObject(aDataFields[(int)iField - 1]);
							oFieldSpec = (FieldSpec)__Usual.ToObject(oDataField.FieldSpec);

							// Each kept entry is {field index, type, length, decimals}; the loops
							// below read these by column, and the length and decimals are used
							// only by SDF.
							if (Core.Instr((string)oFieldSpec.ValType, "CDLN") || (__Usual.__InexactEquals(oFieldSpec.ValType, "M") && __Usual.__InexactEquals(symFormat, symDbf)))
							{
								Rt.AAdd(aServerFields, new __Array(new __Usual[] { iField, oFieldSpec.ValType, oFieldSpec.Length, oFieldSpec.Decimals }));
							}
						}
					}

					dwFieldCount = Rt.ALen(aServerFields);

					// Every format other than DBF, NIL included, creates a text file; FCreate2
					// creates the file or truncates an existing one.
					if (__Usual.__InexactNotEquals(symFormat, symDbf))
					{
						if (Rt.IsString(uTarget))
						{
							oFileSpec = new FileSpec(uTarget);
						}
						else
						{
							oFileSpec = (FileSpec)__Usual.ToObject(uTarget);
						}

						ptrHandle = Core.FCreate2((string)oFileSpec.FullPath, Core.FC_NORMAL);

						if (ptrHandle == Core.F_ERROR)
						{
							// Throwing NIL makes the catch skip the error report, so the method
							// just returns false.
							throw new WrappedException(__Usual.ToObject(__Usual._NIL));
						}
					}
					else
					{
						// An open DbServer target receives appended records and stays open; a file
						// name or FileSpec first gets a new table built by CopyStructure from the
						// same field list, which is then opened here and closed at the end.
						if (Rt.IsInstanceOfUsual(uTarget, "DBSERVER"))
						{
							oFileSpec = (FileSpec)__Usual.ToObject(Rt.IVarGet(__Usual.ToObject(uTarget), "FileSpec"));

							oServer = __Usual.ToObject(uTarget);
						}
						else
						{
							if (Rt.IsString(uTarget))
							{
								oFileSpec = new FileSpec(uTarget);
							}
							else
							{
								oFileSpec = (FileSpec)__Usual.ToObject(uTarget);
							}

							if (!(bool)CopyStructure(new __Usual(oFileSpec), auFieldID, cDriver, acRDD))
							{
								throw new WrappedException(__Usual.ToObject(__Usual._NIL));
							}

							oServer = new DbServer(new __Usual(oFileSpec), false, false, cDriver, acRDD);

							if (!(bool)Rt.IVarGet(oServer, "Used"))
							{
								throw new WrappedException(__Usual.ToObject(__Usual._NIL));
							}
						}
					}

					// A number copies that many records from the current one, false rewinds and
					// copies up to RecCount, and true copies up to RecCount from the current
					// record. Any other type leaves the count at 0, so no records are written.
					if (Rt.IsNumeric(uScope))
					{
						dwScope = (uint)uScope;
					}
					else if (__Usual.__InexactEquals(uScope, false))
					{
						GoTop();

						dwScope = (uint)RecCount;
					}
					else if (__Usual.__InexactEquals(uScope, true))
					{
						dwScope = (uint)RecCount;
					}

					if (__Usual.__InexactEquals(symFormat, symSdf))
					{
						// The While block stops the loop at its first false result. Records
						// rejected by the For block are still skipped and still count against the
						// scope.
						while (!(bool)EoF && dwScope > 0 && (Rt.IsNil(uWhileCondition) || (bool)Rt.Eval(uWhileCondition, new __Usual(this))))
						{
							if (Rt.IsNil(uForCondition) || (bool)Rt.Eval(uForCondition, new __Usual(this)))
							{
								iField = 1;

								while (iField <= dwFieldCount)
								{
									xValue = FIELDGET(aServerFields[(int)iField - 1, 0]);
									cType = aServerFields[(int)iField - 1, 1];

									// SDF writes each value at its field width. For example, N
									// with length 8 and 2 decimals turns 3.5 into "    3.50", and
									// C with length 5 pads "ab" to "ab   ". Dates are written as
									// DToS output and logic values as LTOC output. A value whose
									// type does not match its field falls back to AsString.
									if (__Usual.__InexactEquals(cType, "N") && Rt.IsNumeric(xValue))
									{
										cValue = Rt.Str(xValue, aServerFields[(int)iField - 1, 2], aServerFields[(int)iField - 1, 3]);
									}
									else if (__Usual.__InexactEquals(cType, "C") && Rt.IsString(xValue))
									{
										cValue = Rt.PadR(xValue, (int)aServerFields[(int)iField - 1, 2], " ");
									}
									else if (__Usual.__InexactEquals(cType, "D") && Rt.IsDate(xValue))
									{
										cValue = Rt.DToS((__Date)xValue);
									}
									else if (__Usual.__InexactEquals(cType, "L") && Rt.IsLogic(xValue))
									{
										cValue = Core.LTOC((bool)xValue);
									}
									else
									{
										cValue = Rt.AsString(xValue);
									}

									Rt.FWriteText(ptrHandle, cValue);

									iField += 1;
								}

								Rt.FWriteText(ptrHandle, "\r\n");
							}

							Skip(1);

							dwScope -= 1;
						}
					}
					else if (__Usual.__InexactEquals(symFormat, symDelimited))
					{
						// The field separator defaults to a comma. The text quote is empty unless
						// symTextBlockFormat is SIMPLE (') or DOUBLE ("), so a C field "ab  " with
						// SIMPLE and an N field 12 give 'ab',12.
						if (!Rt.IsString(cDelimiter))
						{
							cDelimiter = ",";
						}

						if (!Rt.IsSymbol(symTextBlockFormat))
						{
							cTextDelimiter = "";
						}
						else if (__Usual.__InexactEquals(symTextBlockFormat, symNone))
						{
							cTextDelimiter = "";
						}
						else if (__Usual.__InexactEquals(symTextBlockFormat, symSimple))
						{
							cTextDelimiter = "'";
						}
						else if (__Usual.__InexactEquals(symTextBlockFormat, symDouble))
						{
							cTextDelimiter = "\"";
						}

						while (!(bool)EoF && dwScope > 0 && (Rt.IsNil(uWhileCondition) || (bool)Rt.Eval(uWhileCondition, new __Usual(this))))
						{
							if (Rt.IsNil(uForCondition) || (bool)Rt.Eval(uForCondition, new __Usual(this)))
							{
								iField = 1;

								while (iField <= dwFieldCount)
								{
									xValue = FIELDGET(aServerFields[(int)iField - 1, 0]);
									cType = aServerFields[(int)iField - 1, 1];

									if (__Usual.__InexactEquals(cType, "N") && Rt.IsNumeric(xValue))
									{
										cValue = Rt.NTrim(xValue);
									}
									else if (__Usual.__InexactEquals(cType, "C") && Rt.IsString(xValue))
									{
										cValue = cTextDelimiter + Core.RTrim((string)xValue) + cTextDelimiter;
									}
									else if (__Usual.__InexactEquals(cType, "D") && Rt.IsDate(xValue))
									{
										cValue = Rt.DToS((__Date)xValue);
									}
									else if (__Usual.__InexactEquals(cType, "L") && Rt.IsLogic(xValue))
									{
										cValue = Core.LTOC((bool)xValue);
									}
									else
									{
										cValue = Rt.AsString(xValue);
									}

									// The separator follows every field but the last, and CRLF
									// ends each record.
									Rt.FWriteText(ptrHandle, (__Usual)cValue + (iField >= dwFieldCount ? (__Usual)"" : cDelimiter));

									iField += 1;
								}

								Rt.FWriteText(ptrHandle, "\r\n");
							}

							Skip(1);

							dwScope -= 1;
						}
					}
					else if (__Usual.__InexactEquals(symFormat, symDbf))
					{
						// The flag lets the catch resume the target's notifications if an error
						// breaks the loop.
						Rt.__InternalSend(new __Usual(oServer), "SuspendNotification", new __Usual[0]);
						lTargetSuspended = true;

						auFields = Rt.ArrayCreate(dwFieldCount);

						while (!(bool)EoF && dwScope > 0 && (Rt.IsNil(uWhileCondition) || (bool)Rt.Eval(uWhileCondition, new __Usual(this))))
						{
							if (Rt.IsNil(uForCondition) || (bool)Rt.Eval(uForCondition, new __Usual(this)))
							{
								iField = 1;

								while (iField <= dwFieldCount)
								{
									// All values are read before Append, which keeps this server's
									// record fixed while the target moves to its new record.
									auFields[(int)iField - 1] = FIELDGET(aServerFields[(int)iField - 1, 0]);

									iField += 1;
								}

								lDeleted = (bool)Deleted;

								if ((bool)Rt.__InternalSend(new __Usual(oServer), "Append", new __Usual[0]))
								{
									iField = 1;

									while (iField <= dwFieldCount)
									{
										// Values are put by field symbol rather than position,
										// because the target's field order may differ from this
										// server's.
										Rt.__InternalSend(new __Usual(oServer), "FieldPut", new __Usual[] { FieldSym(aServerFields[(int)iField - 1, 0]), auFields[(int)iField - 1] });

										iField += 1;
									}

									// The deleted mark of the source record is carried over to the
									// appended copy.
									if (lDeleted)
									{
										Rt.__InternalSend(new __Usual(oServer), "Delete", new __Usual[0]);
									}
								}
							}

							Skip(1);

							dwScope -= 1;
						}

						Rt.__InternalSend(new __Usual(oServer), "ResetNotification", new __Usual[0]);
						lTargetSuspended = false;

						// After notifications resume, one file-change notice replaces the
						// per-record notices suppressed during the copy.
						Rt.__InternalSend(new __Usual(oServer), "Notify", new __Usual[] { NotifyFileChange });
					}

					lOk = true;

					Rt.ErrorBlock((Codeblock)__Usual.ToObject(oErrorBlock));
				}
				catch (Exception ex)
				{
					if (ex is WrappedException wrapped)
					{
						oErrorInfo = new __Usual(wrapped.Value);
					}
					else if (ex is XSharp.Error)
					{
						oErrorInfo = new __Usual(ex);
					}
					else
					{
						oErrorInfo = new __Usual(XSharp.Error.WrapRawException(ex));
					}

					if (lTargetSuspended)
					{
						Rt.__InternalSend(new __Usual(oServer), "ResetNotification", new __Usual[0]);
					}

					Rt.ErrorBlock((Codeblock)__Usual.ToObject(oErrorBlock));

					// An error that carries NIL, such as a failed file creation or structure copy,
					// is not reported; others are completed and passed to Error under the
					// COPYTOFILE symbol.
					if (!Rt.Empty(oErrorInfo))
					{
						__CreateErrorInfo(oErrorInfo);

						Error(oErrorInfo, symCopyToFile);
					}

					lOk = false;
				}

				RecordRestore(uArea);

				ResetNotification();

				// Close file
				if (__Usual.__InexactNotEquals(symFormat, symDbf))
				{
					// The text handle is closed here on success and on a caught error alike.
					Core.FClose(ptrHandle);
				}
				else
				{
					// Only a table this method opened itself is closed; a DbServer passed in by
					// the caller stays open.
					if (!Rt.IsInstanceOfUsual(uTarget, "DBSERVER") && !Rt.Empty(new __Usual(oServer)) && (bool)Rt.IVarGet(oServer, "Used"))
					{
						Rt.__InternalSend(new __Usual(oServer), "Close", new __Usual[0]);
					}
				}

				uRetVal = lOk;
			}
			finally
			{
				// Writes the possibly changed locals back into the argument array, such as the
				// filled field list, the compiled blocks, the defaulted scope and the default
				// comma, so the caller sees them.
				if (nArgs >= 2)
				{
					o[1] = auFieldID;
				}

				if (nArgs >= 3)
				{
					o[2] = uForCondition;
				}

				if (nArgs >= 4)
				{
					o[3] = uWhileCondition;
				}

				if (nArgs >= 5)
				{
					o[4] = uScope;
				}

				if (nArgs >= 7)
				{
					o[6] = cDelimiter;
				}
			}

			return uRetVal;
		}
	}
}
