using System;
using System.IO;
using XSharp;
using solreTor.bServer;
using static solreTor_bServer.Functions;

// The library in five steps: an in-memory table, its copies, a DBF server over the copy, a join, and a refused call.
internal static class Program
{
	private static __Array Row(params __Usual[] aValues) => new __Array(aValues);

	private static void Main()
	{
		// 1. a bArrayServer: an order on LASTNAME, a seek, a filter and a walk
		bArrayServer oCustomers = new bArrayServer(
			Row(Row(1, "Miller", "Berlin"), Row(2, "Adams", "Paris"), Row(3, "Brown", "Berlin")),
			Row(Row("CUSTNO", "N", 5, 0), Row("LASTNAME", "C", 10, 0), Row("CITY", "C", 10, 0)));
		oCustomers.CreateOrder("Server:LASTNAME");
		Console.WriteLine("1. Seek Brown: " + (bool)oCustomers.Seek("Brown") + ", city " + ((string)oCustomers.FIELDGET("CITY")).TrimEnd());
		oCustomers.SetFilter("Server:CITY = 'Berlin'");
		for (oCustomers.GoTop(); !(bool)oCustomers.EoF; oCustomers.Skip(1))
		{
			Console.WriteLine("   Berlin: " + ((string)oCustomers.FIELDGET("LASTNAME")).TrimEnd());
		}
		oCustomers.ClearFilter();
		oCustomers.SetOrder(0);

		// 2. copies to a .dbf and to a delimited file
		string cDir = Path.Combine(Path.GetTempPath(), "bserver-example-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(cDir);
		string cDbf = Path.Combine(cDir, "CUST.dbf"), cCsv = Path.Combine(cDir, "CUST.txt");
		Console.WriteLine("2. Copy to DBF: " + (bool)oCustomers.CopyToFile(cDbf, __Usual._NIL, __Usual._NIL, __Usual._NIL, __Usual._NIL, new __Symbol("DBF")));
		oCustomers.CopyToFile(cCsv, __Usual._NIL, __Usual._NIL, __Usual._NIL, __Usual._NIL, new __Symbol("DELIMITED"));
		Console.WriteLine("   Delimited:");
		foreach (string cLine in File.ReadAllLines(cCsv))
		{
			Console.WriteLine("   " + cLine);
		}

		// 3. a bDBServer over the copy: an index on LASTNAME and a record filter of records 1 and 2, walked in LASTNAME order
		bDBServer oTable = new bDBServer(cDbf);
		oTable.CreateIndex(Path.Combine(cDir, "CUSTNAME"), "LASTNAME");
		oTable.ClearIndex();
		oTable.SetIndex(Path.Combine(cDir, "CUSTNAME"));
		oTable.RecordFilterSet(Row(1, 2), DBRFM_INCLUDE);
		for (oTable.GoTop(); !(bool)oTable.EoF; oTable.Skip(1))
		{
			Console.WriteLine("3. Record " + (int)oTable.RecNo + ": " + ((string)oTable.FIELDGET("LASTNAME")).TrimEnd());
		}

		// 4. the bDBServer joined with its orders (1:N) in a bVirtualServer
		bArrayServer oOrders = new bArrayServer(Row(Row(10, 1), Row(11, 1), Row(12, 2)), Row(Row("ORDNO", "N", 5, 0), Row("CUSTNO", "N", 5, 0)));
		oOrders.CreateOrder("Server:CUSTNO");
		bVirtualServer oJoin = new bVirtualServer();
		bVirtualDataSource oParent = new bVirtualDataSource(oTable, BVDSO_NONE), oChild = new bVirtualDataSource(oOrders, BVDSO_RELATION_1_N);
		oParent.Info(BVDSI_JOINKEYEXPRESSION, "Server:CUSTNO");
		oChild.Info(BVDSI_JOINVALUEEXPRESSION, "Server:CUSTNO");
		oChild.Info(BVDSI_JOINGOTOPEXPRESSION, "Server:Seek(uJoinKey)");
		oChild.Info(BVDSI_JOINGOBOTTOMEXPRESSION, "Server:Seek(uJoinKey, .F., .T.)");
		oChild.Info(BVDSI_JOINSEARCHEXPRESSION, "Server:Seek(uJoinKey)");
		oChild.Info(BVDSI_FIELDPREFIX, "O_");
		oJoin.DataSourceAdd(oParent);
		oJoin.DataSourceAdd(oChild);
		for (oJoin.GoTop(); !(bool)oJoin.EoF; oJoin.Skip(1))
		{
			Console.WriteLine("4. " + ((string)oJoin.FIELDGET("LASTNAME")).TrimEnd() + ", order " + (int)oJoin.FIELDGET("O_ORDNO"));
		}

		// 5. a seek with no active order is refused
		Console.WriteLine("5. Seek with no order: " + (bool)oCustomers.Seek("Brown"));
		oTable.Close();
		Directory.Delete(cDir, true);
	}
}
