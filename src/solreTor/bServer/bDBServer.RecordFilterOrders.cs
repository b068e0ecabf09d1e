using System;
using XSharp;
using RT = XSharp.RT.Functions;
using static solreTor_bServer.Functions;

namespace solreTor.bServer
{
    public partial class bDBServer : VO.DbServer
    {
        private const int OrderInfoNumber = 6;
        private const int OrderInfoDescending = 22;
        private const int OrderInfoScopeTop = 39;
        private const int OrderInfoScopeBottom = 40;

        [XSharp.Internal.ClipperCallingConvention(new string[] { "lSelectAreaActive", "lProcessConcurrency" })]
        public virtual __Usual RecordFilterGoTop(params __Usual[] args)
        {
            int count = args != null ? args.Length : 0;
            __Usual luSelectAreaInput = count >= 1 ? args[0] : __Usual._NIL;
            __Usual luProcessConcurrency = count >= 2 ? args[1] : __Usual._NIL;
            bool lAnswer = false;
            uint lnSelect = 0;

            if (RT.Empty(luSelectAreaInput))
            {
                RT.VoDbSelect(wWorkArea, out lnSelect);
            }

            if (iRecordFilterMode == DBRFM_EXCLUDE)
            {
                // Exclude mode skips forward past hidden records. When all are hidden the loop
                // ends at EOF and lAnswer keeps the skip result.
                lAnswer = RT.VoDbGoTop();
                if (lAnswer && !RT.Empty((__Usual)aiRecordFilter))
                {
                    while (lAnswer && !(bool)EoF && RT.AScan(aiRecordFilter, (__Usual)RT.VoDbRecno()) != 0u)
                    {
                        lAnswer = RT.VoDbSkip(1);
                    }
                    if (lAnswer)
                    {
                        if (!RT.VoDbEof() && RT.DbOrderInfo(OrderInfoNumber) > (__Usual)0)
                        {
                            lAnswer = (bool)RecordFilterOrderScopeSync(1, true, false);
                        }
                    }
                }
            }
            else if (iRecordFilterMode == DBRFM_INCLUDE)
            {
                int iOrder = (int)RT.DbOrderInfo(OrderInfoNumber);
                if (iOrder == 0)    // Index not active
                {
                    if (!RT.Empty((__Usual)aiRecordFilter))
                    {
                        lAnswer = RT.VoDbGoto(aiRecordFilter[0]);
                        if (lAnswer)
                        {
                            if (RT.VoDbDeleted() && XSharp.Core.Functions.SetDeleted())
                            {
                                lAnswer = (bool)RecordFilterSkip(1, true, false);
                            }
                            else if (RT.DbOrderInfo(OrderInfoNumber) > (__Usual)0)
                            {
                                __Usual uKey = RT.OrdKeyVal();
                                __Usual luScopeLowerLimit = RT.DbOrderInfo(OrderInfoScopeTop);
                                __Usual luScopeUpperLimit = RT.DbOrderInfo(OrderInfoScopeBottom);
                                if (!RT.IsNil(luScopeLowerLimit) && uKey < luScopeLowerLimit)
                                {
                                    lAnswer = (bool)RecordFilterSkip(1, true, false);
                                }
                                else if (!RT.IsNil(luScopeUpperLimit) && uKey > luScopeUpperLimit)
                                {
                                    RT.VoDbGoBottom();
                                    lAnswer = RT.VoDbSkip(1);
                                }
                            }
                        }
                    }
                    else
                    {
                        RT.VoDbGoBottom();
                        lAnswer = RT.VoDbSkip(1);
                    }
                }
                else    // Order active
                {
                    if (!RT.IsArray(auRecordFilterOrder[iOrder - 1]))
                    {
                        RecordFilterOrderBuild(iOrder, true);
                    }
                    if (!RT.Empty(auRecordFilterOrder[iOrder - 1]))
                    {
                        // Record number (column 0) of the first cached row, which is the smallest
                        // key or, for a descending order, the largest.
                        lAnswer = RT.VoDbGoto(auRecordFilterOrder[new int[] { iOrder - 1, 0, 0 }]);
                        if (lAnswer)
                        {
                            if (RT.VoDbDeleted() && XSharp.Core.Functions.SetDeleted())
                            {
                                lAnswer = (bool)RecordFilterSkip(1, true, false);
                            }
                            else
                            {
                                lAnswer = (bool)RecordFilterOrderScopeSync(1, true, false);
                            }
                        }
                    }
                    else
                    {
                        // An empty cached list means no visible record in this order, so the area
                        // goes to EOF.
                        RT.VoDbGoBottom();
                        lAnswer = RT.VoDbSkip(1);
                    }
                }
            }

            if (!RT.Empty(luProcessConcurrency))
            {
                if (!__ProcessConcurrency(false))
                {
                    lAnswer = false;
                }
            }

            if (RT.Empty(luSelectAreaInput))
            {
                solreTor_bServer.Functions.bdbRestoreSelect(lnSelect);
            }
            return (__Usual)lAnswer;
        }

