using XSharp;
using XSharp.RDD.Enums;
using static XSharp.RT.Functions;

namespace solreTor.bServer
{
	/// <summary>
	/// The rows of a child server that belong to its parent's current row (a selective relation).
	/// Status: 0 on a row of the selection, -1 before its first row, 1 after its last, -2 outside (no row).
	/// </summary>
	public class bDSSelection
	{
		protected object oServer;
		protected __Usual uTag;
		protected __Usual oParent;
		protected __Usual cbRelation;

		public int Status;

		public bDSSelection(object oServer, __Usual uTag, __Usual oParent, __Usual cbRelation)
		{
			this.oServer = oServer;
			this.uTag = uTag;
			this.oParent = oParent;
			this.cbRelation = cbRelation;
		}

		public __Usual SelectionValue => Eval(cbRelation, oParent);

		// A DbServer child selects its work area before it calls this, so OrdKeyVal() and DbOrderInfo() read its order.
		public virtual __Usual Update(bool lFlag1, bool lFlag2)
		{
			__Usual uKey, uKeyNext;
			__Usual uValue = SelectionValue;
			bool lDescend;
			int iDirection;
			uint dwRecNo;
			bArrayServer oArrayServer = oServer as bArrayServer;
			if (oArrayServer != null)
			{
				uKey = oArrayServer.OrderInfo((int)DbOrder_Info.DBOI_KEYVAL);
				lDescend = (bool)oArrayServer.OrderInfo(22);
			}
			else
			{
				uKey = OrdKeyVal();
				lDescend = (bool)DbOrderInfo(22);
			}
			// A row past LastRec (the phantom record) or a NIL key has no place in the order, so
			// it counts as outside the selection.
			if (IVarGet(oServer, "RecNo") > IVarGet(oServer, "LastRec") || IsNil(uKey))
			{
				Status = -2;
				return Status;
			}
			if (__Usual.__InexactEquals(uKey, uValue))
			{
				Status = 0;
				return Status;
			}
			// next to the selection: -1 just before its first row, 1 just after its last row
			iDirection = (uKey < uValue) != lDescend ? 1 : -1;
			if (oArrayServer != null)
			{
				uKeyNext = oArrayServer.__OrderKeyNext(iDirection);
			}
			else
			{
				// Read the neighbouring key, then go back to the saved record, so Update leaves
				// the work area on the row it started from.
				dwRecNo = VoDbRecno();
				VoDbSkip(iDirection);
				uKeyNext = VoDbEof() || VoDbBof() ? __Usual._NIL : OrdKeyVal();
				VoDbGoto(dwRecNo);
			}
			// Example, ascending order: key 5 below value 7 gives direction 1; if the next key is
			// 7, the row lies just before the selection and Status is -1.
			Status = !IsNil(uKeyNext) && __Usual.__InexactEquals(uKeyNext, uValue) ? -iDirection : -2;
			return Status;
		}
	}
}
