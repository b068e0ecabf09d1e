/*
 * Holds small nested classes that each keep one value in a public field and compare the element
 * they receive against it with inexact equality. One more class method reads two fields from a
 * server and appends them as a row. Each match method looks only at one fixed slot of the array it
 * is given, so callers must pass arrays that have that slot.
 */
using XSharp;
using XSharp.RT;
using VO;
using static solreTor_bServer.Functions;

namespace solreTor.bServer
{
    public partial class bArrayServer : DataServer
    {
        private sealed partial class LookupState
        {
            /// <summary>
            /// Reads the fields named by Pair.uField1 and then Pair.uField2 through late-bound
            /// FieldGet sends on oServer. It appends them as one two-element row to auResult and
            /// returns what AAdd returns.
            /// </summary>
            internal __Usual AppendFieldValues(__Usual oServer)
            {
                return Functions.AAdd((__Array)auResult,
                    new __Array(new __Usual[]
                    {
                        Functions.__InternalSend(oServer, "FieldGet", new __Usual[] { Pair.uField1 }),
                        Functions.__InternalSend(oServer, "FieldGet", new __Usual[] { Pair.uField2 })
                    }));
            }
        }

        private sealed class RecordLookup
        {
            public __Usual iRecNo;

            internal __Usual MatchRecordNumber(__Usual auKey)
            {
                // BASOI_KEYLIST_RECNO is a 1-based column constant, so subtracting one gives the
                // 0-based slot that holds a key entry's record number.
                return __Usual.__InexactEquals(((IIndexer)auKey)[BASOI_KEYLIST_RECNO - 1], iRecNo);
            }
        }

        private sealed class PropertyLookup
        {
            public __Usual symProperty;

            internal __Usual MatchPropertyName(__Usual auProperty)
            {
                return __Usual.__InexactEquals(((IIndexer)auProperty)[0], symProperty);
            }
        }

        private sealed class PropertyExistScope
        {
            public __Symbol symProperty;

            internal __Usual MatchPropertySymbol(__Usual auProperty)
            {
                return __Usual.__InexactEquals(((IIndexer)auProperty)[0], symProperty);
            }
        }

        private sealed class PropertyGetScope
        {
            public __Usual symProperty;

            internal __Usual MatchPropertyValue(__Usual auProperty)
            {
                return __Usual.__InexactEquals(((IIndexer)auProperty)[0], symProperty);
            }
        }

        private sealed class PropertyPutScope
        {
            public __Usual symProperty;

            internal __Usual MatchPropertyKey(__Usual auProperty)
            {
                return __Usual.__InexactEquals(((IIndexer)auProperty)[0], symProperty);
            }
        }
    }
}
