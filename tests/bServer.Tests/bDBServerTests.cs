/*
 * Tests for bDBServer over temporary .dbf tables. They cover record filters combined with index
 * orders, seeks, selective relations to table and array children, skip blocks, buffered record
 * state and named properties. Each test instance gets its own directory. Table and Customers build
 * tables in it, and every server they open goes into aOpen, so Dispose can close all of them
 * before deleting the directory. Recs and RecsBack walk the whole table forwards or backwards to
 * capture the visible record sequence that the assertions compare.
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
	/// <summary>
	/// Tests in one xUnit collection never run in parallel, which matters because SetDeleted,
	/// toggled in one test, is a global setting.
	/// </summary>
	[Collection("WorkArea")]
	public class bDBServerTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance per test, so each test gets a fresh directory; the "N"
		/// format yields 32 hex digits without hyphens.
		/// </summary>
		private readonly string cDir = Path.Combine(Path.GetTempPath(), "bdbserver-" + Guid.NewGuid().ToString("N"));
		private readonly List<DataServer> aOpen = new List<DataServer>();

		// {|oServer, n| ...} moving two records per step
		private sealed class SkipTwo : Codeblock
		{
			/// <summary>
			/// Declares two parameters, matching the server and step count that Eval receives.
			/// </summary>
			public SkipTwo() : base(2) { }
			/// <summary>
			/// Doubles the requested step, so Skip(2) from record 1 moves four records to record 5,
			/// and Skip(-1) from 5 lands on 3.
			/// </summary>
			public override __Usual Eval(params __Usual[] args) => VoDbSkip(2 * (int)args[1]);
		}

		public bDBServerTests()
		{
			Directory.CreateDirectory(cDir);
		}

		public void Dispose()
		{
			foreach (DataServer oServer in aOpen)
			{
				// Servers are closed first so their table and index files are released before the
				// recursive delete.
				oServer.Close();
			}
			Directory.Delete(cDir, true);
		}

		/// <summary>
		/// Used both for structure rows (name, type, length, decimals) and for data rows.
		/// </summary>
		private static __Array Row(params __Usual[] aValues) => new __Array(aValues);

		private T Keep<T>(T oServer) where T : DataServer
		{
			aOpen.Add(oServer);
			return oServer;
		}

		/// <summary>
		/// Rows are appended in argument order, so the n-th row becomes record n.
		/// </summary>
		private bDBServer Table(string cName, __Array aStruct, params __Array[] aRows)
		{
			string cFile = Path.Combine(cDir, cName + ".dbf");
			DbCreate(cFile, aStruct);
			bDBServer oServer = Keep(new bDBServer(cFile));
			foreach (__Array aRow in aRows)
			{
				oServer.Append();
				// FIELDPUT positions are 1-based, hence i + 1.
				for (int i = 0; i < (int)ALen(aRow); i++)
				{
					oServer.FIELDPUT(i + 1, aRow[i]);
				}
			}
			return oServer;
		}

		// 1 Miller/Berlin, 2 Adams/Paris, 3 Brown/Berlin, 4 Clark/Rome, 5 Davis/Paris; orders 1 NAME, 2 CITY;
		// NAME: Adams 2, Brown 3, Clark 4, Davis 5, Miller 1; CITY: Berlin 1 3, Paris 2 5, Rome 4. Natural order, top.
		private bDBServer Customers()
		{
			bDBServer oServer = Table("CUST", Row(Row("CUSTNO", "N", 5, 0), Row("NAME", "C", 10, 0), Row("CITY", "C", 10, 0)),
				Row(30, "Miller", "Berlin"), Row(10, "Adams", "Paris"), Row(20, "Brown", "Berlin"), Row(50, "Clark", "Rome"), Row(40, "Davis", "Paris"));
			oServer.CreateIndex("CNAME", "NAME");
			oServer.CreateIndex("CCITY", "CITY");
			// Selects natural record order so every test starts from the same order and position.
			oServer.SetOrder(0);
			oServer.GoTop();
			return oServer;
		}

		private static int Rec(DataServer oServer) => (int)oServer.RecNo;

		private static int[] Recs(DataServer oServer)
		{
			List<int> aRecs = new List<int>();
			// Stops at EoF, so the result lists only records visible under the current order and
			// filter.
			for (oServer.GoTop(); !(bool)oServer.EoF; oServer.Skip(1))
			{
				aRecs.Add(Rec(oServer));
			}
			return aRecs.ToArray();
		}

		private static int[] RecsBack(DataServer oServer)
		{
			List<int> aRecs = new List<int>();
			// Mirror of Recs, walking from the bottom until BoF.
			for (oServer.GoBottom(); !(bool)oServer.BoF; oServer.Skip(-1))
			{
				aRecs.Add(Rec(oServer));
			}
			return aRecs.ToArray();
		}

		// ---- a .dbf with an index: SetIndex, SetOrder, Seek, Skip ----
		[Fact]
		public void OpenSetIndexSeekAndSkip()
		{
			bDBServer oServer = Customers();
			oServer.ClearIndex();
			Assert.True((bool)oServer.SetIndex("CNAME"));
			Assert.True((bool)oServer.SetIndex("CCITY"));
			Assert.True((bool)oServer.SetOrder(2));
			// In CITY order Paris holds records 2 and 5, so the first hit is 2 and one skip
			// reaches 5.
			Assert.True((bool)oServer.Seek("Paris"));
			Assert.Equal(2, Rec(oServer));
			oServer.Skip(1);
			Assert.Equal(5, Rec(oServer));
			Assert.True((bool)oServer.SetOrder(1));
			Assert.Equal(new[] { 2, 3, 4, 5, 1 }, Recs(oServer));
			// "Bz" sorts between Brown and Clark; a failed non-soft seek leaves the server at EoF.
			Assert.False((bool)oServer.Seek("Bz"));
			Assert.True((bool)oServer.EoF);
		}

		// ---- record filter ----
		[Fact]
		public void RecordFilterIncludeWithoutOrder()
		{
			bDBServer oServer = Customers();
			oServer.GoBottom();
			// The sort flag orders the list and the duplicate flag drops the second 2, leaving 2,
			// 4, 5; the server lands on 2 even though it was at the bottom.
			Assert.True((bool)oServer.RecordFilterSet(Row(5, 2, 4, 2), DBRFM_INCLUDE, DBRFF_SORTRECORDS | DBRFF_REMOVEDUPLICATERECNO));
			Assert.Equal(2, Rec(oServer));
			Assert.Equal(new[] { 2, 4, 5 }, Recs(oServer));
			Assert.Equal(new[] { 5, 4, 2 }, RecsBack(oServer));
			// Record 3 is outside the filter, so going to it gives EoF.
			oServer.GoTo(3);
			Assert.True((bool)oServer.EoF);
			oServer.GoTo(4);
			Assert.Equal(4, Rec(oServer));
			// Skipping past the first filtered record sets BoF and stays on record 2.
			oServer.Skip(-5);
			Assert.True((bool)oServer.BoF);
			Assert.Equal(2, Rec(oServer));
			Assert.True((bool)oServer.Locate("CITY = \"Paris\"", __Usual._NIL, true));
			Assert.Equal(5, Rec(oServer));
			// With order 0 the key count equals the three filtered records.
			Assert.Equal(3, (int)oServer.RecordFilterOrderKeyCount(0));
		}

		[Fact]
		public void RecordFilterIncludeInAnOrder()
		{
			bDBServer oServer = Customers();
			oServer.RecordFilterSet(Row(1, 3, 5), DBRFM_INCLUDE);
			oServer.SetOrder(1);
			// In NAME order the filtered records read Brown 3, Davis 5, Miller 1.
			Assert.Equal(new[] { 3, 5, 1 }, Recs(oServer));
			Assert.Equal(new[] { 1, 5, 3 }, RecsBack(oServer));
			Assert.True((bool)oServer.Seek("Davis"));
			Assert.Equal(5, Rec(oServer));
			// Davis is the second of the three filtered keys.
			Assert.Equal(2, (int)oServer.RecordFilterOrderKeyNo(1));
			Assert.Equal(3, (int)oServer.RecordFilterOrderKeyCount(1));
			// Clark is record 4, outside the filter, so an exact seek fails to EoF.
			Assert.False((bool)oServer.Seek("Clark"));
			Assert.True((bool)oServer.EoF);
			// With soft seek the server stops on the next filtered key, Davis, yet still returns
			// false because the match is not exact.
			Assert.False((bool)oServer.Seek("Clark", true));
			Assert.Equal(5, Rec(oServer));
			Assert.True((bool)oServer.Seek("M"));
			Assert.Equal(1, Rec(oServer));
			oServer.SetOrder(2);
			Assert.Equal(1, Rec(oServer));
			// The third argument selects the last match: of Berlin records 1 and 3 it returns 3.
			Assert.True((bool)oServer.Seek("Berlin", false, true));
			Assert.Equal(3, Rec(oServer));
			Assert.Equal(new[] { 1, 3, 5 }, Recs(oServer));
		}

		[Fact]
		public void RecordFilterExclude()
		{
			bDBServer oServer = Customers();
			oServer.SetOrder(2);
			// In CITY order Berlin covers 1 and 3; excluding them leaves Paris 2, 5 and Rome 4,
			// and the server moves to 2.
			oServer.RecordFilterSet(Row(1, 3), DBRFM_EXCLUDE);
			Assert.Equal(2, Rec(oServer));
			Assert.Equal(new[] { 2, 5, 4 }, Recs(oServer));
			Assert.Equal(new[] { 4, 5, 2 }, RecsBack(oServer));
			Assert.False((bool)oServer.Seek("Berlin"));
			Assert.True((bool)oServer.EoF);
			// Paris holds 2 and 5; the last-match seek lands on 5.
			Assert.True((bool)oServer.Seek("Paris", false, true));
			Assert.Equal(5, Rec(oServer));
			oServer.SetOrder(0);
			Assert.Equal(new[] { 2, 4, 5 }, Recs(oServer));
		}

		[Fact]
		public void RecordFilterKeptByClearIndexSetIndexAndSetOrder()
		{
			bDBServer oServer = Customers();
			oServer.SetOrder(1);
			oServer.RecordFilterSet(Row(1, 3, 5), DBRFM_INCLUDE);
			oServer.Skip(1);
			Assert.Equal(5, Rec(oServer));
			Assert.True((bool)oServer.ClearIndex(2));
			Assert.Equal(5, Rec(oServer));
			Assert.Equal(new[] { 3, 5, 1 }, Recs(oServer));
			Assert.True((bool)oServer.ClearIndex());
			Assert.Equal(new[] { 1, 3, 5 }, Recs(oServer));
			oServer.GoTo(3);
			Assert.True((bool)oServer.SetIndex("CCITY"));
			Assert.Equal(3, Rec(oServer));
			Assert.Equal(new[] { 1, 3, 5 }, Recs(oServer));
			Assert.True((bool)oServer.SetIndex("CNAME"));
			// Order numbers follow the SetIndex sequence, so after CCITY then CNAME, order 2 is
			// NAME.
			Assert.True((bool)oServer.SetOrder(2));
			Assert.Equal(new[] { 3, 5, 1 }, Recs(oServer));
			oServer.GoTo(5);
			Assert.True((bool)oServer.RecordFilterSetIndex("CCITY"));
			Assert.Equal(5, Rec(oServer));
		}

		[Fact]
		public void RecordFilterFieldPutKeepsTheOrderCache()
		{
			bDBServer oServer = Customers();
			oServer.SetOrder(1);
			oServer.RecordFilterSet(Row(2, 3, 4), DBRFM_INCLUDE);
			oServer.Skip(1);
			Assert.Equal(3, Rec(oServer));
			// Renaming Brown to Zimmer moves record 3 to the end of NAME order among 2, 3, 4, and
			// the cached order must reflect that.
			oServer.FIELDPUT("NAME", "Zimmer");
			Assert.Equal(3, Rec(oServer));
			Assert.Equal(new[] { 2, 4, 3 }, Recs(oServer));
			Assert.True((bool)oServer.Seek("Zimmer"));
			Assert.Equal(3, (int)oServer.RecordFilterOrderKeyNo(1));
		}

		// ---- selection ----
		[Fact]
		public void SelectiveChildSeesOnlyTheParentsRows()
		{
			bDBServer oCustomers = Customers();
			oCustomers.SetOrder(2);
			bDBServer oCities = Table("CITIES", Row(Row("CITY", "C", 10, 0)), Row("Berlin"), Row("Paris"), Row("Rome"), Row("Oslo"));
			oCities.GoTop();
			// Selective relation: customers are limited to those whose CITY matches the current
			// city row, Berlin first, giving records 1 and 3.
			Assert.True((bool)oCities.SetRelation(oCustomers, "CITY", __Usual._NIL, true));
			Assert.Equal(1, Rec(oCustomers));
			Assert.False((bool)oCustomers.BoF);
			oCustomers.Skip(1);
			Assert.Equal(3, Rec(oCustomers));
			Assert.False((bool)oCustomers.EoF);
			oCustomers.Skip(1);
			Assert.True((bool)oCustomers.EoF);
			oCustomers.Skip(-1);
			Assert.Equal(3, Rec(oCustomers));
			oCustomers.Skip(-2);
			Assert.True((bool)oCustomers.BoF);

			// Moving the parent to Paris narrows the customers to records 2 and 5.
			oCities.Skip(1);
			Assert.Equal(2, Rec(oCustomers));
			Assert.False((bool)oCustomers.BoF || (bool)oCustomers.EoF);
			oCustomers.Skip(-1);
			Assert.True((bool)oCustomers.BoF);
			Assert.True((bool)oCustomers.Seek("Paris", false, true));
			Assert.Equal(5, Rec(oCustomers));
			oCustomers.Skip(1);
			Assert.True((bool)oCustomers.EoF);
			Assert.Equal(new[] { 2, 5 }, Recs(oCustomers));
			Assert.Equal(new[] { 5, 2 }, RecsBack(oCustomers));

			// Oslo has no customers, so the child is at both EoF and BoF.
			oCities.GoBottom();
			Assert.True((bool)oCustomers.EoF && (bool)oCustomers.BoF);
			Assert.False((bool)oCustomers.Seek("Oslo"));
		}

		// ---- skip block ----
		[Fact]
		public void SkipBlockDrivesSkip()
		{
			bDBServer oServer = Customers();
			Client oListener = new Client();
			oServer.RegisterClient(oListener);
			oServer.SkipBlock = new SkipTwo();
			// The request is 2, the block moves four records; the listener's last entry holds 2,
			// not 4.
			Assert.True((bool)oServer.Skip(2));
			Assert.Equal(5, Rec(oServer));
			Assert.Equal(2, (int)oListener.Descriptions[oListener.Descriptions.Count - 1]);
			Assert.True((bool)oServer.Skip(-1));
			Assert.Equal(3, Rec(oServer));
			oServer.Skip(-1);
			Assert.Equal(1, Rec(oServer));
			Assert.False((bool)oServer.BoF);
			// From record 1 the doubled step runs past the top, setting BoF while staying on 1.
			oServer.Skip(-1);
			Assert.True((bool)oServer.BoF);
			Assert.Equal(1, Rec(oServer));
			oServer.Skip(1);
			Assert.False((bool)oServer.BoF);
			Assert.Equal(3, Rec(oServer));
		}

		// ---- a bArrayServer child ----
		[Fact]
		public void ArrayServerChildFollowsTheParent()
		{
			bDBServer oCustomers = Customers();
			bArrayServer oOrders = new bArrayServer(Row(Row(30, "A"), Row(10, "B"), Row(30, "C"), Row(20, "D")),
				Row(Row("CUSTNO", "N", 5, 0), Row("ITEM", "C", 5, 0)));
			// The order key is given as an expression over the server's CUSTNO field.
			oOrders.CreateOrder("Server:CUSTNO");
			oOrders.SetOrder(1);
			Assert.True((bool)oCustomers.SetRelation(oOrders, String2Symbol("CUSTNO")));
			// Customer 1 has CUSTNO 30, whose first order is A.
			Assert.Equal("A", ((string)oOrders.FIELDGET("ITEM")).Trim());
			Assert.Same(oOrders, __Usual.ToObject(((__Array)oCustomers.Children)[0]));
			oCustomers.Skip(1);
			Assert.Equal("B", ((string)oOrders.FIELDGET("ITEM")).Trim());
			// Customer 4 has CUSTNO 50, which has no orders, so the child is at EoF.
			oCustomers.GoTo(4);
			Assert.True((bool)oOrders.EoF);
			oCustomers.GoTop();
			Assert.Equal(30, (int)oOrders.FIELDGET("CUSTNO"));

			// Suspending the parent also raises the child's count; ResetNotification brings it
			// back to zero.
			oCustomers.SuspendNotification();
			Assert.Equal(1, (int)oOrders.SuspendNotificationCount);
			oCustomers.ResetNotification();
			Assert.Equal(0, (int)oOrders.SuspendNotificationCount);

			// Called with no arguments it drops the relation, so the child stays on CUSTNO 30
			// after the parent moves.
			oCustomers.SetRelation();
			oCustomers.Skip(1);
			Assert.Equal(30, (int)oOrders.FIELDGET("CUSTNO"));
		}

		[Fact]
		public void SelectiveArrayServerChild()
		{
			bDBServer oCustomers = Customers();
			bArrayServer oOrders = new bArrayServer(Row(Row(30, "A"), Row(10, "B"), Row(30, "C"), Row(20, "D")),
				Row(Row("CUSTNO", "N", 5, 0), Row("ITEM", "C", 5, 0)));
			oOrders.CreateOrder("Server:CUSTNO");
			oOrders.SetOrder(1);
			Assert.True((bool)oCustomers.SetRelation(oOrders, "Server:CUSTNO", __Usual._NIL, true));
			// Selective mode limits the child to the matching rows: CUSTNO 30 has A and C, CUSTNO
			// 10 only B.
			Assert.Equal(2, (int)oOrders.RecCount);
			oCustomers.Skip(1);
			Assert.Equal(1, (int)oOrders.RecCount);
			Assert.Equal("B", ((string)oOrders.FIELDGET("ITEM")).Trim());
		}

		// ---- record state: RecordInfo, Refresh, UnLock/RecordFlush, RecordSave ----
		[Fact]
		public void RecordInfoRefreshFlushAndSave()
		{
			bDBServer oServer = Customers();
			// An unsaved field change marks the record as changed, and Refresh discards it.
			oServer.FIELDPUT("CITY", "Lyon");
			Assert.True((bool)oServer.RecordInfo(DBRI_CHANGED));
			oServer.Refresh();
			Assert.False((bool)oServer.RecordInfo(DBRI_CHANGED));
			// A field that is not in the table returns NIL and leaves the record unchanged.
			Assert.True(IsNil(oServer.FIELDPUT("COLOR", 1)));
			Assert.False((bool)oServer.RecordInfo(DBRI_CHANGED));
			Assert.False((bool)oServer.RecordInfo(1));
			Assert.True((bool)oServer.RecordInfo(DBRI_BDBSERVER));

			Assert.False((bool)oServer.RecordInfo(DBRI_BUFFERED, __Usual._NIL, true));
			// Buffers data for record 2 with only its second field set; Refresh drops the buffer.
			oServer.RecordInfo(DBRI_BUFFEREDDATA, 2, Row(__Usual._NIL, "Evans"));
			oServer.Refresh();
			Assert.True(IsNil(oServer.RecordInfo(DBRI_BUFFEREDDATA)));
			oServer.RecordInfo(DBRI_BUFFEREDDATA, 2, Row(__Usual._NIL, "Evans"));
			oServer.RecordInfo(DBRI_APPENDPENDING, __Usual._NIL, true);
			Assert.True((bool)oServer.RecordInfo(DBRI_BUFFEREDAPPENDPENDING));
			Assert.Equal(1, (int)oServer.RecordInfo(DBRI_BUFFEREDAPPENDCOUNT));
			// While an append is pending, UnLock keeps the buffered data; once the flag is
			// cleared, UnLock writes it.
			oServer.UnLock();
			Assert.False(IsNil(oServer.RecordInfo(DBRI_BUFFEREDDATA)));
			oServer.RecordInfo(DBRI_APPENDPENDING, __Usual._NIL, false);
			Assert.True((bool)oServer.UnLock());
			Assert.True(IsNil(oServer.RecordInfo(DBRI_BUFFEREDDATA)));
			Assert.Equal(1, Rec(oServer));
			oServer.GoTo(2);
			// Only the non-NIL buffered value is written: NAME becomes Evans while CITY keeps
			// Paris.
			Assert.Equal("Evans", ((string)oServer.FIELDGET("NAME")).Trim());
			Assert.Equal("Paris", ((string)oServer.FIELDGET("CITY")).Trim());

			bArrayServer oChild = new bArrayServer(Row(Row(10)), Row(Row("CUSTNO", "N", 5, 0)));
			oServer.SetRelation(oChild, String2Symbol("CUSTNO"));
			__Array aSaved = (__Array)oServer.RecordSave();
			Assert.Equal(2, (int)aSaved[0, 0]);
			Assert.True(__Usual.ToObject(aSaved[1, 0]) == oChild);
			// DBRI_SAVED reports how many RecordSave calls have been made.
			Assert.Equal(1, (int)oServer.RecordInfo(DBRI_SAVED));
			oServer.RecordSave();
			Assert.Equal(2, (int)oServer.RecordInfo(DBRI_SAVED));
		}

		// ---- properties ----
		[Fact]
		public void PropertyGetAndPut()
		{
			bDBServer oServer = Customers();
			// The second argument is returned when no value is stored under the name.
			Assert.Equal("none", (string)oServer.PropertyGet(String2Symbol("COLOR"), "none"));
			oServer.PropertyPut(String2Symbol("COLOR"), "red");
			// A second put replaces the first value.
			oServer.PropertyPut(String2Symbol("COLOR"), "blue");
			Assert.Equal("blue", (string)oServer.PropertyGet(String2Symbol("COLOR")));
			Assert.True(IsNil(oServer.PropertyGet(String2Symbol("SIZE"))));
		}

		// ---- edge cases ----
		[Fact]
		public void RecordFilterListOrderDeletedAndClearing()
		{
			bDBServer oServer = Customers();
			oServer.RecordFilterSet(Row(5, 2), DBRFM_INCLUDE);
			// Without the sort flag the records are visited in list order, 5 then 2.
			Assert.Equal(new[] { 5, 2 }, Recs(oServer));
			oServer.RecordFilterSet(Row(5, 2, 5), DBRFM_INCLUDE, DBRFF_REMOVEDUPLICATERECNO);
			Assert.Equal(new[] { 5, 2 }, Recs(oServer));

			oServer.GoTo(2);
			oServer.Delete();
			// SetDeleted is global, so its previous value is restored in finally even if an
			// assertion fails.
			bool lDeleted = XSharp.Core.Functions.SetDeleted(true);
			try
			{
				Assert.Equal(new[] { 5 }, Recs(oServer));
				oServer.SetOrder(1);
				Assert.Equal(new[] { 5 }, Recs(oServer));
			}
			finally
			{
				XSharp.Core.Functions.SetDeleted(lDeleted);
			}
			// Passing NIL clears the filter; the NAME order set earlier stays active, giving 2, 3,
			// 4, 5, 1.
			oServer.RecordFilterSet(__Usual._NIL);
			Assert.Equal(new[] { 2, 3, 4, 5, 1 }, Recs(oServer));
		}

		[Fact]
		public void RecordFilterWithAMissingRecordInAnOrder()
		{
			bDBServer oServer = Customers();
			oServer.SetOrder(1);
			// Record 99 does not exist; it is skipped and the key count stays 2.
			oServer.RecordFilterSet(Row(99, 1, 2), DBRFM_INCLUDE);
			Assert.Equal(new[] { 2, 1 }, Recs(oServer));
			Assert.Equal(2, (int)oServer.RecordFilterOrderKeyCount(1));
		}

		[Fact]
		public void RecordFilterEmptyOrAllExcluded()
		{
			bDBServer oServer = Customers();
			// An empty include list hides every record, as does excluding all five.
			oServer.RecordFilterSet(new __Array(), DBRFM_INCLUDE);
			Assert.True((bool)oServer.EoF);
			oServer.SetOrder(1);
			oServer.GoBottom();
			Assert.True((bool)oServer.EoF);
			oServer.RecordFilterSet(Row(1, 2, 3, 4, 5), DBRFM_EXCLUDE);
			Assert.True((bool)oServer.EoF);
			Assert.Empty(Recs(oServer));
			oServer.GoBottom();
			Assert.True((bool)oServer.EoF);
		}

		[Fact]
		public void RefusedMovesStay()
		{
			bDBServer oServer = Customers();
			oServer.RecordFilterSet(Row(2, 4), DBRFM_INCLUDE);
			// The listener refuses moves, so every moving call returns false and the server stays
			// on record 2.
			Client oListener = new Client { lRefuseMove = true };
			oServer.RegisterClient(oListener);
			Assert.False((bool)oServer.GoBottom());
			Assert.False((bool)oServer.Skip(1));
			Assert.False((bool)oServer.RecordFilterSet(__Usual._NIL));
			Assert.Equal(2, Rec(oServer));

			bArrayServer oChild = new bArrayServer(Row(Row(10)), Row(Row("CUSTNO", "N", 5, 0)));
			oChild.RegisterClient(oListener);
			// The child's listener refuses as well, so the relation is not added and Children
			// stays empty.
			Assert.False((bool)oServer.SetRelation(oChild, String2Symbol("CUSTNO")));
			Assert.Equal(0u, ALen((__Array)oServer.Children));
		}
	}
}