        /// <summary>
        /// Takes the for, while and scope values from the arguments when any of them is given,
        /// otherwise from the stored scope when lActiveScope is set. With neither, both blocks
        /// default to always-true. String conditions are compiled into code blocks.
        /// </summary>
        [XSharp.Internal.ClipperCallingConvention(new string[] { "uForBlock", "uWhileBlock", "uScope", "lSelectAreaActive", "lProcessConcurrency" })]
        public virtual __Usual RecordFilterLocate(params __Usual[] args)
        {
            int count = args != null ? args.Length : 0;
            __Usual luForBlock = count >= 1 ? args[0] : __Usual._NIL;
            __Usual luWhileBlock = count >= 2 ? args[1] : __Usual._NIL;
            __Usual luScope = count >= 3 ? args[2] : __Usual._NIL;
            __Usual luSelectAreaInput = count >= 4 ? args[3] : __Usual._NIL;
            __Usual luProcessConcurrency = count >= 5 ? args[4] : __Usual._NIL;
            bool llSuccess = false;
            uint lnSelect = 0;
            int liCountCurrent = 0;
            bool llScope = false;
            bool llCountActive = false;
            __Usual luResult;

            try
            {
                if (RT.Empty(luSelectAreaInput))
                {
                    RT.VoDbSelect(wWorkArea, out lnSelect);
                }

                if (!RT.IsNil(luForBlock) || !RT.IsNil(luWhileBlock) || !RT.IsNil(luScope))
                {
                    if (RT.Empty(luForBlock))
                    {
                        luForBlock = new __Usual((object)new CodeBlock2(new Func<__Usual>(() => true), "{|| True}"));
                    }
                    else if (RT.IsString(luForBlock))
                    {
                        luForBlock = RT.Evaluate("{|| " + (string)luForBlock + "}");
                    }
                    if (RT.Empty(luWhileBlock))
                    {
                        luWhileBlock = new __Usual((object)new CodeBlock2(new Func<__Usual>(() => true), "{|| True}"));
                    }
                    else
                    {
                        // A while condition limits the search to the rest of the file, so it
                        // starts after the current record instead of at the top.
                        llScope = true;
                        if (RT.IsString(luWhileBlock))
                        {
                            luWhileBlock = RT.Evaluate("{|| " + (string)luWhileBlock + "}");
                        }
                    }
                    if (!RT.IsNil(luScope))
                    {
                        if (RT.IsNumeric(luScope))
                        {
                            // A numeric scope caps the number of records tested. For example, 3
                            // stops after three non-matching records.
                            liCountCurrent = (int)luScope;
                        }
                        else
                        {
                            llScope = (bool)luScope;
                        }
                    }
                }
                else
                {
                    if (lActiveScope)
                    {
                        luForBlock = cbStoredForBlock;
                        llScope = lStoredRestOfFile;
                        if (RT.IsNil(cbStoredWhileBlock))
                        {
                            luWhileBlock = new __Usual((object)new CodeBlock2(new Func<__Usual>(() => true), "{|| True}"));
                        }
                        else
                        {
                            luWhileBlock = cbStoredWhileBlock;
                            llScope = true;
                        }
                        liCountCurrent = nStoredNextCount;
                    }
                    else
                    {
                        luForBlock = new __Usual((object)new CodeBlock2(new Func<__Usual>(() => true), "{|| True}"));
                        luWhileBlock = new __Usual((object)new CodeBlock2(new Func<__Usual>(() => true), "{|| True}"));
                    }
                }

                if (liCountCurrent != 0)
                {
                    llCountActive = true;
                }

                // Rest-of-file search skips once first, so the current record itself is never
                // tested.
                if (llScope)
                {
                    RecordFilterSkip(1, true, false);
                }
                else
                {
                    RecordFilterGoTop(true, false);
                }

                while (!RT.VoDbEof())
                {
                    // Both blocks receive this server as their argument.
                    if (!(bool)RT.Eval(luWhileBlock, new __Usual((object)this)))    // Codeblock returns FALSE
                    {
                        break;
                    }
                    if ((bool)RT.Eval(luForBlock, new __Usual((object)this)))
                    {
                        llSuccess = true;
                        break;
                    }
                    if (llCountActive)
                    {
                        if (--liCountCurrent == 0)
                        {
                            break;
                        }
                    }
                    RecordFilterSkip(1, true, false);
                }

                if (!RT.Empty(luProcessConcurrency))
                {
                    if (!__ProcessConcurrency(false))
                    {
                        llSuccess = false;
                    }
                }

                if (RT.Empty(luSelectAreaInput))
                {
                    solreTor_bServer.Functions.bdbRestoreSelect(lnSelect);
                }

                luResult = (__Usual)llSuccess;
            }
            finally
            {
                // Writes the resolved blocks back into the argument array, so the caller sees the
                // compiled or defaulted blocks.
                if (count >= 1)
                {
                    args[0] = luForBlock;
                    if (count >= 2)
                    {
                        args[1] = luWhileBlock;
                    }
                }
            }
            return luResult;
        }

