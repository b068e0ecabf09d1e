/*
 * Tests how a bVirtualServer joins several bVirtualDataSource objects into one table that can be
 * navigated both ways. Each source wraps a server, and the joined table takes its fields, record
 * numbers and notifications from those sources. VData builds small bArrayServer tables and
 * attaches one as a parent source with a join key. It attaches another as a child source whose
 * join value and Seek expressions find the matching rows. The tests read the joined rows as
 * "NAME/ORDNO" strings for the 1:1, 1:N and 1:NP relation options and check record numbers built
 * as parent record times the parent's factor plus child record. The last class repeats the join
 * with a DBF child in a temporary folder that is deleted after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using solreTor.bServer;
using VO;
using Xunit;
using XSharp;
using static XSharp.RT.Functions;
using static solreTor_bServer.Functions;

namespace bServer.Tests
{
    // Joins of customers (1 Anna, 2 Bert, 3 Carl) with their orders (10 and 11 of Anna, 12 of Carl).
    internal static class VData
    {
        /// <summary>
        /// Nested calls write tables inline: R(R(1, "Anna")) is a one-row array whose row holds 1
        /// and "Anna".
        /// </summary>
        internal static __Array R(params __Usual[] aValues) => new __Array(aValues);

        /// <summary>
        /// Each structure row gives name, type, length and decimals, so the joined server reports
        /// NAME as a C field of length 8.
        /// </summary>
        internal static bArrayServer Customers() => new bArrayServer(R(R(1, "Anna"), R(2, "Bert"), R(3, "Carl")),
            R(R("CUSTNO", "N", 3, 0), R("NAME", "C", 8, 0)));

        internal static bArrayServer Orders()
        {
            bArrayServer oServer = new bArrayServer(R(R(10, 1), R(11, 1), R(12, 3)), R(R("ORDNO", "N", 3, 0), R("CUSTNO", "N", 3, 0)));
            // Ordering by CUSTNO gives the Seek calls in Child a key to search, with Anna's orders
            // 10 and 11 together under key 1.
            oServer.CreateOrder("Server:CUSTNO");
            return oServer;
        }

        /// <summary>
        /// The join key is evaluated on the parent's current row; the InfoItems test reads it as 3
        /// on Carl's row.
        /// </summary>
        internal static bVirtualDataSource Parent(object oServer)
        {
            bVirtualDataSource oSource = new bVirtualDataSource(oServer, BVDSO_NONE);
            oSource.Info(BVDSI_JOINKEYEXPRESSION, "Server:CUSTNO");
            return oSource;
        }

        // A child source joined by CUSTNO whose rows are found with the server's Seek through the join blocks.
        internal static bVirtualDataSource Child(object oServer, uint dwOptions)
        {
            // The O_ prefix turns the child's fields into O_ORDNO and O_CUSTNO, so its CUSTNO
            // stays apart from the parent's CUSTNO.
            bVirtualDataSource oSource = new bVirtualDataSource(oServer, dwOptions);
            oSource.Info(BVDSI_JOINVALUEEXPRESSION, "Server:CUSTNO");
            oSource.Info(BVDSI_JOINGOTOPEXPRESSION, "Server:Seek(uJoinKey)");
            oSource.Info(BVDSI_JOINGOBOTTOMEXPRESSION, "Server:Seek(uJoinKey, .F., .T.)");
            oSource.Info(BVDSI_JOINSEARCHEXPRESSION, "Server:Seek(uJoinKey)");
            oSource.Info(BVDSI_FIELDPREFIX, "O_");
            return oSource;
        }

        /// <summary>
        /// The first source added is the parent, so its fields come first and its record number
        /// forms the high part of RecNo.
        /// </summary>
        internal static bVirtualServer Join(uint dwOptions)
        {
            bVirtualServer oServer = new bVirtualServer();
            oServer.DataSourceAdd(Parent(Customers()));
            oServer.DataSourceAdd(Child(Orders(), dwOptions));
            return oServer;
        }

        /// <summary>
        /// Field 3 is O_ORDNO in Join's layout (CUSTNO, NAME, O_ORDNO, O_CUSTNO); a customer
        /// without an order reads 0 there, giving "Bert/0".
        /// </summary>
        internal static string Row(bVirtualServer oServer) => ((string)oServer.FIELDGET("NAME")).TrimEnd() + "/" + (int)oServer.FIELDGET(3);

        internal static string Forward(bVirtualServer oServer)
        {
            List<string> aRows = new List<string>();
            // Walks from GoTop until EoF; the position where EoF turns true is not read.
            for (oServer.GoTop(); !(bool)oServer.EoF; oServer.Skip(1)) aRows.Add(Row(oServer));
            return string.Join(" ", aRows);
        }

        internal static string Backward(bVirtualServer oServer)
        {
            List<string> aRows = new List<string>();
            // Inserting at index 0 while walking back from GoBottom yields forward order, so the
            // result compares directly with Forward's string.
            for (oServer.GoBottom(); !(bool)oServer.BoF; oServer.Skip(-1)) aRows.Insert(0, Row(oServer));
            return string.Join(" ", aRows);
        }

        /// <summary>
        /// Collects column 0, the field name, of each DBStruct row.
        /// </summary>
        internal static List<string> Names(__Usual aStruct)
        {
            List<string> aNames = new List<string>();
            for (int i = 0; i < ALen((__Array)aStruct); i++) aNames.Add((string)((__Array)aStruct)[i, 0]);
            return aNames;
        }
    }

    /// <summary>
    /// Tests on in-memory array tables; each test builds its own servers, so none depends on
    /// another's position.
    /// </summary>
    public class bVirtualServerTests
    {
        [Fact]
        public void SourcesAreJoinedWithPrefixesAndFieldLists()
        {
            bVirtualServer oServer = new bVirtualServer();
            bArrayServer oCustomers = VData.Customers();
            bVirtualDataSource oParent = VData.Parent(oCustomers);
            oParent.Info(BVDSI_FIELDPREFIX, "C_");
            // The lowercase "name" still selects NAME, and only the listed parent fields appear,
            // so the customers' CUSTNO is dropped.
            oParent.Info(BVDSI_FIELDLIST, VData.R("name"));
            // With BVDSO_EXCLUDEFIELDLIST the list names fields to drop, leaving only O_ORDNO from
            // this child.
            bVirtualDataSource oChild = VData.Child(VData.Orders(), BVDSO_RELATION_1_N | BVDSO_EXCLUDEFIELDLIST);
            oChild.Info(BVDSI_FIELDLIST, VData.R("CUSTNO"));
            // This source sets no prefix, and BVDSO_AUTOFIELDPREFIX yields "_ORDNO" and "_CUSTNO"
            // for an array server; a DBF source gets its file name before the underscore, as the
            // last class shows.
            bVirtualDataSource oAuto = new bVirtualDataSource(VData.Orders(), BVDSO_RELATION_1_1 | BVDSO_AUTOFIELDPREFIX);
            Assert.True(oServer.DataSourceAdd(oParent));
            Assert.True(oServer.DataSourceAdd(oChild));
            Assert.True(oServer.DataSourceAdd(oAuto));
            // Adding a source that is already present fails, and the count stays 3.
            Assert.False(oServer.DataSourceAdd(oChild));

            Assert.Equal(new List<string> { "C_NAME", "O_ORDNO", "_ORDNO", "_CUSTNO" }, VData.Names(oServer.DBStruct));
            Assert.Equal("N", (string)((__Array)oServer.DBStruct)[1, 1]);
            Assert.Equal(3, (int)((__Array)oServer.DBStruct)[1, 2]);
            // Column 4 of the structure repeats the prefixed name, the same value FieldInfo(5,
            // ...) returns in a later test.
            Assert.Equal("O_ORDNO", (string)((__Array)oServer.DBStruct)[1, 4]);
            Assert.Equal(3u, oServer.DataSourceCount);
            Assert.Same(oServer, __Usual.ToObject(oChild.Info(BVDSI_OWNER)));
            Assert.Same(oChild, oServer.DataSourceGet(2));
            // DataSourceGetPos finds a source by its wrapped server as well as by the source
            // itself, counting from 1.
            Assert.Equal(1u, oServer.DataSourceGetPos(new __Usual(oCustomers)));
            Assert.Equal(3u, oServer.DataSourceGetPos(new __Usual(oAuto)));
            // A position past DataSourceCount gives null rather than throwing.
            Assert.Null(oServer.DataSourceGet(4));

            // Removing shifts later sources down, so oAuto moves from 3 to 2, and the removed
            // source's owner becomes NIL.
            Assert.True(oServer.DataSourceRemove(oChild));
            Assert.False(oServer.DataSourceRemove(oChild));
            Assert.Equal(2u, oServer.DataSourceCount);
            Assert.Same(oAuto, oServer.DataSourceGet(2));
            Assert.True(oChild.Info(BVDSI_OWNER).IsNil);
            // DataSourceClear detaches the sources and resets their owners as well.
            Assert.True(oServer.DataSourceClear());
            Assert.Equal(0u, oServer.DataSourceCount);
            Assert.True(oParent.Info(BVDSI_OWNER).IsNil);
        }

        /// <summary>
        /// Each row gives the relation option, the expected rows and the RecCount, with -1 meaning
        /// unchecked. 1:1 gives one row per customer, and 1:N gives one row per order plus an empty
        /// row for a customer without orders. 1:NP adds a parent-only row before each customer's
        /// orders.
        /// </summary>
        [Theory]
        [InlineData(BVDSO_RELATION_1_1, "Anna/10 Bert/0 Carl/12", 3)]
        [InlineData(BVDSO_RELATION_1_NP, "Anna/0 Anna/10 Anna/11 Bert/0 Carl/0 Carl/12", 6)]
        [InlineData(BVDSO_RELATION_1_N, "Anna/10 Anna/11 Bert/0 Carl/12", -1)]
        public void JoinedRowsAreNavigatedBothWays(uint dwOptions, string cRows, int iRecCount)
        {
            bVirtualServer oServer = VData.Join(dwOptions);
            Assert.Equal(cRows, VData.Forward(oServer));
            Assert.Equal(cRows, VData.Backward(oServer));
            if (iRecCount >= 0) Assert.Equal(iRecCount, (int)oServer.RecCount); // 1:N counts parent + child - 1, an estimate

            oServer.GoBottom();
            // Carl's record 3 times the parent's factor 1000 plus the child's record 3 gives 3003
            // in all three relations.
            Assert.Equal(3003, (int)oServer.RecNo);
            Assert.Equal(3, (int)oServer.RowNo);
            Assert.Equal(3, (int)oServer.LastRow);
            Assert.Equal(3003, (int)oServer.LastRec);
            // EoFRecNo is one past the parent's last record times the factor: (3 + 1) * 1000 =
            // 4000.
            Assert.Equal(4000, (int)oServer.EoFRecNo);
            Assert.False((bool)oServer.EoF);
            oServer.Skip(1);
            Assert.True((bool)oServer.EoF);
            // Record 1001 is customer 1 with order record 1, which is Anna/10.
            oServer.GoTo(1001);
            Assert.Equal("Anna/10", VData.Row(oServer));
            // Only 1:NP has a row before Anna/10, the parent-only Anna/0, so one more step is
            // needed to reach BoF.
            if (dwOptions == BVDSO_RELATION_1_NP)
            {
                oServer.Skip(-1);
                Assert.False((bool)oServer.BoF);
            }
            oServer.Skip(-1);
            Assert.True((bool)oServer.BoF);
            // A skip into BoF leaves the server on the first row, the first entry of cRows.
            Assert.Equal(cRows.Substring(0, cRows.IndexOf(' ')), VData.Row(oServer));
            // Assigning RecNo moves like GoTo: 3003 splits into parent record 3 and child record
            // 3.
            oServer.RecNo = 3003;
            Assert.Equal("Carl/12", VData.Row(oServer));
        }

        [Fact]
        public void FieldsAreReadAndWrittenThroughTheirSources()
        {
            bVirtualServer oServer = VData.Join(BVDSO_RELATION_1_N);
            // FieldPos accepts a name or a symbol and returns 0 for a number past the four fields.
            Assert.Equal(3, (int)oServer.FieldPos("O_ORDNO"));
            Assert.Equal(3, (int)oServer.FieldPos(new __Symbol("O_ORDNO")));
            Assert.Equal(0, (int)oServer.FieldPos(5));
            // The first FieldInfo argument selects a structure column counted from 1: 1 name, 2
            // type, 3 length, 4 decimals, 5 the name again. The second argument selects the field
            // by number or by its name in the joined structure.
            Assert.Equal("NAME", (string)oServer.FieldInfo(1, 2));
            Assert.Equal("N", (string)oServer.FieldInfo(2, "O_CUSTNO"));
            Assert.Equal(8, (int)oServer.FieldInfo(3, "NAME"));
            Assert.Equal(0, (int)oServer.FieldInfo(4, 3));
            Assert.Equal("O_ORDNO", (string)oServer.FieldInfo(5, 3));
            Assert.Equal("C", (string)((FieldSpec)__Usual.ToObject(oServer.FieldSpec("NAME"))).ValType);
            Assert.Equal("O_CUSTNO", (string)oServer.FieldSym(4));
            Assert.Equal("O_ORDNO", (string)((HyperLabel)__Usual.ToObject(oServer.FieldHyperLabel(3))).Caption);

            // Record 2000 is Bert with child record 0, so the child's fields read as empty
            // numbers.
            oServer.GoTo(2000);
            Assert.Equal("Bert", ((string)oServer.FIELDGET(2)).TrimEnd());
            Assert.Equal(0, (int)oServer.FIELDGET("O_ORDNO"));
            Assert.Equal(0, (int)oServer.FIELDGET("O_CUSTNO"));

            oServer.GoTop();
            // FIELDPUT writes O_ORDNO through the child source, and the next read returns the new
            // value.
            oServer.FIELDPUT("O_ORDNO", 15);
            Assert.Equal(15, (int)oServer.FIELDGET("O_ORDNO"));
            // With ReadOnly set, FIELDPUT is ignored without an error and the earlier 15 remains.
            oServer.ReadOnly = true;
            oServer.FIELDPUT("O_ORDNO", 16);
            Assert.Equal(15, (int)oServer.FIELDGET("O_ORDNO"));
        }

        [Fact]
        public void PropertiesArePutReadAndDeleted()
        {
            bVirtualServer oServer = new bVirtualServer();
            __Symbol symColor = new __Symbol("COLOR");
            // PropertyGet returns the given default while the property is missing.
            Assert.False((bool)oServer.PropertyExist(symColor));
            Assert.Equal("none", (string)oServer.PropertyGet(symColor, "none"));
            oServer.PropertyPut(symColor, "red");
            // A second put overwrites the first value.
            oServer.PropertyPut(symColor, "blue");
            Assert.True((bool)oServer.PropertyExist(symColor));
            Assert.Equal("blue", (string)oServer.PropertyGet(symColor, "none"));
            Assert.True((bool)oServer.PropertyDelete(symColor));
            // PropertyDelete reports false once nothing is left to delete.
            Assert.False((bool)oServer.PropertyDelete(symColor));
            Assert.False((bool)oServer.PropertyExist(symColor));
        }

        [Fact]
        public void PositionIsSavedRestoredAndReleased()
        {
            bVirtualServer oServer = VData.Join(BVDSO_RELATION_1_N);
            oServer.GoTo(1002);
            // The saved position is Anna's second order at 1002, so restoring after GoBottom
            // brings back both the row and the record number.
            __Usual aSaved = oServer.RecordSave();
            oServer.GoBottom();
            Assert.True((bool)oServer.RecordRestore(aSaved));
            Assert.Equal("Anna/11", VData.Row(oServer));
            Assert.Equal(1002, (int)oServer.RecNo);
            Assert.True((bool)oServer.RecordRelease(aSaved));
        }

        [Fact]
        public void MoveErrorsReachTheClientAndNotificationControlReachesTheSources()
        {
            bVirtualServer oServer = VData.Join(BVDSO_RELATION_1_N);
            Client oClient = new Client();
            oServer.RegisterClient(oClient);
            // The child's GoTop expression calls a method the array server lacks, so each GoTop
            // that reaches the child fails.
            oServer.DataSourceGet(2).Info(BVDSI_JOINGOTOPEXPRESSION, "Server:NoSuchMethod(uJoinKey)");
            Assert.False((bool)oServer.GoTop());
            // The client receives exactly one error for the failed move, tagged GOTOP, and the
            // server's Status description is prefixed with the class name.
            Error oError = (Error)__Usual.ToObject(Assert.Single(oClient.Errors));
            Assert.Equal("GOTOP", (string)oError.FuncSym);
            Assert.StartsWith("BVIRTUALSERVER: ", (string)((HyperLabel)__Usual.ToObject(oServer.Status)).Description);
            // When the client throws during error handling, the exception passes out of GoTop
            // unchanged.
            oClient.lThrowOnError = true;
            Assert.Throws<InvalidOperationException>(() => oServer.GoTop());
            oClient.lThrowOnError = false;
            Assert.False((bool)oServer.GoTop());
            // Three failed GoTops produce three errors, including the one that threw.
            Assert.Equal(3, oClient.Errors.Count);
            // The suspension counters are back to 0 on the server and on the child's server after
            // both the returned failure and the thrown one.
            Assert.Equal(0, oServer.SuspendNotificationCount);
            Assert.Equal(0, (int)((bArrayServer)oServer.DataSourceGet(2).Server).SuspendNotificationCount);
            oClient.Notifications.Clear();
            oServer.Skip(1);
            // A working Skip(1) still notifies after the failures, with the same 2, 3 pair that
            // Skip and GoTo produce elsewhere.
            Assert.Equal(new List<int> { 2, 3 }, oClient.Notifications);

            bVirtualServer oOther = VData.Join(BVDSO_RELATION_1_N);
            oOther.DataSourceGet(2).Info(BVDSI_JOINGOTOPEXPRESSION, "Server:NoSuchMethod(uJoinKey)");
            // With no client registered, the failure is thrown as an Error.
            Assert.Throws<Error>(() => oOther.GoTop());
            bArrayServer oCustomers = (bArrayServer)oOther.DataSourceGet(1).Server;
            // SuspendNotification counts up on the server and on the parent's server, and
            // ResetNotification sets the parent's count back to 0.
            oOther.SuspendNotification();
            Assert.Equal(1, oOther.SuspendNotificationCount);
            Assert.Equal(1, (int)oCustomers.SuspendNotificationCount);
            oOther.ResetNotification();
            Assert.Equal(0, (int)oCustomers.SuspendNotificationCount);
        }

        // ---- edge cases ----

        [Fact]
        public void InfoItemsAndTheirComputedValues()
        {
            bVirtualServer oServer = VData.Join(BVDSO_RELATION_1_N);
            bVirtualDataSource oParent = oServer.DataSourceGet(1), oChild = oServer.DataSourceGet(2);
            // Setting a join value expression also compiles it into BVDSI_JOINVALUEBLOCK.
            Assert.True(IsCodeBlock(oChild.Info(BVDSI_JOINVALUEBLOCK)));
            // The parent's factor is 1000 and the last source's is 1, which is how 3003 splits
            // into 3 and 3.
            Assert.Equal(1000, (int)oParent.Info(BVDSI_RECORDFACTOR));
            Assert.Equal(1, (int)oChild.Info(BVDSI_RECORDFACTOR));
            oServer.GoTo(3003);
            Assert.Equal(3, (int)oParent.Info(BVDSI_JOINKEY));
            Assert.Equal(3, (int)oChild.Info(BVDSI_JOINVALUE));
            // The child has no join key expression, so its key is NIL; the 3 above is its join
            // value, the CUSTNO of its current row.
            Assert.True(oChild.Info(BVDSI_JOINKEY).IsNil);
            // Without a row number expression the child adds 0 to RowNo.
            Assert.Equal(0, (int)oChild.Info(BVDSI_ROWNO));
            oChild.Info(BVDSI_ROWNOEXPRESSION, "Server:RecNo * 10");
            oChild.Info(BVDSI_ROWNOLASTEXPRESSION, "Server:LastRec");
            // The child's row number 3 * 10 = 30 plus the parent's row 3 gives 33. LastRow
            // likewise adds the child's LastRec 3 to the parent's 3, giving 6.
            Assert.Equal(33, (int)oServer.RowNo);
            Assert.Equal(6, (int)oServer.LastRow);
            // An empty expression removes the compiled block as well as the text.
            oChild.Info(BVDSI_ROWNOEXPRESSION, "");
            Assert.True(oChild.Info(BVDSI_ROWNOBLOCK).IsNil);
            // Item 19 reads as NIL here.
            Assert.True(oChild.Info(19).IsNil);
        }

        [Fact]
        public void RecordNumbersComposeTheSourcesRecordNumbers()
        {
            bVirtualServer oServer = new bVirtualServer();
            // With no sources there is no record, GoTop fails, and BoF and EoF are both true.
            Assert.Equal(0, (int)oServer.RecNo);
            Assert.False((bool)oServer.GoTop());
            Assert.True((bool)oServer.BoF && (bool)oServer.EoF);
            Assert.False((bool)oServer.Used);

            oServer = VData.Join(BVDSO_RELATION_1_N);
            // a parent-only number puts the child on the parent's first row
            oServer.GoTo(1000);
            Assert.Equal("Anna/10", VData.Row(oServer));
            // The parent-only number 1000 is completed to 1001, which is child record 1.
            Assert.Equal(1001, (int)oServer.RecNo);
            Assert.True((bool)oServer.Used);

            // the parent's factor is a power of ten above twice the child's last record
            __Array aRows = new __Array();
            // 600 orders for Anna make the child's last record 600.
            for (int i = 1; i <= 600; i++) AAdd(aRows, VData.R(i, 1));
            bArrayServer oOrders = new bArrayServer(aRows, VData.R(VData.R("ORDNO", "N", 3, 0), VData.R("CUSTNO", "N", 3, 0)));
            oOrders.CreateOrder("Server:CUSTNO");
            oServer = new bVirtualServer();
            oServer.DataSourceAdd(VData.Parent(VData.Customers()));
            oServer.DataSourceAdd(VData.Child(oOrders, BVDSO_RELATION_1_N));
            double rFactor = (double)oServer.DataSourceGet(1).Info(BVDSI_RECORDFACTOR);
            // Twice 600 is 1200, so the factor cannot be 1000; the test checks only that it is a
            // power of ten of at least 10000.
            Assert.True(rFactor >= 10000);
            Assert.Equal(0d, Math.Log10(rFactor) % 1);
            oServer.GoTo(rFactor + 600);
            Assert.Equal("Anna/600", VData.Row(oServer));
            // Parent record 2 with child part 0 is Bert, who has no orders, so RecNo stays at the
            // bare 2 * factor.
            oServer.GoTo(2 * rFactor);
            Assert.Equal(2 * rFactor, (double)oServer.RecNo);
        }

        [Fact]
        public void RecCountOfOneSourceIsItsServersRecCount()
        {
            bVirtualServer oServer = new bVirtualServer();
            oServer.DataSourceAdd(VData.Parent(VData.Customers()));
            // With a single source no factor is applied, so RecCount is the customers' 3.
            Assert.Equal(3, (int)oServer.RecCount);
        }

        [Fact]
        public void MovesNotifyTheClientsWhoMayRefuseThem()
        {
            bVirtualServer oServer = VData.Join(BVDSO_RELATION_1_N);
            Client oClient = new Client();
            oServer.RegisterClient(oClient);
            oServer.GoBottom();
            oServer.Skip(-2);
            oServer.GoTop();
            oServer.GoTo(3003);
            // Each move sends 2 first and then a code that depends on the move: 4 after GoBottom,
            // 3 after Skip and GoTo, and 5 after GoTop.
            Assert.Equal(new List<int> { 2, 4, 2, 3, 2, 5, 2, 3 }, oClient.Notifications);
            // Once the client refuses, moves return false and the position stays at Carl/12.
            oClient.lRefuseMove = true;
            Assert.False((bool)oServer.Skip(-1));
            Assert.False((bool)oServer.GoTop());
            Assert.Equal("Carl/12", VData.Row(oServer));
        }

        [Fact]
        public void ThreeChainedSourcesJoinEachOnItsParent()
        {
            bVirtualServer oServer = new bVirtualServer();
            oServer.DataSourceAdd(VData.Parent(VData.Customers()));
            bVirtualDataSource oOrders = VData.Child(VData.Orders(), BVDSO_RELATION_1_NP);
            // The orders' own join key ORDNO is what the third source, the items, is matched on,
            // while the orders still match customers on CUSTNO.
            oOrders.Info(BVDSI_JOINKEYEXPRESSION, "Server:ORDNO");
            oServer.DataSourceAdd(oOrders);
            bArrayServer oItems = new bArrayServer(VData.R(VData.R(1, "cup"), VData.R(10, "pen"), VData.R(12, "ink")), VData.R(VData.R("ORDNO", "N", 3, 0), VData.R("ITEM", "C", 5, 0)));
            oItems.CreateOrder("Server:ORDNO");
            // The item source has no prefix and no GOBOTTOM expression, and under 1:1 an item row
            // is empty when no item carries the order's number.
            bVirtualDataSource oItem = new bVirtualDataSource(oItems, BVDSO_RELATION_1_1);
            oItem.Info(BVDSI_JOINVALUEEXPRESSION, "Server:ORDNO");
            oItem.Info(BVDSI_JOINGOTOPEXPRESSION, "Server:Seek(uJoinKey)");
            oItem.Info(BVDSI_JOINSEARCHEXPRESSION, "Server:Seek(uJoinKey)");
            oServer.DataSourceAdd(oItem);
            List<string> aRows = new List<string>();
            for (oServer.GoTop(); !(bool)oServer.EoF; oServer.Skip(1)) aRows.Add(VData.Row(oServer) + "/" + ((string)oServer.FIELDGET("ITEM")).TrimEnd());
            // Parent-only order rows carry ORDNO 0, so no item matches them, and the cup of order
            // 1 never appears because there is no order 1.
            Assert.Equal("Anna/0/ Anna/10/pen Anna/11/ Bert/0/ Carl/0/ Carl/12/ink", string.Join(" ", aRows));
        }

        [Fact]
        public void NullRowsGiveEmptyValuesOrSpacesAsTheOptionsSay()
        {
            bVirtualServer oServer = new bVirtualServer();
            oServer.DataSourceAdd(VData.Parent(VData.Orders()));
            bArrayServer oCustomers = VData.Customers();
            oCustomers.CreateOrder("Server:CUSTNO");
            // Here the customers are the child, so each order shows its customer's NAME, and the
            // empty prefix keeps NAME unprefixed.
            bVirtualDataSource oChild = VData.Child(oCustomers, BVDSO_RELATION_1_1 | BVDSO_EMPTYFIELDVALUE_STRINGWITHSPACE);
            oChild.Info(BVDSI_FIELDPREFIX, "");
            oServer.DataSourceAdd(oChild);
            oServer.GoTop();
            Assert.Equal("Anna", (string)oServer.FIELDGET("NAME"));
            // Adding 5 to the key makes the first order look for customer 6, which does not exist.
            oServer.DataSourceGet(1).Info(BVDSI_JOINKEYEXPRESSION, "Server:CUSTNO + 5");
            oServer.GoTop();
            // With BVDSO_EMPTYFIELDVALUE_STRINGWITHSPACE the missing NAME reads as 8 spaces, the
            // field's length.
            Assert.Equal("        ", (string)oServer.FIELDGET("NAME"));
        }
    }

    /// <summary>
    /// The WorkArea collection keeps these DBF tests from running in parallel with other tests in
    /// that collection.
    /// </summary>
    [Collection("WorkArea")]
    public class bVirtualServerDbfTests : IDisposable
    {
        /// <summary>
        /// A new GUID folder for each test instance keeps the orders.dbf files of different tests
        /// apart.
        /// </summary>
        private readonly string cDir = Path.Combine(Path.GetTempPath(), "bVirtualTests_" + Guid.NewGuid().ToString("N"));
        private readonly List<DbServer> aOpen = new List<DbServer>();

        /// <summary>
        /// Each opened server is closed before the folder with its DBF and index files is deleted.
        /// </summary>
        public void Dispose()
        {
            foreach (DbServer oServer in aOpen) oServer.Close();
            Directory.Delete(cDir, true);
        }

        // ORDERS.DBF with the orders of VData, indexed on CUSTNO.
        private bDBServer Orders()
        {
            Directory.CreateDirectory(cDir);
            string cFile = Path.Combine(cDir, "orders.dbf");
            DbCreate(cFile, VData.R(VData.R("ORDNO", "N", 3, 0), VData.R("CUSTNO", "N", 3, 0)));
            bDBServer oServer = new bDBServer(cFile);
            aOpen.Add(oServer);
            foreach (int[] aRow in new[] { new[] { 10, 1 }, new[] { 11, 1 }, new[] { 12, 3 } })
            {
                // Each Append adds an empty record that the two FIELDPUT calls then fill.
                oServer.Append();
                oServer.FIELDPUT("ORDNO", aRow[0]);
                oServer.FIELDPUT("CUSTNO", aRow[1]);
            }
            // The CUSTNO index gives the child's server a key to seek on.
            oServer.CreateIndex(Path.Combine(cDir, "orders_c"), "CUSTNO");
            return oServer;
        }

        [Theory]
        [InlineData(BVDSO_RELATION_1_N | BVDSO_SERVER_SEEK | BVDSO_SERVER_SEEK_LAST, "Anna/10 Anna/11 Bert/0 Carl/12")]
        [InlineData(BVDSO_RELATION_1_NP | BVDSO_SERVER_SEEK, "Anna/0 Anna/10 Anna/11 Bert/0 Carl/0 Carl/12")]
        public void ADbfChildIsFoundWithItsIndex(uint dwOptions, string cRows)
        {
            bVirtualServer oServer = new bVirtualServer();
            oServer.DataSourceAdd(VData.Parent(VData.Customers()));
            // No join Seek expressions are set here; the BVDSO_SERVER_SEEK options make the DBF's
            // index find the child rows, and the 1:N case also sets BVDSO_SERVER_SEEK_LAST.
            bVirtualDataSource oChild = new bVirtualDataSource(Orders(), dwOptions | BVDSO_AUTOFIELDPREFIX);
            oChild.Info(BVDSI_JOINVALUEEXPRESSION, "Server:CUSTNO");
            oServer.DataSourceAdd(oChild);
            // The parent keeps its unprefixed names, while the automatic prefix for the DBF child
            // comes from its file name, ORDERS_.
            Assert.Equal(new List<string> { "CUSTNO", "NAME", "ORDERS_ORDNO", "ORDERS_CUSTNO" }, VData.Names(oServer.DBStruct));
            Assert.Equal(cRows, VData.Forward(oServer));
            Assert.Equal(cRows, VData.Backward(oServer));
            oServer.GoTo(1002);
            Assert.Equal("Anna/11", VData.Row(oServer));
            // Saving and restoring a position works with the DBF child just as with the array
            // child.
            __Usual aSaved = oServer.RecordSave();
            oServer.GoTop();
            oServer.RecordRestore(aSaved);
            Assert.Equal("Anna/11", VData.Row(oServer));
        }
    }
}
