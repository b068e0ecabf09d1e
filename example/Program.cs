using System;
using XSharp;
using solreTor.bServer;

// An in-memory table: an order on NAME, a seek, and a walk through the rows of one city.
internal static class Program
{
	private static void Main()
	{
		__Array aStruct = new __Array(new __Usual[] {
			new __Array(new __Usual[] { "LASTNAME", "C", 10, 0 }),
			new __Array(new __Usual[] { "CITY", "C", 10, 0 }) });
		__Array aData = new __Array(new __Usual[] {
			new __Array(new __Usual[] { "Miller", "Berlin" }),
			new __Array(new __Usual[] { "Adams", "Paris" }),
			new __Array(new __Usual[] { "Brown", "Berlin" }) });
		bArrayServer oServer = new bArrayServer(aData, aStruct);
		oServer.CreateOrder("Server:LASTNAME");
		Console.WriteLine("Seek Brown: " + (bool)oServer.Seek("Brown") + ", city " + (string)oServer.FIELDGET("CITY"));
		oServer.SetFilter("Server:CITY = 'Berlin'");
		for (oServer.GoTop(); !(bool)oServer.EoF; oServer.Skip(1))
		{
			Console.WriteLine((string)oServer.FIELDGET("LASTNAME"));
		}
	}
}