        // Active index.
        [XSharp.Internal.ClipperCallingConvention(new string[] { "iOrder", "lSelectAreaActive" })]
        public virtual __Usual RecordFilterOrderBuild(params __Usual[] args)
        {
            // Builds the cached list for order liOrder as [recno, key] rows sorted by key, from
            // the records in aiRecordFilter. Records with a NIL key are left out. Every included
            // record is visited with VoDbGoto and the record pointer is not restored.
            int count = args != null ? args.Length : 0;
            __Usual liOrder = count >= 1 ? args[0] : __Usual._NIL;
            __Usual luSelectAreaInput = count >= 2 ? args[1] : __Usual._NIL;
            uint uSelect = 0;
            uint liCountTotal, n, liCount, i;

            if (RT.Empty(luSelectAreaInput))
            {
                RT.VoDbSelect(wWorkArea, out uSelect);
            }

            liCountTotal = RT.ALen(aiRecordFilter);

            if (liCountTotal == 0u)
            {
                // An empty array marks the order as built with no rows, as distinct from NIL,
                // which means not built.
                auRecordFilterOrder[(int)liOrder - 1] = (__Usual)new __Array(new __Usual[0]);
            }
            else
            {
                auRecordFilterOrder[(int)liOrder - 1] = (__Usual)RT.ArrayCreate(liCountTotal);

                if (RT.Empty(RT.DbOrderInfo(OrderInfoDescending, __Usual._NIL, liOrder)))
                {
                    // Ascending order
                    liCount = 0u;
                    for (i = 1u; i <= liCountTotal; i++)
                    {
                        RT.VoDbGoto(aiRecordFilter[(int)i - 1]);
                        __Usual luKeyValue = RT.OrdKeyVal();
                        if (!RT.IsNil(luKeyValue))
                        {
                            if (liCount == 0u)
                            {
                                n = 1u;
                            }
                            else
                            {
                                // Insertion sort over the first liCount filled rows. The new row
                                // goes before the first row with a greater key, or is appended
                                // when there is none. The strict comparison keeps equal keys in
                                // filter order. Example: keys 5, 3, 5 give [3, 5, 5], with the
                                // second 5 placed last.
                                n = RT.AScan((__Array)__Usual.ToObject(auRecordFilterOrder[(int)liOrder - 1]),
                                    new __Usual((object)new CodeBlock(new Func<__Usual, __Usual>(uKey => ((__Array)__Usual.ToObject(uKey))[1] > luKeyValue), "{|uKey| uKey[2]>uValue}")),
                                    (__Usual)1, (__Usual)liCount);
                                if (n == 0u)
                                {
                                    n = liCount + 1u;
                                }
                                else
                                {
                                    // The array was created with liCountTotal slots, so AIns only
                                    // drops an unused trailing slot.
                                    RT.AIns((__Array)__Usual.ToObject(auRecordFilterOrder[(int)liOrder - 1]), n);
                                }
                            }
                            auRecordFilterOrder[(int)liOrder - 1, (int)(n - 1u)] = (__Usual)new __Array(new __Usual[] { aiRecordFilter[(int)i - 1], luKeyValue });
                            liCount++;
                        }
                    }
                    // Trims the slots reserved for records that had a NIL key.
                    if (liCount < liCountTotal)
                    {
                        RT.ASize((__Array)__Usual.ToObject(auRecordFilterOrder[(int)liOrder - 1]), liCount);
                    }
                }
                else
                {
                    // Descending order
                    liCount = 0u;
                    for (i = 1u; i <= liCountTotal; i++)
                    {
                        RT.VoDbGoto(aiRecordFilter[(int)i - 1]);
                        __Usual luKeyValue = RT.OrdKeyVal();
                        if (!RT.IsNil(luKeyValue))
                        {
                            if (liCount == 0u)
                            {
                                n = 1u;
                            }
                            else
                            {
                                n = RT.AScan((__Array)__Usual.ToObject(auRecordFilterOrder[(int)liOrder - 1]),
                                    new __Usual((object)new CodeBlock(new Func<__Usual, __Usual>(uKey => ((__Array)__Usual.ToObject(uKey))[1] < luKeyValue), "{|uKey| uKey[2]<uValue}")),
                                    (__Usual)1, (__Usual)liCount);
                                if (n == 0u)
                                {
                                    n = liCount + 1u;
                                }
                                else
                                {
                                    RT.AIns((__Array)__Usual.ToObject(auRecordFilterOrder[(int)liOrder - 1]), n);
                                }
                            }
                            auRecordFilterOrder[(int)liOrder - 1, (int)(n - 1u)] = (__Usual)new __Array(new __Usual[] { aiRecordFilter[(int)i - 1], luKeyValue });
                            liCount++;
                        }
                    }
                    if (liCount < liCountTotal)
                    {
                        RT.ASize((__Array)__Usual.ToObject(auRecordFilterOrder[(int)liOrder - 1]), liCount);
                    }
                }
            }

            if (RT.Empty(luSelectAreaInput))
            {
                solreTor_bServer.Functions.bdbRestoreSelect(uSelect);
            }

            return (__Usual)true;
        }

