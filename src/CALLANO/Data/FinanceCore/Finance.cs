/*
 * Tracks financial closing periods in the FinanceReport table. The close time is the latest
 * endTime, and TestTime rejects any write dated before it. Close adds a period row, and
 * RevertClose deletes rows by start time.
 */
using System;
using System.Data;
using Sytetro.Database;

namespace CALLANO.Data.FinanceCore {
	public class FinanceClosed {
		public const string TABLE_NAME="FinanceReport";
		public const string COL_0_ENDTIME = "endTime";
		public const string COL_1_STARTTIME = "startTime";
		public const string COL_2_CREATOR = "creator";
		public const string COL_3_CREATETIME = "createTime";
		public const string COL_4_TITLE = "title";
		public const string COL_5_DATAJSON = "dataJson";


		public static DateTime ClosedTime(DbSession dbSession){
			DataRow row = dbSession.QuerySingleDataRow( TABLE_NAME,
				new string[]{ "MAX(endTime)" }, new string[]{ "1" },
				new object[]{ 1 });
			// If the table has no rows, MAX returns NULL, and both checks map that to EMPTY_TIME.
			if (row == null)
				return DbDateTime.EMPTY_TIME;
			if (row.IsNull (0))
				return DbDateTime.EMPTY_TIME;
			return Convert.ToDateTime (row[0]);
		}
		public static void TestTime(DbSession dbSession, DateTime time){
			DateTime closeTime = ClosedTime (dbSession);
			// A time equal to the close time is still accepted. Only times strictly earlier throw.
			if (time < closeTime)
				throw new Exception ("無法寫入關帳日 ("+
					closeTime.ToString("yyyy/MM/dd") + ") 前的財務資料");
		}
		#region 進行結算或撤銷結算
		public static void Close(DbSession dbSession, DateTime start, DateTime end, string userGuid, string title, string dataJson){
			dbSession.Insert(TABLE_NAME,
				new string[]{ COL_0_ENDTIME, COL_1_STARTTIME, COL_2_CREATOR, COL_3_CREATETIME, COL_4_TITLE, COL_5_DATAJSON},
				new object[]{ end, start, userGuid, DbDateTime.SERVER_NOW, title, dataJson });
		}

		public static void RevertClose(DbSession dbSession, DateTime start){
			// Every row whose startTime equals start is removed, which may move ClosedTime back.
			dbSession.Delete (TABLE_NAME,
				new string[]{ COL_1_STARTTIME},
				new DbSession.WhereOp[]{DbSession.WhereOp.EQ},
				new object[]{ start });
		}
		#endregion
	}
}
