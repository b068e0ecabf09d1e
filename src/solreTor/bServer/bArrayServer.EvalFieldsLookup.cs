/*
 * Provides field access, field writes and record scanning for a data server whose records live in
 * in-memory arrays. Every method that takes a field first resolves it through FieldPos to a
 * 1-based index into aDataFields, where 0 means no match. It then reads that data field's
 * FieldSpec or HyperLabel. Reads take the pending edit buffer auRecord while lRecordChanged is
 * set, the blank record auRecordEmpty at end of file, and otherwise row iRecNo of auData. FIELDPUT
 * fills that buffer and rebuilds order keys. Eval and GetLookupTable wrap __Eval in move
 * notifications and copy normalized arguments back into the caller's array.
 */
namespace solreTor.bServer
{
    using System;
    using System.Reflection;
    using XSharp;
    using XSharp.Internal;
    
    
    /// <summary>
    /// The bArrayServer class.
    /// </summary>
    public partial class bArrayServer : VO.DataServer
    {

        /// <summary>The Eval() method.</summary>
        [ClipperCallingConvention(new string[] { "cbBlock", "uForBlock", "uWhileBlock", "uScope" })]
        public virtual XSharp.__Usual Eval([System.Runtime.CompilerServices.CompilerGenerated()] params XSharp.__Usual[] o)
        {
            // Clipper-style arguments arrive in one params array that may be null or shorter than
            // the parameter list. Each missing slot is read as NIL below, and the other methods in
            // this class unpack their arguments the same way.
            int argCount;
            if ((o == null))
            {
                argCount = 0;
            }
            else
            {
                argCount = o.Length;
            }
            XSharp.__Usual cbBlock;
            if ((argCount < 1))
            {
                cbBlock = XSharp.__Usual._NIL;
            }
            else
            {
                cbBlock = o[0];
            }
            XSharp.__Usual uForBlock;
            if ((argCount < 2))
            {
                uForBlock = XSharp.__Usual._NIL;
            }
            else
            {
                uForBlock = o[1];
            }
            XSharp.__Usual uWhileBlock;
            if ((argCount < 3))
            {
                uWhileBlock = XSharp.__Usual._NIL;
            }
            else
            {
                uWhileBlock = o[2];
            }
            XSharp.__Usual uScope;
            if ((argCount < 4))
            {
                uScope = XSharp.__Usual._NIL;
            }
            else
            {
                uScope = o[3];
            }
            // forBlock and whileBlock keep their default NIL unless given. A scopeCount of 0 with
            // scopeRest false is what __Eval receives when no scope applies.
            XSharp.__Usual forBlock = default(XSharp.__Usual);
            XSharp.__Usual whileBlock = default(XSharp.__Usual);
            uint scopeCount = 0u;
            bool scopeRest = false;
            bool result = false;
            try
            {
                // Nothing is evaluated when a listener refuses the move. The method then returns
                // false and sends no file-change notification.
                if ((bool)(this.Notify(NotifyIntentToMove)))
                {
                    // A string action is macro-compiled into a block that receives the server. For
                    // example, "Server:FieldPut(1, 0)" becomes {|Server| Server:FieldPut(1, 0)}.
                    if (XSharp.RT.Functions.IsString(cbBlock))
                    {
                        cbBlock = XSharp.RT.Functions.Evaluate(((string)(("{|Server| " 
                                        + (cbBlock + "}")))));
                    }
                    // A missing scope becomes the logical false before it is inspected below.
                    if (XSharp.RT.Functions.IsNil(uScope))
                    {
                        uScope = ((XSharp.__Usual)(false));
                    }
                    if (((XSharp.RT.Functions.IsNil(uForBlock) 
                                && (XSharp.RT.Functions.IsNil(uWhileBlock) 
                                    && XSharp.RT.Functions.IsNil(uScope))) 
                                == false))
                    {
                        // For and while conditions accept either a block or a string, which is
                        // compiled into a server block the same way as the action.
                        if ((XSharp.RT.Functions.IsNil(uForBlock) == false))
                        {
                            if (XSharp.RT.Functions.IsString(uForBlock))
                            {
                                forBlock = XSharp.RT.Functions.Evaluate(((string)(("{|Server| " 
                                                + (uForBlock + "}")))));
                            }
                            else
                            {
                                forBlock = uForBlock;
                            }
                        }
                        if ((XSharp.RT.Functions.IsNil(uWhileBlock) == false))
                        {
                            if (XSharp.RT.Functions.IsString(uWhileBlock))
                            {
                                whileBlock = XSharp.RT.Functions.Evaluate(((string)(("{|Server| " 
                                                + (uWhileBlock + "}")))));
                            }
                            else
                            {
                                whileBlock = uWhileBlock;
                            }
                        }
                        if ((XSharp.RT.Functions.IsNil(uScope) == false))
                        {
                            // A numeric scope is a record count, so 10 gives scopeCount 10 with
                            // scopeRest false. Any other value is cast to a logical and sets
                            // scopeRest.
                            if (XSharp.RT.Functions.IsNumeric(uScope))
                            {
                                scopeCount = ((uint)(uScope));
                            }
                            else
                            {
                                scopeRest = ((bool)(uScope));
                            }
                        }
                        // __Eval performs the scan with the prepared blocks and scope, and its
                        // logical return becomes this method's result.
                        result = ((bool)(this.__Eval(cbBlock, forBlock, whileBlock, scopeCount, scopeRest)));
                    }
                    else
                    {
                        result = ((bool)(this.__Eval(cbBlock)));
                    }
                    // The block may have moved through or changed records, so listeners are told
                    // the file changed.
                    this.Notify(NotifyFileChange);
                }
                return result;
            }
            finally
            {
                // Writes the compiled action block and the normalized scope back into the caller's
                // array, but only for slots the caller supplied. The for and while slots are left
                // as passed.
                if ((argCount >= 1))
                {
                    o[0] = cbBlock;
                    if ((argCount >= 4))
                    {
                        o[3] = uScope;
                    }
                }
            }
        }