        [XSharp.Internal.ClipperCallingConvention(new string[] { "iOrder", "lSelectAreaActive" })]
        public virtual __Usual RecordFilterOrderKeyCount(params __Usual[] args)
        {
            // Order 0 counts all included records; other orders count rows in their cached list,
            // building it first if needed.
            int count = args != null ? args.Length : 0;
            __Usual liOrder = count >= 1 ? args[0] : __Usual._NIL;
            __Usual luSelectAreaInput = count >= 2 ? args[1] : __Usual._NIL;
            uint liKeyCount = 0, luSelect = 0;

            if (RT.Empty(luSelectAreaInput))
            {
                RT.VoDbSelect(wWorkArea, out luSelect);
            }

            if (__Usual.__InexactEquals(liOrder, (__Usual)0))   // Over all records
            {
                if (!RT.Empty((__Usual)aiRecordFilter))
                {
                    liKeyCount = RT.ALen(aiRecordFilter);
                }
            }
            else
            {
                if (!RT.IsArray(auRecordFilterOrder[(int)liOrder - 1]))
                {
                    RecordFilterOrderBuild(liOrder, true);
                }
                if (!RT.Empty(auRecordFilterOrder[(int)liOrder - 1]))
                {
                    liKeyCount = RT.ALen((__Array)__Usual.ToObject(auRecordFilterOrder[(int)liOrder - 1]));
                }
            }

            if (RT.Empty(luSelectAreaInput))
            {
                solreTor_bServer.Functions.bdbRestoreSelect(luSelect);
            }

            return (__Usual)liKeyCount;
        }

