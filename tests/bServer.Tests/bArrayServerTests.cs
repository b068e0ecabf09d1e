/*
 * Exercises bArrayServer, a data server over an in-memory array, through the calls a DbServer
 * client would make. Each test builds a fresh server from Data.Customers (four rows, five fields)
 * or Data.Orders, then moves, edits, orders, filters, relates or copies it, and checks names,
 * record numbers and counts worked out from those rows. Client stands in for a registered window:
 * it captures notification codes and error objects, and it can refuse a move or throw. The class
 * is in the xUnit "WorkArea" collection, so it does not run in parallel with other tests in that
 * collection that change the global work-area selection or SetDeleted.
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
	// A window-like client: records notifications and errors, and may refuse moves.
	public class Client
	{
		/// <summary>
		/// The first argument of each Notify call, as an int notification code, kept in call order
		/// so tests can compare whole sequences such as {2, 3}.
		/// </summary>
		public List<int> Notifications = new List<int>();
		public List<__Usual> Descriptions = new List<__Usual>();
		public List<__Usual> Errors = new List<__Usual>();
		/// <summary>
		/// When set, Notify answers false to code 2. ClientsAreNotifiedAndMayRefuseAMove shows this
		/// makes GoTop fail and leaves the record where it was.
		/// </summary>
		public bool lRefuseMove;
		/// <summary>
		/// Lets a test check that an exception thrown by the client's handler reaches the caller of
		/// the failing server method.
		/// </summary>
		public bool lThrowOnError;

		public __Usual Notify(params __Usual[] args)
		{
			// Records the code and, if present, the second argument, using NIL when there is none,
			// so the two lists stay the same length.
			Notifications.Add((int)args[0]);
			Descriptions.Add(args.Length > 1 ? args[1] : __Usual._NIL);
			// Answers true for every call except code 2 when lRefuseMove is set.
			return !((int)args[0] == 2 && lRefuseMove);
		}

		public __Usual Error(params __Usual[] args)
		{
			// Stores the error object itself, so AnErrorReachesTheClientAndErrInfo can check it is
			// the same instance as the server's ErrInfo.
			Errors.Add(args[0]);
			if (lThrowOnError) throw new InvalidOperationException("client");
			return __Usual._NIL;
		}
	}

	internal static class Data
	{
		/// <summary>
		/// Builds both table rows and the rows of a structure array, which are {name, type, length,
		/// decimals}.
		/// </summary>
		internal static __Array Row(params __Usual[] values) => new __Array(values);

		// 1 Miller/Berlin 30, 2 Adams/Paris 10, 3 Brown/Berlin 20, 4 Clark/Rome 50
		internal static bArrayServer Customers() => new bArrayServer(
			Row(Row(30, "Miller", "Berlin", true, new __Date(1970, 1, 1)),
				Row(10, "Adams", "Paris", false, new __Date(1980, 2, 2)),
				Row(20, "Brown", "Berlin", true, new __Date(1990, 3, 3)),
				Row(50, "Clark", "Rome", true, new __Date(1960, 4, 4))),
			Row(Row("CUSTNO", "N", 5, 0), Row("LASTNAME", "C", 10, 0), Row("CITY", "C", 10, 0), Row("ACTIVE", "L", 1, 0), Row("BORN", "D", 8, 0)));

		// orders of the customers: 30 A, 10 B, 30 C, 20 D
		internal static bArrayServer Orders() => new bArrayServer(
			Row(Row(30, "A"), Row(10, "B"), Row(30, "C"), Row(20, "D")),
			Row(Row("CUSTNO", "N", 5, 0), Row("ITEM", "C", 5, 0)));

		/// <summary>
		/// Trims trailing blanks because LASTNAME is a C field of length 10 and comes back padded,
		/// as FieldGetFormatted shows with "Miller    ".
		/// </summary>
		internal static string Name(DataServer oServer) => ((string)oServer.FIELDGET("LASTNAME")).TrimEnd();

		/// <summary>
		/// Walks from GoTop to EoF, so the list follows the active order, filter, scopes and
		/// deleted setting. A test can then check all of them with a single list comparison.
		/// </summary>
		internal static List<string> Names(DataServer oServer)
		{
			List<string> aNames = new List<string>();
			for (oServer.GoTop(); !(bool)oServer.EoF; oServer.Skip(1))
			{
				aNames.Add(Name(oServer));
			}
			return aNames;
		}

		internal static string TempDir()
		{
			// A GUID in the folder name gives each call its own directory, so file tests cannot
			// collide with each other or with earlier runs.
			string cDir = Path.Combine(Path.GetTempPath(), "bServerTests_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(cDir);
			return cDir;
		}
	}

	[Collection("WorkArea")]
	public class bArrayServerTests
	{
		[Fact]
		public void FieldsAreReadAndWrittenAndFieldPutAtEofAppends()
		{
			bArrayServer oServer = Data.Customers();
			// Field positions are 1-based. CITY is the third structure row.
			Assert.Equal(3, (int)oServer.FieldPos("CITY"));
			// A symbol works as a field name, and lower case still finds LASTNAME.
			Assert.Equal(2, (int)oServer.FieldPos(new __Symbol("lastname")));
			Assert.Equal(30, (int)oServer.FIELDGET(1));
			Assert.Equal("Miller", Data.Name(oServer));
			// FieldInfo 2 gives the field type and 3 gives its length, so LASTNAME yields "C" and
			// 10.
			Assert.Equal("C", (string)oServer.FieldInfo(2, "LASTNAME"));
			Assert.Equal(10, (int)oServer.FieldInfo(3, "LASTNAME"));
			Assert.Equal("CITY", (string)oServer.FieldSym(3));
			Assert.Equal("Miller    ", (string)oServer.FieldGetFormatted("LASTNAME"));
			Assert.Equal(10, (int)((FieldSpec)__Usual.ToObject(oServer.FieldSpec("CITY"))).Length);
			Assert.Equal("ACTIVE", (string)((HyperLabel)__Usual.ToObject(oServer.FieldHyperLabel(4))).Name);
			// DBStruct is indexed from 0 here, so [4, 0] is the name of the fifth field, BORN, and
			// [4, 1] is its type.
			Assert.Equal("BORN", (string)((__Array)oServer.DBStruct)[4, 0]);
			Assert.Equal("D", (string)((__Array)oServer.DBStruct)[4, 1]);
			// The default value follows the field type: an empty string for C and false for L.
			Assert.Equal("", (string)oServer.DefaultValue("LASTNAME"));
			Assert.False((bool)oServer.DefaultValue("ACTIVE"));

			// The 17-character value is cut to CITY's length of 10, giving "Berlin-Mit".
			oServer.FIELDPUT("CITY", "Berlin-Mitte-Nord");
			Assert.Equal("Berlin-Mit", (string)oServer.FIELDGET("CITY"));
			oServer.Commit();
			// After Commit, the change shows in the underlying Data array at row 0, column 2,
			// which is Miller's CITY.
			Assert.Equal("Berlin-Mit", (string)((__Array)oServer.Data)[0, 2]);

			// Moves to EoF, one past record 4. The FIELDPUT calls below then create a fifth record
			// instead of changing an existing one.
			oServer.GoBottom();
			oServer.Skip(1);
			Assert.True((bool)oServer.EoF);
			oServer.FIELDPUT("LASTNAME", "Evans");
			oServer.FIELDPUT("CUSTNO", 60);
			oServer.Commit();
			// The append took effect: LastRec is 5, the server sits on the new record 5 and is no
			// longer at EoF, and the natural order lists Evans last.
			Assert.Equal(5, (int)oServer.LastRec);
			Assert.Equal(5, (int)oServer.RecNo);
			Assert.False((bool)oServer.EoF);
			Assert.Equal("Evans", Data.Name(oServer));
			Assert.Equal(new List<string> { "Miller", "Adams", "Brown", "Clark", "Evans" }, Data.Names(oServer));
		}

		[Fact]
		public void NavigationStopsAtBothEnds()
		{
			bArrayServer oServer = Data.Customers();
			Assert.Equal(1, (int)oServer.RecNo);
			Assert.False((bool)oServer.BoF);
			// Skipping back from record 1 sets BoF but keeps the server on record 1.
			oServer.Skip(-1);
			Assert.True((bool)oServer.BoF);
			Assert.Equal(1, (int)oServer.RecNo);
			oServer.Skip(2);
			Assert.Equal(3, (int)oServer.RecNo);
			oServer.GoBottom();
			Assert.Equal(4, (int)oServer.RecNo);
			// Skipping past the last record leaves RecNo at LastRec + 1, which is 5.
			oServer.Skip(1);
			Assert.True((bool)oServer.EoF);
			Assert.Equal(5, (int)oServer.RecNo);
			oServer.Skip(-1);
			Assert.Equal(4, (int)oServer.RecNo);
			oServer.GoTo(2);
			Assert.Equal("Adams", Data.Name(oServer));
			oServer.RecNo = 3;
			Assert.Equal("Brown", Data.Name(oServer));
			// GoTo a record beyond LastRec gives EoF and adds no records: both LastRec and
			// RecCount stay at 4.
			oServer.GoTo(9);
			Assert.True((bool)oServer.EoF);
			Assert.Equal(4, (int)oServer.LastRec);
			Assert.Equal(4, (int)oServer.RecCount);
		}

		[Fact]
		public void DeletedRowsAreHiddenAsTheDeletedScopeSays()
		{
			bArrayServer oServer = Data.Customers();
			// SetDeleted is global and returns the old setting. The finally block restores it, so
			// other tests are not affected.
			bool lOld = XSharp.Core.Functions.SetDeleted(true);
			try
			{
				oServer.GoTo(2);
				oServer.Delete();
				Assert.True((bool)oServer.Deleted);
				// With SetDeleted on, the deleted Adams (record 2) is left out of the walk.
				Assert.Equal(new List<string> { "Miller", "Brown", "Clark" }, Data.Names(oServer));
				XSharp.Core.Functions.SetDeleted(false);
				Assert.Equal(4, Data.Names(oServer).Count);
				// BACTIVE hides deleted rows on this server alone, even though SetDeleted is now
				// off.
				oServer.DeletedScope = BACTIVE;      // hidden whatever SetDeleted says
				Assert.Equal(3, Data.Names(oServer).Count);
				// From Clark (record 4), two steps back pass Brown (3), skip the hidden Adams (2)
				// and end on Miller (1).
				oServer.GoBottom();
				oServer.Skip(-2);
				Assert.Equal("Miller", Data.Name(oServer));
				// BINACTIVE shows deleted rows again, so the walk has all four rows.
				oServer.DeletedScope = BINACTIVE;    // visible, and a Delete removes the row
				Assert.Equal(4, Data.Names(oServer).Count);
			}
			finally
			{
				XSharp.Core.Functions.SetDeleted(lOld);
			}
		}

		[Fact]
		public void DeleteRecallAndIrrevocableDelete()
		{
			bArrayServer oServer = Data.Customers();
			oServer.GoTo(2);
			// With the default deleted scope, Delete only marks the row. Recall and RecallAll
			// clear the mark, and records 2 and 3 remain.
			Assert.True((bool)oServer.Delete());
			Assert.True((bool)oServer.Deleted);
			oServer.Recall();
			Assert.False((bool)oServer.Deleted);
			oServer.Delete();
			oServer.GoTo(3);
			oServer.Delete();
			oServer.RecallAll();
			oServer.GoTo(2);
			Assert.False((bool)oServer.Deleted);

			oServer.CreateOrder("Server:LASTNAME");
			oServer.DeletedScope = BINACTIVE;
			// Under BINACTIVE, Delete removes Brown (record 3) from the array, so LastRec drops to
			// 3. Clark moves from record 4 to record 3, as the following Seek shows.
			oServer.Seek("Brown");
			Assert.True((bool)oServer.Delete());
			Assert.Equal(3, (int)oServer.LastRec);
			Assert.Equal(new List<string> { "Adams", "Clark", "Miller" }, Data.Names(oServer));
			Assert.True((bool)oServer.Seek("Clark"));
			Assert.Equal(3, (int)oServer.RecNo);

			// Order 0 is the natural order. The rows are now Miller, Adams, Clark. Deleting the
			// last one, Clark, leaves EoF, and one step back reaches Adams.
			oServer.SetOrder(0);
			oServer.GoBottom();
			oServer.Delete();
			Assert.True((bool)oServer.EoF);
			oServer.Skip(-1);
			Assert.Equal("Adams", Data.Name(oServer));
		}

		[Fact]
		public void OrdersSortSeekAndFollowFieldPut()
		{
			bArrayServer oServer = Data.Customers();
			// Record numbers are unchanged by the order: Clark is still record 4.
			Assert.True((bool)oServer.CreateOrder("Server:LASTNAME"));
			Assert.Equal(new List<string> { "Adams", "Brown", "Clark", "Miller" }, Data.Names(oServer));
			Assert.True((bool)oServer.Seek("Clark"));
			Assert.Equal(4, (int)oServer.RecNo);
			// The partial key "B" finds Brown because seeks compare only as many characters as the
			// key has.
			Assert.True((bool)oServer.Seek("B"));
			Assert.Equal("Brown", Data.Name(oServer));
			// A failed plain seek ends at EoF. A failed soft seek ("Bz") instead stops on the next
			// key, Clark.
			Assert.False((bool)oServer.Seek("Cz"));
			Assert.True((bool)oServer.EoF);
			Assert.False((bool)oServer.Seek("Bz", true));
			Assert.Equal("Clark", Data.Name(oServer));
			Assert.Equal("Clark", (string)oServer.OrderKeyVal);
			// OrderInfo 2 returns the key expression text as it was given.
			Assert.Equal("Server:LASTNAME", (string)oServer.OrderInfo(2));

			// keys follow FieldPut
			oServer.Seek("Adams");
			// Adams (record 2) becomes Zeta. After Commit the key moves to the end of the order,
			// and Seek finds it on record 2.
			oServer.FIELDPUT("LASTNAME", "Zeta");
			oServer.Commit();
			Assert.Equal(new List<string> { "Brown", "Clark", "Miller", "Zeta" }, Data.Names(oServer));
			Assert.True((bool)oServer.Seek("Zeta"));
			Assert.Equal(2, (int)oServer.RecNo);

			// a block key, descending, with a FOR condition
			Assert.True((bool)oServer.CreateOrder(Evaluate("{|Server| Server:CUSTNO}"), "Server:ACTIVE", NIL, true));
			// Order 2 has a block key, the FOR condition ACTIVE, no WHILE, and is descending. The
			// inactive Zeta (10) is left out. The remaining rows sort Clark 50, Miller 30, Brown
			// 20, which gives key count 3 and order count 2.
			oServer.SetOrder(2);
			Assert.Equal(new List<string> { "Clark", "Miller", "Brown" }, Data.Names(oServer));
			Assert.Equal(3, (int)oServer.OrderInfo(26));
			Assert.True((bool)oServer.OrderInfo(22));
			Assert.Equal("Server:ACTIVE", (string)oServer.OrderInfo(1));
			Assert.Equal(2, (int)oServer.OrderInfo(44));

			// WHILE stops the order at the first row it rejects
			oServer.CreateOrder("Server:CITY", NIL, "Server:CUSTNO < 50");
			// The CITY order reads Berlin (Miller 30, Brown 20), Paris (Zeta 10), Rome (Clark 50).
			// The WHILE CUSTNO < 50 ends it before Clark. The two Berlin rows keep record order.
			oServer.SetOrder(3);
			Assert.Equal(new List<string> { "Miller", "Brown", "Zeta" }, Data.Names(oServer));
			// The third argument seeks the last matching key, so of the two Berlin rows it lands
			// on Brown.
			Assert.True((bool)oServer.Seek("Berlin", false, true));
			Assert.Equal("Brown", Data.Name(oServer));
		}

		private static __Usual NIL => __Usual._NIL;

		[Fact]
		public void KeyCountAnswersForTheRequestedOrder()
		{
			bArrayServer oServer = Data.Customers();
			oServer.CreateOrder("Server:LASTNAME");
			oServer.CreateOrder("Server:CUSTNO");
			oServer.SetOrder(0);
			// The third argument picks the order to count, here order 1, while the natural order
			// is active.
			Assert.Equal(4, (int)oServer.OrderInfo(26, NIL, 1));
			oServer.SetOrder(1);
			oServer.OrderTopScope = "B";
			// The top scope "B" belongs to order 1 and drops Adams, giving 3 keys. The unscoped
			// order 2 still counts 4.
			Assert.Equal(3, (int)oServer.OrderInfo(26));
			Assert.Equal(4, (int)oServer.OrderInfo(26, NIL, 2));
		}

		[Fact]
		public void SeekLastSkipsHiddenKeysAndANewOrderKeepsEof()
		{
			bArrayServer oServer = Data.Customers();
			oServer.CreateOrder("Server:CITY");
			oServer.DeletedScope = BACTIVE;
			oServer.GoTo(3);
			oServer.Delete();
			// Brown (record 3) is the last Berlin key but is deleted and hidden by BACTIVE, so a
			// seek for the last Berlin lands on Miller (record 1).
			Assert.True((bool)oServer.Seek("Berlin", false, true));
			Assert.Equal(1, (int)oServer.RecNo);
			oServer.GoBottom();
			oServer.Skip(1);
			// Creating an order while at EoF keeps the server at EoF.
			oServer.CreateOrder("Server:CUSTNO");
			Assert.True((bool)oServer.EoF);
		}

		[Fact]
		public void ScopesLimitNavigationAndSeek()
		{
			bArrayServer oServer = Data.Customers();
			oServer.CreateOrder("Server:CUSTNO");
			// In CUSTNO order, scopes 20..30 leave Brown 20 and Miller 30. Seeks for 50 and 10
			// fail because they fall outside the scopes.
			oServer.OrderTopScope = 20;
			oServer.OrderBottomScope = 30;
			Assert.Equal(new List<string> { "Brown", "Miller" }, Data.Names(oServer));
			oServer.GoBottom();
			Assert.Equal("Miller", Data.Name(oServer));
			Assert.Equal(20, (int)oServer.OrderTopScope);
			Assert.False((bool)oServer.Seek(50));
			Assert.False((bool)oServer.Seek(10));
			Assert.True((bool)oServer.Seek(30));
			// a bottom scope between two keys, and one above every key
			oServer.OrderBottomScope = 40;
			oServer.GoBottom();
			Assert.Equal("Miller", Data.Name(oServer));
			Assert.Equal(2, (int)oServer.OrderInfo(26));
			oServer.OrderBottomScope = 60;
			oServer.GoBottom();
			Assert.Equal("Clark", Data.Name(oServer));
			oServer.OrderTopScope = NIL;
			oServer.OrderBottomScope = NIL;
			Assert.Equal(4, Data.Names(oServer).Count);

			// string scopes compare as many characters as the scope value has (SET EXACT off)
			oServer.CreateOrder("Server:LASTNAME");
			// The bottom scope "C" is compared on its one character, so Clark still passes.
			oServer.SetOrder(2);
			oServer.OrderTopScope = "B";
			oServer.OrderBottomScope = "C";
			Assert.Equal(new List<string> { "Brown", "Clark" }, Data.Names(oServer));
			Assert.Equal(2, (int)oServer.OrderInfo(26));
		}

		[Fact]
		public void FilterByStringAndBlockAndClearFilter()
		{
			bArrayServer oServer = Data.Customers();
			oServer.SetFilter("Server:CITY = 'Berlin'");
			// A string filter is kept as its text, and ClearFilter turns that text into an empty
			// string.
			Assert.Equal("Server:CITY = 'Berlin'", (string)oServer.Filter);
			Assert.Equal(new List<string> { "Miller", "Brown" }, Data.Names(oServer));
			// GoBottom respects the filter: it lands on Brown, the last Berlin row, not Clark.
			oServer.GoBottom();
			Assert.Equal("Brown", Data.Name(oServer));
			oServer.ClearFilter();
			Assert.Equal("", (string)oServer.Filter);
			Assert.Equal(4, Data.Names(oServer).Count);
			// A codeblock filter works too; it receives the server as its argument.
			oServer.SetFilter(Evaluate("{|Server| Server:ACTIVE}"));
			Assert.Equal(new List<string> { "Miller", "Brown", "Clark" }, Data.Names(oServer));
		}

		[Fact]
		public void RecordBufferPutGetAndRefresh()
		{
			bArrayServer oServer = Data.Customers();
			oServer.CreateOrder("Server:LASTNAME");
			oServer.Seek("Miller");
			// RecordGet returns the current row's values as a 0-based array, so [1] is LASTNAME.
			__Array aRecord = (__Array)oServer.RecordGet();
			aRecord[1] = "Aaron";
			oServer.RecordPut(aRecord);
			// RecordPut shows at once in FIELDGET and RecordGet, before any Commit.
			Assert.Equal("Aaron", Data.Name(oServer));
			Assert.Equal("Aaron", (string)((__Array)oServer.RecordGet())[1]);
			// Refresh discards the uncommitted buffer and brings Miller back.
			oServer.Refresh();
			Assert.Equal("Miller", Data.Name(oServer));
			// The uncommitted "Aaron" never moved the key: the step back from Miller reaches
			// Clark, and a seek for "Aaron" fails.
			oServer.Skip(-1);
			Assert.Equal("Clark", Data.Name(oServer));
			Assert.False((bool)oServer.Seek("Aaron"));
			Assert.True((bool)oServer.Seek("Miller"));
			oServer.RecordPut(aRecord);
			oServer.Commit();
			// After Commit, the order is rebuilt with Aaron first.
			Assert.Equal(new List<string> { "Aaron", "Adams", "Brown", "Clark" }, Data.Names(oServer));
		}

		[Fact]
		public void RecordSaveAndRestoreTakeTheRelatedChildAlong()
		{
			bArrayServer oServer = Data.Customers();
			bArrayServer oChild = Data.Orders();
			oChild.CreateOrder("Server:CUSTNO");
			// The child is ordered by CUSTNO: 10 B, 20 D, 30 A, 30 C. The relation positions it on
			// the parent's CUSTNO, so Brown (20) gives D.
			oServer.SetRelation(oChild, "Server:CUSTNO");
			oServer.GoTo(3);
			Assert.Equal("D", ((string)oChild.FIELDGET("ITEM")).TrimEnd());
			// GoBottom puts the child on C (record 3), which the relation itself would not choose.
			// RecordSave keeps this child position along with the parent's.
			oChild.GoBottom();
			__Usual uSaved = oServer.RecordSave();
			oServer.GoTo(1);
			// Miller (30) makes the relation pick the first key 30, which is A. RecordRestore then
			// brings back parent record 3 and child record 3 (C).
			Assert.Equal("A", ((string)oChild.FIELDGET("ITEM")).TrimEnd());
			oServer.RecordRestore(uSaved);
			Assert.Equal(3, (int)oServer.RecNo);
			Assert.Equal(3, (int)oChild.RecNo);

			oServer.CreateOrder("Server:LASTNAME");
			oServer.Seek("Adams");
			// In LASTNAME order, Adams has CUSTNO 10, so the child shows B.
			Assert.Equal("B", ((string)oChild.FIELDGET("ITEM")).TrimEnd());
			// a relation that fails is reported and not kept; SetRelation() clears them all
			Client oClient = new Client();
			oServer.RegisterClient(oClient);
			// The bad expression gives false and one error sent to the client. The next Skip, to
			// Brown, still moves the child to D, so the earlier relation stayed in place.
			Assert.False((bool)oServer.SetRelation(oChild, "Server:NOSUCH"));
			Assert.Single(oClient.Errors);
			Assert.True((bool)oServer.Skip(1));
			Assert.Equal("D", ((string)oChild.FIELDGET("ITEM")).TrimEnd());
			// SetRelation with no arguments removes the relation. The child stays on D after the
			// parent moves on to Clark (50).
			Assert.True((bool)oServer.SetRelation());
			oServer.Skip(1);
			Assert.Equal("D", ((string)oChild.FIELDGET("ITEM")).TrimEnd());
		}

		[Fact]
		public void SelectiveChildSeesOnlyTheParentsRows()
		{
			bArrayServer oServer = Data.Customers();
			bArrayServer oChild = Data.Orders();
			oChild.CreateOrder("Server:CUSTNO");
			// A symbol names the key field. The fourth argument, true, makes the child selective.
			// Relation returns the expression text whether asked by position (1) or by child
			// object.
			Assert.True((bool)oServer.SetRelation(oChild, new __Symbol("CUSTNO"), NIL, true));
			Assert.Equal("CUSTNO", (string)oServer.Relation(1));
			Assert.Equal("CUSTNO", (string)oServer.Relation(oChild));
			Assert.Same(oChild, __Usual.ToObject(((__Array)oServer.Children)[0]));

			oServer.GoTo(1);
			// Miller's CUSTNO is 30, so the selective child holds only A and C, and RecCount
			// counts just those 2.
			Assert.Equal(new List<string> { "A", "C" }, Items(oChild));
			Assert.Equal(2, (int)oChild.RecCount);
			oChild.GoTop();
			oChild.Skip(-1);
			Assert.True((bool)oChild.BoF);
			// 10 lies outside the parent's rows, so the seek fails and leaves EoF. The key
			// position there is reported as 5, one past the child's four rows.
			Assert.False((bool)oChild.Seek(10));
			Assert.True((bool)oChild.EoF);
			Assert.Equal(5, (int)oChild.OrderInfo(3));

			// Adams (10) narrows the child to B. Clark (50) has no orders, so the child is empty
			// and at both BoF and EoF.
			oServer.Skip(1);
			Assert.Equal(new List<string> { "B" }, Items(oChild));
			oChild.GoTop();
			oChild.Skip(-1);
			Assert.True((bool)oChild.BoF);
			oServer.GoBottom();
			Assert.Empty(Items(oChild));
			Assert.True((bool)oChild.BoF);
			Assert.True((bool)oChild.EoF);
		}

		private static List<string> Items(DataServer oServer)
		{
			List<string> aItems = new List<string>();
			for (oServer.GoTop(); !(bool)oServer.EoF; oServer.Skip(1))
			{
				aItems.Add(((string)oServer.FIELDGET("ITEM")).TrimEnd());
			}
			return aItems;
		}

		[Fact]
		public void EvalLocateAndLookupTable()
		{
			bArrayServer oServer = Data.Customers();
			List<string> aSeen = new List<string>();
			// The Collector codeblock is wrapped in a usual so it can be passed where Eval expects
			// a block argument.
			__Usual cbCollect = new __Usual(new Collector(aSeen));
			oServer.GoTo(2);
			// Although the server sits on record 2, Eval with FOR ACTIVE visits Miller, Brown and
			// Clark from the top. Afterwards the server is back on record 2.
			Assert.True((bool)oServer.Eval(cbCollect, "Server:ACTIVE"));
			Assert.Equal(new List<string> { "Miller", "Brown", "Clark" }, aSeen);
			Assert.Equal(2, (int)oServer.RecNo);
			aSeen.Clear();
			// The WHILE CUSTNO < 50 ends the run at Clark (50).
			oServer.Eval(cbCollect, NIL, "Server:CUSTNO < 50");
			Assert.Equal(new List<string> { "Miller", "Adams", "Brown" }, aSeen);
			aSeen.Clear();
			oServer.GoTo(2);
			// The fourth argument limits the run to 2 rows. Starting from the top again, it yields
			// Miller and Adams.
			oServer.Eval(cbCollect, NIL, NIL, 2);
			Assert.Equal(new List<string> { "Miller", "Adams" }, aSeen);

			Assert.True((bool)oServer.__Locate("Server:CITY = 'Rome'"));
			Assert.Equal("Clark", Data.Name(oServer));
			Assert.False((bool)oServer.__Locate("Server:CITY = 'Oslo'"));
			oServer.GoTo(1);
			// From Miller, the WHILE ACTIVE stops at the inactive Adams before any Rome or Paris
			// row is reached. Both locates therefore fail, even though Miller is active.
			Assert.False((bool)oServer.__Locate("Server:CITY = 'Rome'", "Server:ACTIVE"));
			oServer.GoTo(1);
			Assert.False((bool)oServer.__Locate("Server:CITY = 'Paris'", "Server:ACTIVE"));
			Assert.False((bool)oServer.__Locate("Server:CUSTNO > 60", NIL, 2));

			oServer.CreateOrder("Server:LASTNAME");
			// The table holds at most 3 rows of {LASTNAME, CITY} in the active order, and the
			// first is Adams/Paris.
			__Array aTable = (__Array)oServer.GetLookupTable(3, "LASTNAME", "CITY");
			Assert.Equal(3, aTable.Length);
			Assert.Equal("Adams", ((string)aTable[0, 0]).TrimEnd());
			Assert.Equal("Paris", ((string)aTable[0, 1]).TrimEnd());
			// The fourth argument is a start key. From Clark only Clark and Miller remain, so the
			// table has 2 rows even though the limit is 5.
			aTable = (__Array)oServer.GetLookupTable(5, "LASTNAME", "CUSTNO", "Clark");
			Assert.Equal(2, aTable.Length);
			Assert.Equal(50, (int)aTable[0, 1]);
		}

		private sealed class Collector : Codeblock
		{
			private readonly List<string> aSeen;

			public Collector(List<string> aSeen) : base(1)
			{
				this.aSeen = aSeen;
			}

			public override __Usual Eval(params __Usual[] args)
			{
				// The server arrives as the block's first argument.
				aSeen.Add(Data.Name((DataServer)__Usual.ToObject(args[0])));
				return true;
			}
		}

		[Fact]
		public void CopyToFileWritesSdfDelimitedAndDbf()
		{
			string cDir = Data.TempDir();
			bArrayServer oServer = Data.Customers();
			string cSdf = Path.Combine(cDir, "cust.txt");
			// Field numbers 2 and 1 give LASTNAME padded to 10 characters, then CUSTNO
			// right-aligned in 5. FOR ACTIVE drops Adams. Each line ends in CRLF.
			Assert.True((bool)oServer.CopyToFile(cSdf, Data.Row(2, 1), "Server:ACTIVE", NIL, NIL, new __Symbol("SDF")));
			Assert.Equal("Miller       30\r\nBrown        20\r\nClark        50\r\n", File.ReadAllText(cSdf));

			string cCsv = Path.Combine(cDir, "cust.csv");
			oServer.CopyToFile(cCsv, Data.Row("LASTNAME", "ACTIVE", "BORN"), NIL, NIL, NIL, new __Symbol("DELIMITED"), ";", new __Symbol("DOUBLE"));
			// The delimited format quotes strings and separates fields with ";". Logic values are
			// written as T/F and dates as yyyymmdd.
			Assert.StartsWith("\"Miller\";T;19700101\r\n\"Adams\";F;19800202\r\n", File.ReadAllText(cCsv));

			string cDbf = Path.Combine(cDir, "cust.dbf");
			oServer.GoTo(2);
			oServer.Delete();
			// The copy still holds 4 records, and the deleted Adams is readable at record 2. Only
			// the three listed fields are written.
			Assert.True((bool)oServer.CopyToFile(cDbf, Data.Row("LASTNAME", "CUSTNO", "BORN"), NIL, NIL, NIL, new __Symbol("DBF")));
			DbServer oDbf = new DbServer(cDbf);
			Assert.Equal(4, (int)oDbf.LastRec);
			Assert.Equal(3, (int)oDbf.FCount);
			oDbf.GoTo(2);
			Assert.Equal("Adams", ((string)oDbf.FIELDGET("LASTNAME")).TrimEnd());
			Assert.Equal(10, (int)oDbf.FIELDGET("CUSTNO"));
			Assert.Equal(new __Date(1980, 2, 2), (__Date)oDbf.FIELDGET("BORN"));
			// The DBF is closed before the folder is deleted, so the file is no longer held open.
			oDbf.Close();
			Directory.Delete(cDir, true);
		}

		[Fact]
		public void PropertiesArePutAndGot()
		{
			bArrayServer oServer = Data.Customers();
			__Symbol symColor = new __Symbol("COLOR");
			Assert.False((bool)oServer.PropertyExist(symColor));
			// With the property missing, PropertyGet returns the given default. The second
			// PropertyPut replaces the first value.
			Assert.Equal("red", (string)oServer.PropertyGet(symColor, "red"));
			oServer.PropertyPut(symColor, "blue");
			oServer.PropertyPut(symColor, "green");
			Assert.True((bool)oServer.PropertyExist(symColor));
			Assert.Equal("green", (string)oServer.PropertyGet(symColor, "red"));
		}

		[Fact]
		public void AnErrorReachesTheClientAndErrInfo()
		{
			bArrayServer oServer = Data.Customers();
			Client oClient = new Client();
			oServer.RegisterClient(oClient);
			oServer.GoTo(3);
			// With a client registered, the failed CreateOrder returns false instead of throwing.
			// The record stays 3, no order is added (order count 0), and notifications are not
			// left suspended.
			Assert.False((bool)oServer.CreateOrder("Server:NOSUCHFIELD + 1"));
			Assert.Equal(3, (int)oServer.RecNo);
			Assert.Single(oClient.Errors);
			// ErrInfo holds the same Error object the client got, with FuncSym naming the method,
			// CREATEORDER.
			Error oError = (Error)__Usual.ToObject(oServer.ErrInfo);
			Assert.Equal("CREATEORDER", oError.FuncSym);
			Assert.Same(oError, __Usual.ToObject(oClient.Errors[0]));
			Assert.Equal(0, (int)oServer.OrderInfo(44));
			Assert.Equal(0, (int)oServer.SuspendNotificationCount);
			Assert.StartsWith("BARRAYSERVER: ", (string)((HyperLabel)__Usual.ToObject(oServer.Status)).Description);

			// with no client the error is raised; a client whose handler throws does not silence later errors
			Assert.Throws<Error>(() => Data.Customers().CreateOrder("Server:NOSUCHFIELD + 1"));
			// The client's own exception reaches the caller, yet the handler was called, so its
			// list grows. One more failure then brings the total to 3 errors.
			oClient.lThrowOnError = true;
			Assert.Throws<InvalidOperationException>(() => oServer.CreateOrder("Server:NOSUCHFIELD + 1"));
			oClient.lThrowOnError = false;
			Assert.False((bool)oServer.CreateOrder("Server:NOSUCHFIELD + 1"));
			Assert.Equal(3, oClient.Errors.Count);

			// a filter that fails leaves the notifications on
			Assert.False((bool)oServer.SetFilter("Server:ISBN = 'x'"));
			// After a failed SetFilter, moves still notify: GoTo sends code 2 and then code 3.
			Assert.Equal(0, (int)oServer.SuspendNotificationCount);
			oClient.Notifications.Clear();
			oServer.GoTo(2);
			Assert.Equal(new List<int> { 2, 3 }, oClient.Notifications);
		}

		[Fact]
		public void ClientsAreNotifiedAndMayRefuseAMove()
		{
			bArrayServer oServer = Data.Customers();
			Client oClient = new Client();
			oServer.RegisterClient(oClient);
			oServer.Skip(1);
			// One Skip produces two notifications, 2 then 3. Refusing code 2 is what stops a move.
			Assert.Equal(new List<int> { 2, 3 }, oClient.Notifications);
			// While suspended, GoBottom sends nothing and the suspend count is 1.
			// ResetNotification does not replay the missed notifications, so the list still holds
			// 2.
			oServer.SuspendNotification();
			oServer.GoBottom();
			Assert.Equal(1, (int)oServer.SuspendNotificationCount);
			oServer.ResetNotification();
			Assert.Equal(2, oClient.Notifications.Count);
			oClient.lRefuseMove = true;
			// The refused code 2 makes GoTop return false and leaves the server on record 4.
			Assert.False((bool)oServer.GoTop());
			Assert.Equal(4, (int)oServer.RecNo);
		}

		private sealed class AreaServer : DbServer
		{
			public AreaServer(string cFile) : base(cFile)
			{
			}

			/// <summary>
			/// Exposes the work-area number, which is not otherwise reachable from outside the
			/// class, so the test can select that area.
			/// </summary>
			public uint Area => wWorkArea;
		}

		[Fact]
		public void FunctionsStepKeysAndSeekInAWorkArea()
		{
			Assert.Equal("Brown", (string)bValueIncrease("Browm"));
			Assert.Equal("C", (string)bValueIncrease("B\u00ff"));
			Assert.Equal("Browl", (string)bValueDecrease("Browm"));
			Assert.Equal(11, (int)bValueIncrease(10));
			Assert.Equal(new __Date(2000, 1, 1), (__Date)bValueIncrease(new __Date(1999, 12, 31)));
			Assert.True(bIsCodeblock(Evaluate("{|| 1}")));
			// A string holding block text is not a codeblock. Only the evaluated block counts.
			Assert.False(bIsCodeblock("{|| 1}"));
			// Lower-case "m" maps to 7 (String in __UsualType) and "N" maps to 3 (Float).
			Assert.Equal(7u, bUsualTypeFromValType("m"));
			Assert.Equal(3u, bUsualTypeFromValType("N"));

			string cDir = Data.TempDir();
			string cDbf = Path.Combine(cDir, "seek.dbf");
			Data.Customers().CopyToFile(cDbf, NIL, NIL, NIL, NIL, new __Symbol("DBF"));
			AreaServer oDbf = new AreaServer(cDbf);
			oDbf.CreateIndex(Path.Combine(cDir, "seekcity"), "CITY");
			// VoDbSelect makes the DBF's area current for the bdb functions below, and
			// bdbRestoreSelect goes back to the area that was selected before.
			VoDbSelect(oDbf.Area, out uint dwOld);
			// A seek for the last Berlin key in the CITY index ends on Brown, record 3 of the
			// copied data.
			Assert.True(bdbSeek("Berlin", false, true));
			Assert.Equal(3u, VoDbRecno());
			Assert.Equal("CITY", ((string)bdbOrderInfo(2)).Trim());
			Assert.Equal(4, (int)bdbOrderInfo(26));
			bdbRestoreSelect(dwOld);
			oDbf.Close();
			Directory.Delete(cDir, true);
		}
	}
}