        /// <summary>The FieldGet() method.</summary>
        [ClipperCallingConvention(new string[] { "uField" })]
        public override XSharp.__Usual FIELDGET([System.Runtime.CompilerServices.CompilerGenerated()] params XSharp.__Usual[] o)
        {
            int argCount;
            if ((o == null))
            {
                argCount = 0;
            }
            else
            {
                argCount = o.Length;
            }
            XSharp.__Usual uField;
            if ((argCount < 1))
            {
                uField = XSharp.__Usual._NIL;
            }
            else
            {
                uField = o[0];
            }
            XSharp.__Usual value = default(XSharp.__Usual);
            uint fieldLength;
            string valType = "";
            // FieldPos yields 0 for an unknown field. In that case value keeps its default NIL and
            // is returned unchanged.
            uint fieldNo = ((uint)(this.FieldPos(uField)));
            if ((fieldNo != 0u))
            {
                // The source order matters: pending edits in auRecord win over stored data, and
                // the blank record stands in at end of file or while no data array exists. Field n
                // sits at index n-1 of each record array, and auData is addressed by row iRecNo-1
                // and column n-1.
                if (this.lRecordChanged)
                {
                    value = this.auRecord[(int)(fieldNo - 1)];
                }
                else if (this.AtEof || ((object)this.auData) == null)
                {
                    value = this.auRecordEmpty[(int)(fieldNo - 1)];
                }
                else
                {
                    value = this.auData[(this.iRecNo - 1), (int)(fieldNo - 1)];
                }
                // ValType comes from the field's FieldSpec and decides both the substitute for NIL
                // and the formatting applied below.
                XSharp.__Usual fieldSpec = XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "FieldSpec");
                valType = ((string)(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(fieldSpec), "ValType")));
                // A NIL cell is replaced by the empty value of its type, so callers get a typed
                // value. For example, a numeric field with Length 8 and Decimals 2 returns zero
                // formatted to that width and precision. Type codes not listed keep NIL.
                if (XSharp.__Usual.__InexactEquals(value, XSharp.__Usual._NIL))
                {
                    if (valType == "C" || valType == "M")
                    {
                        value = ((XSharp.__Usual)(""));
                    }
                    else if (valType == "D")
                    {
                        value = ((XSharp.__Usual)(XSharp.__Date.NullDate()));
                    }
                    else if (valType == "L")
                    {
                        value = ((XSharp.__Usual)(false));
                    }
                    else if (valType == "N")
                    {
                        value = ((XSharp.__Usual)(XSharp.RT.Functions.FloatFormat(((XSharp.__Float)(0)), ((int)(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(fieldSpec), "Length"))), ((int)(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(fieldSpec), "Decimals"))))));
                    }
                    else if (valType == "O")
                    {
                        value = new XSharp.__Usual((object)null);
                    }
                }
                // In dBase format, short character values are padded with spaces to the field
                // length. For example, Length 10 turns "abc" into "abc" followed by seven spaces.
                if (this.iDataFormat == solreTor_bServer.Functions.BDATAFORMAT_DBASE && valType == "C" && XSharp.RT.Functions.IsString(value))
                {
                    fieldLength = ((uint)(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(fieldSpec), "Length")));
                    string text = ((string)(value));
                    if (((uint)(text == null ? 0 : text.Length)) < fieldLength)
                    {
                        value = ((XSharp.__Usual)(XSharp.RT.Functions.PadR(value, fieldLength, " ")));
                    }
                }
                // Numeric values are reformatted to the field's Length and Decimals on every read,
                // not only when a default was substituted.
                if (valType == "N")
                {
                    if (XSharp.RT.Functions.IsNumeric(value))
                    {
                        value = ((XSharp.__Usual)(XSharp.RT.Functions.FloatFormat(((XSharp.__Float)(value)), ((int)(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(fieldSpec), "Length"))), ((int)(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(fieldSpec), "Decimals"))))));
                    }
                }
                else if (valType == "C" && XSharp.RT.Functions.IsString(value))
                {
                    // Character values longer than the field are cut to Length, so Length 5 turns
                    // "abcdefgh" into "abcde". Combined with the dBase padding above, a
                    // dBase-format character string always comes back exactly Length characters
                    // long.
                    fieldLength = ((uint)(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(fieldSpec), "Length")));
                    string text = ((string)(value));
                    if (((uint)(text == null ? 0 : text.Length)) > fieldLength)
                    {
                        value = ((XSharp.__Usual)(XSharp.Core.Functions.Left(text, fieldLength)));
                    }
                }
            }
            return value;
        }

        /// <summary>The FieldGetFormatted() method.</summary>
        [ClipperCallingConvention(new string[] { "uField" })]
        public override XSharp.__Usual FieldGetFormatted([System.Runtime.CompilerServices.CompilerGenerated()] params XSharp.__Usual[] o)
        {
            int argCount;
            if ((o == null))
            {
                argCount = 0;
            }
            else
            {
                argCount = o.Length;
            }
            XSharp.__Usual uField;
            if ((argCount < 1))
            {
                uField = XSharp.__Usual._NIL;
            }
            else
            {
                uField = o[0];
            }
            // Picks the stored value from the same sources as FIELDGET but hands it raw to the
            // FieldSpec's Transform. The NIL substitutes, padding and truncation of FIELDGET are
            // therefore not applied first. An unknown field returns NIL.
            uint fieldNo = ((uint)(this.FieldPos(uField)));
            XSharp.__Usual formatted = default(XSharp.__Usual);
            if ((fieldNo != 0u))
            {
                if (this.lRecordChanged)
                {
                    formatted = XSharp.RT.Functions.__InternalSend(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "FieldSpec"), "Transform", this.auRecord[(int)(fieldNo - 1)]);
                }
                else
                {
                    if (this.AtEof)
                    {
                        formatted = XSharp.RT.Functions.__InternalSend(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "FieldSpec"), "Transform", this.auRecordEmpty[(int)(fieldNo - 1)]);
                    }
                    else
                    {
                        formatted = XSharp.RT.Functions.__InternalSend(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "FieldSpec"), "Transform", this.auData[(this.iRecNo - 1), (int)(fieldNo - 1)]);
                    }
                }
            }
            return formatted;
        }

        /// <summary>The FieldHyperLabel() method.</summary>
        [ClipperCallingConvention(new string[] { "uField" })]
        public override XSharp.__Usual FieldHyperLabel([System.Runtime.CompilerServices.CompilerGenerated()] params XSharp.__Usual[] o)
        {
            int argCount;
            if ((o == null))
            {
                argCount = 0;
            }
            else
            {
                argCount = o.Length;
            }
            XSharp.__Usual uField;
            if ((argCount < 1))
            {
                uField = XSharp.__Usual._NIL;
            }
            else
            {
                uField = o[0];
            }
            // Returns the data field's HyperLabel, or a null object when FieldPos finds no field.
            uint fieldNo = ((uint)(this.FieldPos(uField)));
            VO.HyperLabel hyperLabel = null;
            if ((fieldNo != 0u))
            {
                hyperLabel = ((VO.HyperLabel)(XSharp.__Usual.ToObject(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "HyperLabel"))));
            }
            return ((XSharp.__Usual)(hyperLabel));
        }

        /// <summary>The FieldInfo() method.</summary>
        [ClipperCallingConvention(new string[] { "iInfoType", "uField", "uValueNew" })]
        public virtual XSharp.__Usual FieldInfo([System.Runtime.CompilerServices.CompilerGenerated()] params XSharp.__Usual[] o)
        {
            int argCount;
            if ((o == null))
            {
                argCount = 0;
            }
            else
            {
                argCount = o.Length;
            }
            XSharp.__Usual iInfoType;
            if ((argCount < 1))
            {
                iInfoType = XSharp.__Usual._NIL;
            }
            else
            {
                iInfoType = o[0];
            }
            XSharp.__Usual uField;
            if ((argCount < 2))
            {
                uField = XSharp.__Usual._NIL;
            }
            else
            {
                uField = o[1];
            }
            XSharp.__Usual uValueNew;
            if ((argCount < 3))
            {
                uValueNew = XSharp.__Usual._NIL;
            }
            else
            {
                uValueNew = o[2];
            }
            uint fieldNo;
            XSharp.__Usual info;
            // iInfoType selects the attribute: 1 is the name, 2 the ValType, 3 the Length, 4 the
            // Decimals and 5 the HyperLabel caption. Codes are compared with inexact equality. Any
            // other code, or an unknown field, leaves the result NIL.
            fieldNo = ((uint)(this.FieldPos(uField)));
            info = XSharp.__Usual._NIL;
            if ((fieldNo != 0u))
            {
                if (XSharp.__Usual.__InexactEquals(iInfoType, 5))
                {
                    info = XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "HyperLabel")), "Caption");
                }
                else
                {
                    if (XSharp.__Usual.__InexactEquals(iInfoType, 4))
                    {
                        info = XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "FieldSpec")), "Decimals");
                    }
                    else
                    {
                        if (XSharp.__Usual.__InexactEquals(iInfoType, 3))
                        {
                            info = XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "FieldSpec")), "Length");
                        }
                        else
                        {
                            if (XSharp.__Usual.__InexactEquals(iInfoType, 1))
                            {
                                info = XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "Name");
                            }
                            else
                            {
                                if (XSharp.__Usual.__InexactEquals(iInfoType, 2))
                                {
                                    info = XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "FieldSpec")), "ValType");
                                }
                            }
                        }
                    }
                }
            }
            return info;
        }

        /// <summary>The FieldPos() method.</summary>
        [ClipperCallingConvention(new string[] { "uField" })]
        public override XSharp.__Usual FieldPos([System.Runtime.CompilerServices.CompilerGenerated()] params XSharp.__Usual[] o)
        {
            int argCount;
            if ((o == null))
            {
                argCount = 0;
            }
            else
            {
                argCount = o.Length;
            }
            XSharp.__Usual uField;
            if ((argCount < 1))
            {
                uField = XSharp.__Usual._NIL;
            }
            else
            {
                uField = o[0];
            }
            // lookup carries the target symbol into the match delegate, which AScan calls with
            // each data field in turn.
            bArrayServer.FieldLookup lookup = new bArrayServer.FieldLookup();
            uint fieldNo = 0u;
            // A number is accepted only in the range 1 to wFieldCount. With 4 fields, 3 returns 3,
            // while 0 or 5 return 0.
            if (XSharp.RT.Functions.IsNumeric(uField))
            {
                if (uField > ((XSharp.__Usual)(0)) && uField <= ((XSharp.__Usual)(this.wFieldCount)))
                {
                    fieldNo = ((uint)(uField));
                }
            }
            else if (XSharp.RT.Functions.IsSymbol(uField))
            {
                // Symbols are matched with MatchesNameSymbol, and strings, after conversion to a
                // symbol, with MatchesNameSymbolExact. AScan returns the 1-based position of the
                // first matching data field, or 0 when none matches.
                lookup.symField = ((XSharp.__Symbol)(uField));
                fieldNo = XSharp.RT.Functions.AScan(this.aDataFields, ((XSharp.__Usual)(new CodeBlock(new Func<XSharp.__Usual, XSharp.__Usual>(lookup.MatchesNameSymbol), "{|oDataField| oDataField:HyperLabel:NameSym=symField}"))));
            }
            else if (XSharp.RT.Functions.IsString(uField))
            {
                lookup.symField = XSharp.RT.Functions.String2Symbol(((string)(uField)));
                fieldNo = XSharp.RT.Functions.AScan(this.aDataFields, ((XSharp.__Usual)(new CodeBlock(new Func<XSharp.__Usual, XSharp.__Usual>(lookup.MatchesNameSymbolExact), "{|oDataField| oDataField:HyperLabel:NameSym==symField}"))));
            }
            // Any other argument type, NIL included, yields 0.
            return ((XSharp.__Usual)(fieldNo));
        }

        /// <summary>The FIELDPUT() method.</summary>
        [ClipperCallingConvention(new string[] { "uField", "uValue" })]
        public override XSharp.__Usual FIELDPUT([System.Runtime.CompilerServices.CompilerGenerated()] params XSharp.__Usual[] o)
        {
            int argCount;
            if ((o == null))
            {
                argCount = 0;
            }
            else
            {
                argCount = o.Length;
            }
            XSharp.__Usual uField;
            if ((argCount < 1))
            {
                uField = XSharp.__Usual._NIL;
            }
            else
            {
                uField = o[0];
            }
            XSharp.__Usual uValue;
            if ((argCount < 2))
            {
                uValue = XSharp.__Usual._NIL;
            }
            else
            {
                uValue = o[1];
            }
            XSharp.__Usual newValue;
            uint fieldNo;
            string valType = "";
            uint orderNo;
            XSharp.__Usual oldKey = default(XSharp.__Usual);
            // A read-only server ignores the write. In every case the method returns the caller's
            // original uValue, not the coerced value that was stored.
            if ((this.lReadOnly == false))
            {
                fieldNo = ((uint)(this.FieldPos(uField)));
                if ((fieldNo != 0u))
                {
                    valType = ((string)(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "FieldSpec")), "ValType")));
                    // Character strings are fitted to the field length. In dBase format they are
                    // padded with spaces and then cut, so Length 5 turns "ab" into "ab" plus three
                    // spaces and "abcdefg" into "abcde". In other formats they are only cut when
                    // too long.
                    if (((valType == "C") 
                                && XSharp.RT.Functions.IsString(uValue)))
                    {
                        uint fieldLength;
                        fieldLength = ((uint)(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "FieldSpec")), "Length")));
                        if ((this.iDataFormat == solreTor_bServer.Functions.BDATAFORMAT_DBASE))
                        {
                            newValue = ((XSharp.__Usual)(XSharp.Core.Functions.Left(((string)(uValue + ((XSharp.__Usual)(XSharp.Core.Functions.Space(fieldLength))))), fieldLength)));
                        }
                        else
                        {
                            if (((uint)(((string)(uValue)) == null ? 0 : ((string)(uValue)).Length)) > fieldLength)
                            {
                                newValue = ((XSharp.__Usual)(XSharp.Core.Functions.Left(((string)(uValue)), fieldLength)));
                            }
                            else
                            {
                                newValue = uValue;
                            }
                        }
                    }
                    else if (((valType == "N") 
                                && XSharp.RT.Functions.IsNumeric(uValue)))
                    {
                        // A number written to a field with decimals is formatted to its Length and
                        // Decimals. A number written to a field without decimals goes through
                        // Integer. Values of other types, or of a type that does not match the
                        // field, are stored unchanged.
                        if (XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "FieldSpec")), "Decimals") > ((XSharp.__Usual)(0)))
                        {
                            newValue = ((XSharp.__Usual)(XSharp.RT.Functions.FloatFormat(((XSharp.__Float)(uValue)), ((int)(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "FieldSpec")), "Length"))), ((int)(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "FieldSpec")), "Decimals"))))));
                        }
                        else
                        {
                            newValue = XSharp.RT.Functions.Integer(uValue);
                        }
                    }
                    else
                    {
                        newValue = uValue;
                    }
                    // Nothing is stored unless FieldValidate accepts the coerced value for this
                    // field number.
                    if (((bool)(this.FieldValidate(fieldNo, newValue))))
                    {
                        // The active order's key is read before the change so it can be compared
                        // with the key afterwards.
                        if ((this.iOrderNo != 0u))
                        {
                            oldKey = this.OrderInfo(OrderInfoKeyValue, XSharp.__Usual._NIL, this.iOrderNo);
                        }
                        // The edit buffer is created on the first write to a record. It is a copy
                        // of the current row, or of the blank record at end of file, so auData
                        // itself is not written here.
                        if ((((object)this.auRecord) == null))
                        {
                            if (this.AtEof)
                            {
                                this.auRecord = XSharp.RT.Functions.AClone(this.auRecordEmpty);
                            }
                            else
                            {
                                this.auRecord = XSharp.RT.Functions.AClone(((XSharp.__Array)(this.auData[(this.iRecNo - 1)])));
                            }
                        }
                        this.auRecord[(int)(fieldNo - 1)] = newValue;
                        // Setting lRecordChanged makes FIELDGET and FieldGetFormatted read this
                        // buffer from now on.
                        this.lRecordChanged = true;
                        // Every order, from 1 to iOrderCount, removes its entry for the current
                        // record. It then re-adds the entry under the key value OrderInfo now
                        // reports for that order.
                        orderNo = 1u;
                        for (; (orderNo <= this.iOrderCount); orderNo = (orderNo + 1u))
                        {
                            this.OrderKeyDel(orderNo, this.iRecNo);
                            this.OrderKeyAdd(orderNo, this.OrderInfo(OrderInfoKeyValue, XSharp.__Usual._NIL, orderNo), this.iRecNo);
                        }
                        // When the active order's key changed, its key position in the BASOI_KEYNO
                        // slot of auOrder is refreshed from OrderKeyNoToRecord for the current
                        // record.
                        if ((this.iOrderNo != 0u))
                        {
                            XSharp.__Usual newKey;
                            newKey = this.OrderInfo(OrderInfoKeyValue, XSharp.__Usual._NIL, this.iOrderNo);
                            if (((oldKey == newKey) 
                                        == false))
                            {
                                this.auOrder[((int)(this.iOrderNo - 1)), solreTor_bServer.Functions.BASOI_KEYNO - 1] = this.OrderKeyNoToRecord(this.iOrderNo, this.iRecNo);
                            }
                        }
                        // Listeners receive the field's NameSym along with the field-change
                        // notification.
                        this.Notify(NotifyFieldChange, XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "NameSym"));
                    }
                }
            }
            return uValue;
        }

        /// <summary>The FieldSpec() method.</summary>
        [ClipperCallingConvention(new string[] { "uField" })]
        public override XSharp.__Usual FieldSpec([System.Runtime.CompilerServices.CompilerGenerated()] params XSharp.__Usual[] o)
        {
            int argCount;
            if ((o == null))
            {
                argCount = 0;
            }
            else
            {
                argCount = o.Length;
            }
            XSharp.__Usual uField;
            if ((argCount < 1))
            {
                uField = XSharp.__Usual._NIL;
            }
            else
            {
                uField = o[0];
            }
            // Returns the FieldSpec object, or a null object for an unknown field.
            uint fieldNo = ((uint)(this.FieldPos(uField)));
            VO.FieldSpec fieldSpec = null;
            if ((fieldNo != 0u))
            {
                fieldSpec = ((VO.FieldSpec)(XSharp.__Usual.ToObject(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "FieldSpec"))));
            }
            return ((XSharp.__Usual)(fieldSpec));
        }

        /// <summary>The FieldSym() method.</summary>
        [ClipperCallingConvention(new string[] { "uField" })]
        public override XSharp.__Usual FieldSym([System.Runtime.CompilerServices.CompilerGenerated()] params XSharp.__Usual[] o)
        {
            int argCount;
            if ((o == null))
            {
                argCount = 0;
            }
            else
            {
                argCount = o.Length;
            }
            XSharp.__Usual uField;
            if ((argCount < 1))
            {
                uField = XSharp.__Usual._NIL;
            }
            else
            {
                uField = o[0];
            }
            // An unknown field returns a default symbol value.
            uint fieldNo = ((uint)(this.FieldPos(uField)));
            XSharp.__Symbol symbol = default(XSharp.__Symbol);
            if ((fieldNo != 0u))
            {
                symbol = ((XSharp.__Symbol)(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "NameSym")));
            }
            return ((XSharp.__Usual)(symbol));
        }

        /// <summary>The FieldValidate() method.</summary>
        [ClipperCallingConvention(new string[] { "uField", "uValue" })]
        public override XSharp.__Usual FieldValidate([System.Runtime.CompilerServices.CompilerGenerated()] params XSharp.__Usual[] o)
        {
            int argCount;
            if ((o == null))
            {
                argCount = 0;
            }
            else
            {
                argCount = o.Length;
            }
            XSharp.__Usual uField;
            if ((argCount < 1))
            {
                uField = XSharp.__Usual._NIL;
            }
            else
            {
                uField = o[0];
            }
            XSharp.__Usual uValue;
            if ((argCount < 2))
            {
                uValue = XSharp.__Usual._NIL;
            }
            else
            {
                uValue = o[1];
            }
            bool isValid;
            uint fieldNo;
            isValid = false;
            // An unknown field is invalid. A memo field given an array is accepted without further
            // checks. Everything else goes to the base class validation with the resolved field
            // number, which is how FIELDPUT checks its coerced value.
            fieldNo = ((uint)(this.FieldPos(uField)));
            if ((fieldNo != 0u))
            {
                if (((XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(XSharp.RT.Functions.IVarGet(XSharp.__Usual.ToObject(this.aDataFields[(int)(fieldNo - 1)]), "FieldSpec")), "ValType") == ((XSharp.__Usual)("M"))) 
                            && XSharp.RT.Functions.IsArray(uValue)))
                {
                    isValid = true;
                }
                else
                {
                    isValid = ((bool)(base.FieldValidate(fieldNo, uValue)));
                }
            }
            return ((XSharp.__Usual)(isValid));
        }

        /// <summary>The FLOCK() method.</summary>
        [ClipperCallingConvention(new string[] { })]
        public override XSharp.__Usual FLOCK([System.Runtime.CompilerServices.CompilerGenerated()] params XSharp.__Usual[] o)
        {
            // Always reports success without taking any lock.
            return ((XSharp.__Usual)(true));
        }

        /// <summary>The GetLookupTable() method.</summary>
        [ClipperCallingConvention(new string[] { "iMaxRows", "uField1", "uField2", "uSearchValue" })]
        public virtual XSharp.__Usual GetLookupTable([System.Runtime.CompilerServices.CompilerGenerated()] params XSharp.__Usual[] o)
        {
            // args holds the two field selectors and is shared through state, so the block built
            // below reads the resolved positions.
            bArrayServer.LookupArgs args = new bArrayServer.LookupArgs();
            int argCount;
            if ((o == null))
            {
                argCount = 0;
            }
            else
            {
                argCount = o.Length;
            }
            XSharp.__Usual iMaxRows;
            if ((argCount < 1))
            {
                iMaxRows = XSharp.__Usual._NIL;
            }
            else
            {
                iMaxRows = o[0];
            }
            if ((argCount < 2))
            {
                args.uField1 = XSharp.__Usual._NIL;
            }
            else
            {
                args.uField1 = o[1];
            }
            if ((argCount < 3))
            {
                args.uField2 = XSharp.__Usual._NIL;
            }
            else
            {
                args.uField2 = o[2];
            }
            XSharp.__Usual uSearchValue;
            if ((argCount < 4))
            {
                uSearchValue = XSharp.__Usual._NIL;
            }
            else
            {
                uSearchValue = o[3];
            }
            bArrayServer.LookupState state;
            XSharp.__Usual result;
            try
            {
                // state owns the result array and the pair of field selectors. Its
                // AppendFieldValues delegate adds one pair per visited record.
                state = new bArrayServer.LookupState();
                state.Pair = args;
                state.auResult = ((XSharp.__Usual)(new XSharp.__Array(new XSharp.__Usual[0])));
                this.lErrorFlag = false;
                try
                {
                    try
                    {
                        // The begin and end sequence calls bracket the body, and throwing a
                        // WrappedException leaves it early. The catch below swallows that and any
                        // other exception, so the method returns whatever pairs were gathered,
                        // possibly none.
                        XSharp.Internal.CompilerServices.EnterBeginSequence();
                        // A non-numeric row limit becomes 100, and anything above 32767 is capped,
                        // so 50000 becomes 32767.
                        if (XSharp.RT.Functions.IsNumeric(iMaxRows) == false)
                        {
                            iMaxRows = ((XSharp.__Usual)(100));
                        }
                        else if (iMaxRows > ((XSharp.__Usual)(32767)))
                        {
                            iMaxRows = ((XSharp.__Usual)(32767));
                        }
                        // Missing selectors default to the first and second fields. Symbols and
                        // strings are turned into positions, so an unknown name becomes 0.
                        if (XSharp.RT.Functions.IsNil(state.Pair.uField1))
                        {
                            state.Pair.uField1 = ((XSharp.__Usual)(1));
                        }
                        else if (XSharp.RT.Functions.IsSymbol(state.Pair.uField1) || XSharp.RT.Functions.IsString(state.Pair.uField1))
                        {
                            state.Pair.uField1 = this.FieldPos(state.Pair.uField1);
                        }
                        if (XSharp.RT.Functions.IsNil(state.Pair.uField2))
                        {
                            state.Pair.uField2 = ((XSharp.__Usual)(2));
                        }
                        else if (XSharp.RT.Functions.IsSymbol(state.Pair.uField2) || XSharp.RT.Functions.IsString(state.Pair.uField2))
                        {
                            state.Pair.uField2 = this.FieldPos(state.Pair.uField2);
                        }
                        // A refused move ends the lookup with an empty result.
                        if ((bool)(!this.Notify(NotifyIntentToMove)))
                        {
                            throw new XSharp.Internal.WrappedException(XSharp.__Usual.ToObject(XSharp.__Usual._NIL));
                        }
                        // Pending edits are committed before the server moves through records.
                        this.Commit();
                        // With a search value, Seek positions the server first. If Seek fails,
                        // listeners are told the record changed and the result stays empty.
                        if ((XSharp.RT.Functions.IsNil(uSearchValue) == false) 
                                    && (bool)(!this.Seek(uSearchValue, false)))
                        {
                            this.Notify(NotifyRecordChange);
                            throw new XSharp.Internal.WrappedException(XSharp.__Usual.ToObject(XSharp.__Usual._NIL));
                        }
                        XSharp.__Usual appendBlock = ((XSharp.__Usual)(new CodeBlock(new Func<XSharp.__Usual, XSharp.__Usual>(state.AppendFieldValues), "{|Server| AAdd(auResult, {Server:FieldGet(uField1), Server:FieldGet(uField2)})}")));
                        // The row limit is passed as the scope count with the rest flag set. Each
                        // visited record appends {FieldGet(uField1), FieldGet(uField2)} to
                        // auResult.
                        this.__Eval(appendBlock, XSharp.__Usual._NIL, XSharp.__Usual._NIL, iMaxRows, true, false, false);
                        // The record pointer has moved during the scan, so listeners are told the
                        // record changed.
                        this.Notify(NotifyRecordChange);
                    }
                    finally
                    {
                        XSharp.Internal.CompilerServices.ExitBeginSequence();
                    }
                }
                catch (System.Exception)
                {
                }
                // The result is read after the catch, so the pairs gathered before an exception
                // raised during the scan are still returned.
                result = state.auResult;
            }
            finally
            {
                // Copies the normalized row limit and the resolved field positions back into the
                // caller's array, but only for slots supplied. A caller that passed a field name
                // gets back its position.
                if (argCount >= 1)
                {
                    o[0] = iMaxRows;
                    if (argCount >= 2)
                    {
                        o[1] = args.uField1;
                        if (argCount >= 3)
                        {
                            o[2] = args.uField2;
                        }
                    }
                }
            }
            return result;
        }
    }
}