        [XSharp.Internal.ClipperCallingConvention(new string[] { "iOrder", "lSelectAreaActive" })]
        public virtual __Usual RecordFilterOrderKeyNo(params __Usual[] args)
        {
            // An empty order argument means the current index order. Order 0 returns the physical
            // record number. Otherwise the result is the 1-based position of the current record in
            // the cached list, or 0 when it is not in the list. The resolved order is written back
            // to args[0].
            int count = args != null ? args.Length : 0;
            __Usual liOrder = count >= 1 ? args[0] : __Usual._NIL;
            __Usual luSelectAreaInput = count >= 2 ? args[1] : __Usual._NIL;
            int nResult = 0;
            uint luSelect = 0;
            __Usual luResult;

            try
            {
                if (RT.Empty(luSelectAreaInput))
                {
                    RT.VoDbSelect(wWorkArea, out luSelect);
                }

                if (RT.Empty(liOrder))
                {
                    liOrder = (__Usual)RT.IndexOrd();
                }
                if (__Usual.__InexactEquals(liOrder, (__Usual)0))   // Over all records
                {
                    nResult = (int)RT.VoDbRecno();
                }
                else
                {
                    if (!RT.IsArray(auRecordFilterOrder[(int)liOrder - 1]))
                    {
                        RecordFilterOrderBuild(liOrder, true);
                    }
                    if (!RT.Empty(auRecordFilterOrder[(int)liOrder - 1]))
                    {
                        uint iRecNo = RT.VoDbRecno();
                        nResult = (int)RT.AScan((__Array)__Usual.ToObject(auRecordFilterOrder[(int)liOrder - 1]),
                            new __Usual((object)new CodeBlock(new Func<__Usual, __Usual>(auRecordEntry => __Usual.__InexactEquals(((__Array)__Usual.ToObject(auRecordEntry))[0], (__Usual)iRecNo)), "{|auRecord| auRecord[1]=iRecNo}")));
                    }
                }

                if (RT.Empty(luSelectAreaInput))
                {
                    solreTor_bServer.Functions.bdbRestoreSelect(luSelect);
                }
                luResult = (__Usual)nResult;
            }
            finally
            {
                if (count >= 1)
                {
                    args[0] = liOrder;
                }
            }
            return luResult;
        }

        [XSharp.Internal.ClipperCallingConvention(new string[] { "iDirection", "lSelectAreaActive", "lProcessConcurrency" })]
        public virtual __Usual RecordFilterOrderScopeSync(params __Usual[] args)
        {
            // Keeps the current record if its key lies within the order scope, where a NIL limit
            // means unbounded. Otherwise it moves one filtered step in iDirection (1 forward, -1
            // backward, as passed by GoTop and GoBottom).
            int count = args != null ? args.Length : 0;
            __Usual iDirection = count >= 1 ? args[0] : __Usual._NIL;
            __Usual luSelectAreaInput = count >= 2 ? args[1] : __Usual._NIL;
            __Usual luProcessConcurrency = count >= 3 ? args[2] : __Usual._NIL;
            bool lAnswer;
            uint dwSelect = 0;

            if (RT.Empty(luSelectAreaInput))
            {
                RT.VoDbSelect(wWorkArea, out dwSelect);
            }

            __Usual uKey = RT.OrdKeyVal();
            __Usual luScopeLowerLimit = RT.DbOrderInfo(OrderInfoScopeTop);
            __Usual luScopeUpperLimit = RT.DbOrderInfo(OrderInfoScopeBottom);
            if (!RT.IsNil(luScopeLowerLimit) && uKey < luScopeLowerLimit)
            {
                lAnswer = (bool)RecordFilterSkip(iDirection, true, false);
            }
            else if (!RT.IsNil(luScopeUpperLimit) && uKey > luScopeUpperLimit)
            {
                lAnswer = (bool)RecordFilterSkip(iDirection, true, false);
            }
            else
            {
                lAnswer = true;
            }

            if (!RT.Empty(luProcessConcurrency))
            {
                if (!__ProcessConcurrency(false))
                {
                    lAnswer = false;
                }
            }

            if (RT.Empty(luSelectAreaInput))
            {
                solreTor_bServer.Functions.bdbRestoreSelect(dwSelect);
            }
            return (__Usual)lAnswer;
        }
    }
}
