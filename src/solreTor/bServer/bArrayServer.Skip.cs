using XSharp;
using XSharp.Internal;
using VO;
using RT = XSharp.RT.Functions;
using static solreTor_bServer.Functions;

namespace solreTor.bServer
{
    public partial class bArrayServer : DataServer
    {
        [ClipperCallingConvention(new string[] { "iSkip" })]
        public virtual __Usual __Skip(params __Usual[] o)
        {
            // zero-based positions inside an order entry of auOrder
            const int orderAt = BASOI_KEYNO - 1;
            const int orderSize = BASOI_KEYCOUNT - 1;
            const int orderKeys = BASOI_KEYLIST - 1;
            const int orderTopScope = BASOI_SCOPETOP - 1;
            const int orderBottomScope = BASOI_SCOPEBOTTOM - 1;

            int argCount = o == null ? 0 : o.Length;
            __Usual iSkip = argCount < 1 ? __Usual._NIL : o[0];
            __Usual key;
            __Usual bound;
            bool found;
            uint count;

            // Evaluates uFilter with this server and the five stored arguments. A false result
            // means the record is hidden.
            bool FilterRejects()
            {
                return !RT.Eval(uFilter, this, auFilterArg[0], auFilterArg[1], auFilterArg[2],
                    auFilterArg[3], auFilterArg[4]);
            }

            // Key value at the order's current 1-based position. The position must lie between 1
            // and the key count.
            __Usual KeyAt(int orderIndex)
            {
                return auOrder[orderIndex, orderKeys, (int)auOrder[orderIndex, orderAt] - 1, BASOI_KEYLIST_VALUE - 1];
            }

            // Record number stored with the key at the current position.
            int RecordAt(int orderIndex)
            {
                return (int)auOrder[orderIndex, orderKeys, (int)auOrder[orderIndex, orderAt] - 1, BASOI_KEYLIST_RECNO - 1];
            }

            try
            {
                // A missing argument means one record forward.
                if (RT.IsNil(iSkip))
                {
                    iSkip = 1;
                }
                // Both flags are cleared first. Each path that reaches an end sets them again.
                AtBof = false;
                AtEof = false;
                // This is -1 when no order is active. It is only used behind iOrderNo > 0 tests.
                int order = (int)iOrderNo - 1;

                if (__Usual.__InexactEquals(iSkip, 0))
                {
                    // Either the record number or the order position must point at an existing
                    // entry. Otherwise the server is treated as at EOF.
                    bool inRange = RT.Between(iRecNo, 1, iLastRec)
                        || (iOrderNo > 0 && RT.Between(auOrder[order, orderAt], 1, auOrder[order, orderSize]));
                    if (inRange)
                    {
                        // When IsDeletedInScope() is false, deleted records are hidden and are
                        // stepped over.
                        if (!IsDeletedInScope() && (bool)alDeleted[iRecNo - 1])
                        {
                            // One forward step replaces a current record that must not be visible
                            // (deleted, out of scope or filtered) with the next visible one, or
                            // leaves the server at EOF. The inner call sets AtBof and AtEof
                            // itself.
                            __Skip(1);
                        }
                        else if (iOrderNo > 0 && __Usual.__InexactNotEquals(auOrder[order, orderTopScope], __Usual._NIL)
                            && KeyAt(order) < auOrder[order, orderTopScope])
                        {
                            // Being below the top scope also moves forward, toward the scoped
                            // range.
                            __Skip(1);
                        }
                        else if (iOrderNo > 0 && __Usual.__InexactNotEquals(auOrder[order, orderBottomScope], __Usual._NIL)
                            && KeyAt(order) > auOrder[order, orderBottomScope])
                        {
                            __Skip(1);
                        }
                        else if (!RT.Empty(uFilter))
                        {
                            __UpdateRelations(RddSymbols._synchronize);
                            if (FilterRejects())
                            {
                                __Skip(1);
                            }
                        }
                    }
                    else
                    {
                        AtEof = true;
                    }
                }
                else if (iSkip > 0)
                {
                    if (!IsDeletedInScope())
                    {
                        if (iOrderNo == 0)
                        {
                            // Each outer step moves to the next visible record. The inner loop
                            // steps over deleted and filtered records.
                            for (uint i = 1; (__Usual)i <= iSkip; i++)
                            {
                                iRecNo++;
                                while (iRecNo <= iLastRec)
                                {
                                    // Relations are synchronized to each candidate record before
                                    // the deleted and filter tests, so the filter is evaluated
                                    // with related servers positioned on that record.
                                    __UpdateRelations(RddSymbols._synchronize);
                                    if ((bool)alDeleted[iRecNo - 1])
                                    {
                                        iRecNo++;
                                        continue;
                                    }
                                    if (!RT.Empty(uFilter) && FilterRejects())
                                    {
                                        iRecNo++;
                                        continue;
                                    }
                                    break;
                                }
                                // Running past the last record stops the remaining steps and parks
                                // on the phantom record.
                                if (iRecNo > iLastRec)
                                {
                                    iRecNo = iLastRec + 1;
                                    // An empty table is at BOF and EOF at once.
                                    AtBof = iLastRec == 0;
                                    AtEof = true;
                                    __UpdateRelations(RddSymbols._synchronize);
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // The bottom scope is read once. NIL means there is no upper bound.
                            bound = auOrder[order, orderBottomScope];
                            for (uint i = 1; (__Usual)i <= iSkip; i++)
                            {
                                auOrder[order, orderAt] = auOrder[order, orderAt] + 1;
                                while (auOrder[order, orderAt] <= auOrder[order, orderSize])
                                {
                                    // The record number comes from the key entry before relations
                                    // are synchronized and the record is tested.
                                    iRecNo = RecordAt(order);
                                    __UpdateRelations(RddSymbols._synchronize);
                                    if (__Usual.__InexactNotEquals(bound, __Usual._NIL))
                                    {
                                        key = KeyAt(order);
                                        if (key > bound)
                                        {
                                            // A key past the bottom scope counts as past the end.
                                            // The position is pushed beyond the key count so the
                                            // EOF block after the loop runs.
                                            auOrder[order, orderAt] = auOrder[order, orderSize] + 1;
                                            break;
                                        }
                                    }
                                    if ((bool)alDeleted[iRecNo - 1])
                                    {
                                        auOrder[order, orderAt] = auOrder[order, orderAt] + 1;
                                        continue;
                                    }
                                    if (!RT.Empty(uFilter) && FilterRejects())
                                    {
                                        auOrder[order, orderAt] = auOrder[order, orderAt] + 1;
                                        continue;
                                    }
                                    break;
                                }
                                if (auOrder[order, orderAt] > auOrder[order, orderSize])
                                {
                                    auOrder[order, orderAt] = auOrder[order, orderSize] + 1;
                                    // At EOF both cursors agree: the order position is key count +
                                    // 1 and iRecNo is iLastRec + 1.
                                    iRecNo = iLastRec + 1;
                                    // An order with no keys is at BOF and EOF at once.
                                    AtBof = __Usual.__InexactEquals(auOrder[order, orderSize], 0);
                                    AtEof = true;
                                    __UpdateRelations(RddSymbols._synchronize);
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Deleted records are visible in this branch, so only the filter can hide
                        // a record.
                        if (iOrderNo == 0)
                        {
                            if (RT.Empty(uFilter))
                            {
                                // Jumps without visiting records. Example: iRecNo 8, iLastRec 10,
                                // iSkip 5 gives 13, clamped to 11, the phantom record after the
                                // last.
                                iRecNo = (int)((__Usual)iRecNo + iSkip);
                                if (iRecNo > iLastRec)
                                {
                                    iRecNo = iLastRec + 1;
                                    AtBof = iLastRec == 0;
                                    AtEof = true;
                                }
                                __UpdateRelations(RddSymbols._synchronize);
                            }
                            else
                            {
                                for (uint i = 1; (__Usual)i <= iSkip; i++)
                                {
                                    iRecNo++;
                                    while (iRecNo <= iLastRec)
                                    {
                                        __UpdateRelations(RddSymbols._synchronize);
                                        if (FilterRejects())
                                        {
                                            iRecNo++;
                                            continue;
                                        }
                                        break;
                                    }
                                    if (iRecNo > iLastRec)
                                    {
                                        iRecNo = iLastRec + 1;
                                        AtBof = iLastRec == 0;
                                        AtEof = true;
                                        __UpdateRelations(RddSymbols._synchronize);
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (RT.Empty(uFilter))
                            {
                                // With no filter and deleted records visible, every key counts, so
                                // the position jumps directly. Only the key at the landing
                                // position is checked against the bottom scope.
                                auOrder[order, orderAt] = auOrder[order, orderAt] + iSkip;
                                found = true;
                                if (auOrder[order, orderAt] > auOrder[order, orderSize])
                                {
                                    found = false;
                                }
                                else if (__Usual.__InexactNotEquals(auOrder[order, orderBottomScope], __Usual._NIL))
                                {
                                    key = KeyAt(order);
                                    if (key > auOrder[order, orderBottomScope])
                                    {
                                        found = false;
                                    }
                                }
                                if (found)
                                {
                                    iRecNo = RecordAt(order);
                                }
                                else
                                {
                                    auOrder[order, orderAt] = auOrder[order, orderSize] + 1;
                                    iRecNo = iLastRec + 1;
                                    AtBof = __Usual.__InexactEquals(auOrder[order, orderSize], 0);
                                    AtEof = true;
                                }
                                __UpdateRelations(RddSymbols._synchronize);
                            }
                            else
                            {
                                bound = auOrder[order, orderBottomScope];
                                for (uint i = 1; (__Usual)i <= iSkip; i++)
                                {
                                    auOrder[order, orderAt] = auOrder[order, orderAt] + 1;
                                    while (auOrder[order, orderAt] <= auOrder[order, orderSize])
                                    {
                                        if (__Usual.__InexactNotEquals(bound, __Usual._NIL))
                                        {
                                            key = KeyAt(order);
                                            if (key > bound)
                                            {
                                                auOrder[order, orderAt] = auOrder[order, orderSize] + 1;
                                                break;
                                            }
                                        }
                                        iRecNo = RecordAt(order);
                                        __UpdateRelations(RddSymbols._synchronize);
                                        if (FilterRejects())
                                        {
                                            auOrder[order, orderAt] = auOrder[order, orderAt] + 1;
                                            continue;
                                        }
                                        break;
                                    }
                                    if (auOrder[order, orderAt] > auOrder[order, orderSize])
                                    {
                                        auOrder[order, orderAt] = auOrder[order, orderSize] + 1;
                                        iRecNo = iLastRec + 1;
                                        AtBof = __Usual.__InexactEquals(auOrder[order, orderSize], 0);
                                        AtEof = true;
                                        __UpdateRelations(RddSymbols._synchronize);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                else // iSkip < 0
                {
                    if (iRecNo > iLastRec)
                    {
                        __GoBottom();
                        // Stepping back from the EOF phantom record goes to the last visible
                        // record through __GoBottom, and that counts as one step. So -3 becomes -2
                        // for the loops below, and -1 becomes 0, which moves no further.
                        iSkip = iSkip + 1;
                    }
                    if (!IsDeletedInScope())
                    {
                        if (iOrderNo == 0)
                        {
                            // Counted as a positive number, since iSkip is negative here.
                            count = (uint)RT.Abs(iSkip);
                            for (uint i = 1; i <= count; i++)
                            {
                                iRecNo--;
                                while (iRecNo > 0)
                                {
                                    __UpdateRelations(RddSymbols._synchronize);
                                    if ((bool)alDeleted[iRecNo - 1])
                                    {
                                        iRecNo--;
                                        continue;
                                    }
                                    if (!RT.Empty(uFilter) && FilterRejects())
                                    {
                                        iRecNo--;
                                        continue;
                                    }
                                    break;
                                }
                                if (iRecNo <= 0)
                                {
                                    __GoTop();
                                    AtBof = true;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // The top scope is read once. NIL means there is no lower bound.
                            bound = auOrder[order, orderTopScope];
                            count = (uint)RT.Abs(iSkip);
                            for (uint i = 1; i <= count; i++)
                            {
                                auOrder[order, orderAt] = auOrder[order, orderAt] - 1;
                                while (auOrder[order, orderAt] > 0)
                                {
                                    iRecNo = RecordAt(order);
                                    __UpdateRelations(RddSymbols._synchronize);
                                    if (__Usual.__InexactNotEquals(bound, __Usual._NIL))
                                    {
                                        key = KeyAt(order);
                                        if (key < bound)
                                        {
                                            // A key below the top scope ends the walk. Position 0
                                            // makes the check after the loop go to the top and set
                                            // BOF.
                                            auOrder[order, orderAt] = 0;
                                            break;
                                        }
                                    }
                                    if ((bool)alDeleted[iRecNo - 1])
                                    {
                                        auOrder[order, orderAt] = auOrder[order, orderAt] - 1;
                                        continue;
                                    }
                                    if (!RT.Empty(uFilter) && FilterRejects())
                                    {
                                        auOrder[order, orderAt] = auOrder[order, orderAt] - 1;
                                        continue;
                                    }
                                    break;
                                }
                                // Running off the start never leaves the cursor before the first
                                // record. __GoTop positions on the first visible record, only the
                                // flag reports BOF, and the remaining steps are dropped.
                                if (auOrder[order, orderAt] < 1)
                                {
                                    __GoTop();
                                    AtBof = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (iOrderNo == 0)
                        {
                            if (RT.Empty(uFilter))
                            {
                                iRecNo = (int)((__Usual)iRecNo + iSkip);
                                if (iRecNo < 1)
                                {
                                    // Before the first record, the server goes to the top and
                                    // flags BOF, rather than leaving iRecNo at zero or below.
                                    __GoTop();
                                    AtBof = true;
                                }
                                else
                                {
                                    __UpdateRelations(RddSymbols._synchronize);
                                }
                            }
                            else
                            {
                                count = (uint)RT.Abs(iSkip);
                                for (uint i = 1; i <= count; i++)
                                {
                                    iRecNo--;
                                    while (iRecNo > 0)
                                    {
                                        __UpdateRelations(RddSymbols._synchronize);
                                        if (FilterRejects())
                                        {
                                            iRecNo--;
                                            continue;
                                        }
                                        break;
                                    }
                                    if (iRecNo < 1)
                                    {
                                        __GoTop();
                                        AtBof = true;
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (RT.Empty(uFilter))
                            {
                                // Landing below position 1 or below the top scope sends the server
                                // to the top with BOF set. Only the landing key is compared.
                                auOrder[order, orderAt] = auOrder[order, orderAt] + iSkip;
                                found = true;
                                if (auOrder[order, orderAt] < 1)
                                {
                                    found = false;
                                }
                                else if (__Usual.__InexactNotEquals(auOrder[order, orderTopScope], __Usual._NIL))
                                {
                                    key = KeyAt(order);
                                    if (key < auOrder[order, orderTopScope])
                                    {
                                        found = false;
                                    }
                                }
                                if (found)
                                {
                                    iRecNo = RecordAt(order);
                                    __UpdateRelations(RddSymbols._synchronize);
                                }
                                else
                                {
                                    __GoTop();
                                    AtBof = true;
                                }
                            }
                            else
                            {
                                bound = auOrder[order, orderTopScope];
                                count = (uint)RT.Abs(iSkip);
                                for (uint i = 1; i <= count; i++)
                                {
                                    auOrder[order, orderAt] = auOrder[order, orderAt] - 1;
                                    while (auOrder[order, orderAt] > 0)
                                    {
                                        iRecNo = RecordAt(order);
                                        __UpdateRelations(RddSymbols._synchronize);
                                        if (__Usual.__InexactNotEquals(bound, __Usual._NIL))
                                        {
                                            key = KeyAt(order);
                                            if (key < bound)
                                            {
                                                auOrder[order, orderAt] = 0;
                                                break;
                                            }
                                        }
                                        if (FilterRejects())
                                        {
                                            auOrder[order, orderAt] = auOrder[order, orderAt] - 1;
                                            continue;
                                        }
                                        break;
                                    }
                                    if (auOrder[order, orderAt] < 1)
                                    {
                                        __GoTop();
                                        AtBof = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                // Always reports success. The outcome is read from AtBof, AtEof and the position.
                return true;
            }
            finally
            {
                // Writes the possibly changed iSkip back into the caller's argument array. The
                // caller then sees NIL turned into 1, and the step taken by __GoBottom. The check
                // guards a null or empty array.
                if (argCount >= 1)
                {
                    o[0] = iSkip;
                }
            }
        }
    }
}
