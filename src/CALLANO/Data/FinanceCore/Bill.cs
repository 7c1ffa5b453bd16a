/*
 * Manages expense bills and the five-digit codes attached to them. DispatchCode hands out a code
 * between 10000 and 99999 for a bill GUID, reusing codes whose deadlines are long past once all
 * are taken. ExpenseBill either loads an existing row or builds a new one from a list of
 * ExpenseLiability, keyed by a hash of deadline and liability GUIDs. It loads its liabilities
 * lazily on first use, and PayBill records payment inside one transaction. OperatorCharge carries
 * per-operator fees, stored as "guid:charge" pairs joined by ';'.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Sytetro.Database;

namespace CALLANO.Data.FinanceCore {
	#region 收據號碼
	/// <summary>
	/// 收據號碼
	/// </summary>
	public class BillCode {
		public static readonly string TABLE_NAME = "BillCode";
		public static readonly string COL_0_CODE = "code";
		public static readonly string COL_1_BILL = "bill";
		public static readonly string COL_2_DEADLINE = "deadline";
		public static readonly string COL_3_DECODE = "decode";

		static Random _random = new Random ();
		/// <summary>
		/// MIN_ID and MAX_ID bound a half-open range, so codes run 10000..99999, which is 90000
		/// possible values.
		/// </summary>
		private const int MIN_ID = 10000;
		private const int MAX_ID = 100000;
		private const int MAX_TEST_TIMES = 10;

		/// <summary>
		/// 取得號碼，並將這個號碼應用到一張帳單上。
		/// </summary>
		/// <returns>
		/// 號碼，介於 10000~99999。
		/// </returns>
		/// <param name="dbSession">
		/// 資料庫連線
		/// </param>
		/// <param name="billGuid">
		/// 帳單 GUID
		/// </param>
		/// <param name="deadline">
		/// 到期日
		/// </param>
		public static int DispatchCode(DbSession dbSession, string billGuid, DateTime deadline) {
			List<int> someCodes = new List<int> ();

			for (int retryTimes = 0; retryTimes < MAX_TEST_TIMES; retryTimes++) {
				// Next(90000) yields 0..89999, so each candidate lands in 10000..99999.
				someCodes.Add (_random.Next (90000) + MIN_ID);
			}

			DataTable schemeTable = dbSession.QueryDataTable (TABLE_NAME,
				new string[]{COL_0_CODE},
				new string[]{ COL_0_CODE },
				new object[]{ someCodes });
			// Each candidate that already has a row is dropped. List.Remove drops only the first
			// match, so a value drawn twice may stay once.
			foreach (DataRow row in schemeTable.Rows) {
				int existedCode = Convert.ToInt32(row[0]);
				someCodes.Remove(existedCode);
			}

			// The first surviving candidate wins. The normal case needs one query and one insert.
			if (someCodes.Count > 0) {
				dbSession.Insert (TABLE_NAME, 
					new string[]{ COL_0_CODE, COL_1_BILL, COL_2_DEADLINE }, 
					new object[]{ someCodes [0], billGuid, deadline });
				return someCodes [0];
			}

			DataTable allTable = dbSession.QueryDataTable (TABLE_NAME,
				new string[]{COL_0_CODE},
				new string[]{ "1" },
				new object[]{ "1" },
				new string[]{ COL_0_CODE });
			// With fewer than 90000 rows some code is still free. Build the full range, remove
			// every assigned code, and pick a random survivor. For example, with 89990 rows, 10
			// codes remain.
			if (allTable.Rows.Count < 90000) {
				someCodes.Clear ();

				for (int code = MIN_ID; code < MAX_ID; code++) {
					someCodes.Add (code);
				}
				foreach (DataRow row in allTable.Rows) {
					int assignedCode = Convert.ToInt32 (row [0]);
					if (someCodes.Contains (assignedCode))
						someCodes.Remove (assignedCode);
				}

				int selectedCode = someCodes [_random.Next (someCodes.Count)];

				dbSession.Insert (TABLE_NAME, 
					new string[]{ COL_0_CODE, COL_1_BILL, COL_2_DEADLINE }, 
					new object[]{ selectedCode, billGuid, deadline });
				return selectedCode;
			}



			// All 90000 codes are in use, so an existing code is reassigned. Its row is updated in
			// place to point to the new bill and deadline, rather than a new row being inserted.
			// The cutoff uses the database server clock.
			DateTime serverNow = dbSession.ServerTime;

			// 優先走過期後一年
			DataTable removableTable = dbSession.QuerySQL ("SELECT TOP 1 " + COL_0_CODE +
			                                              " FROM " + TABLE_NAME +
			                                              " WHERE " + COL_2_DEADLINE + "<'" + 
														  serverNow.AddYears(-1).ToString("yyyyMMdd") + "' ORDER BY NEWID()");
			// At most one row is returned because of TOP 1, so the loop body runs once or not at
			// all.
			foreach (DataRow row in removableTable.Rows) {
				int codeRemoved = Convert.ToInt32(row[0]);
				dbSession.Update (TABLE_NAME, 
					new string[]{ COL_1_BILL, COL_2_DEADLINE }, 
					new object[]{ billGuid, deadline }, new string[]{ COL_0_CODE }, new object[]{ codeRemoved });
				return codeRemoved;
			}

			// 再走過期後三個月
			DataTable removableTable2 = dbSession.QuerySQL ("SELECT TOP 1 " + COL_0_CODE +
				" FROM " + TABLE_NAME +
				" WHERE " + COL_2_DEADLINE + "<'" + 
				serverNow.AddMonths (-3).ToString ("yyyyMMdd") + "' ORDER BY NEWID()");
			foreach (DataRow row in removableTable2.Rows) {
				int codeRemoved = Convert.ToInt32(row[0]);
				dbSession.Update (TABLE_NAME, 
					new string[]{ COL_1_BILL, COL_2_DEADLINE }, 
					new object[]{ billGuid, deadline }, new string[]{ COL_0_CODE }, new object[]{ codeRemoved });
				return codeRemoved;
			}		

			// This is reached only when all codes are taken and none has a deadline more than
			// three months old.
			throw new Exception ("所有號碼皆已配發完畢");

		}

		/// <summary>
		/// 查詢號碼相應的帳單
		/// </summary>
		public static Dictionary<int,string> QueryBill(DbSession dbSession, int[] codes) {
			DataTable tbl = dbSession.QueryDataTable (TABLE_NAME, 
				new string[]{ COL_0_CODE, COL_1_BILL }, 
				new string[]{ COL_0_CODE }, 
				new DbSession.WhereOp[]{ DbSession.WhereOp.IN },
				new object[]{ codes });
			Dictionary<int,string> dict = new Dictionary<int, string> ();
			foreach (DataRow row in tbl.Rows) {
				// Dictionary.Add throws ArgumentException if two returned rows share a code. Codes
				// with no row are simply absent from the result.
				dict.Add (Convert.ToInt32(row[0]), row[1].ToString ());
			}
			return dict;
		}

		/// <summary>
		/// 最新的
		/// </summary>
		public static int QueryCode(DbSession dbSession, string billGuid) {
			// QuerySingleDataRow returns a single row. A null row means the bill GUID has no code,
			// which is reported as an exception rather than a sentinel value.
			DataRow row = dbSession.QuerySingleDataRow (TABLE_NAME, new string[]{ COL_0_CODE },
				new string[]{ COL_1_BILL }, new object[]{ billGuid });
			if (row == null)
				throw new Exception ("無效的帳單 " + billGuid);
			return Convert.ToInt32 (row [0]);
		}

		/// <summary>
		/// 取得許多帳單的號碼
		/// </summary>
		/// <remarks>
		/// 回傳 帳單GUID⇒號碼 的字典
		/// </remarks>
		public static Dictionary<string,int> QueryCodes(DbSession dbSession, List<string> billGuids){
			DataTable tbl = dbSession.QueryDataTable (TABLE_NAME, 
				new string[]{ COL_1_BILL, COL_0_CODE }, 
				new string[]{ COL_1_BILL }, new object[]{ billGuids });
			Dictionary<string,int> dict = new Dictionary<string, int> ();
			foreach (DataRow row in tbl.Rows) {
				// Columns are read by name, not position. Add throws if one bill GUID appears in
				// two rows.
				dict.Add (row[COL_1_BILL].ToString() , Convert.ToInt32 (row[COL_0_CODE]));
			}
			return dict;
		}
	}
	#endregion

	#region 帳單實作
	public class Bill {
		public static readonly string TABLE_NAME = "Bill";
		public static readonly string COL_0_GUID = "BillGuid";
		public static readonly string COL_1_HASH = "Hash";
		public static readonly string COL_2_WRITEOFF = "WriteOff";
		public static readonly string COL_3_DEADLINE = "Deadline";
		public static readonly string COL_4_CREATOR = "Creator";
		public static readonly string COL_5_LIABILITIES = "LiabilityGuids";
		public static readonly string COL_6_DISCOUNTS = "DiscountGuids";
		public static readonly string COL_7_RECEIPTER = "Receipter";
		public static readonly string COL_8_RECEIPTNUMBER = "ReceiptNumber";
		public static readonly string COL_9_RECEIPTAMOUNT = "ReceiptAmount";
		public static readonly string COL_A_RECEIPTTIME = "ReceiptTime";
		public static readonly string COL_B_RECEIPTOVER = "ReceiptOvercharge";
		public static readonly string COL_C_CREATETIME = "CreateTime";
		public static readonly string COL_D_ISLIVE = "IsLive";
		public static readonly string COL_E_SIGNHASH = "SignHash";
	}
	#endregion

	#region 建立應付帳單
	/// <summary>
	/// 應付帳單實作
	/// </summary>
	public class ExpenseBill {
		/// <summary>
		/// These are single-character write-off type codes. They are not referenced elsewhere in
		/// this class.
		/// </summary>
		public const char WRITEOFF_OVERBACK = 'W';
		public const char WRITEOFF_TAXBACK = 'T';
		public const char WRITEOFF_PREPAIDBACK = 'V';

		/// <summary>
		/// 建立帳單
		/// </summary>
		/// <param name="dbSession">資料庫連線</param>
		/// <param name="creatorGuid">新增者</param>
		/// <param name="deadline">繳款日</param>
		/// <param name="liabilities">負債列表</param>
		/// <param name="preferSubjectGuid">預設科目</param>
		/// <param name="writeToDb">立刻寫入資料庫</param>
		public ExpenseBill (DbSession dbSession, string creatorGuid, DateTime begin,
			DateTime deadline, List<ExpenseLiability> liabilities, string preferSubjectGuid, char idcode, bool writeToDb) {
			// The hash depends only on the deadline and the set of liability GUIDs. The same
			// liabilities passed in any order give the same hash.
			Hash = computeBillHash (deadline, liabilities);

			DataRow existedRow = dbSession.QuerySingleDataRow (Bill.TABLE_NAME, 
				new string[]{ Bill.COL_1_HASH , Bill.COL_D_ISLIVE }, 
				new object[] { Hash, true });
			// If a live bill with the same hash exists, its stored row is loaded and every other
			// argument is ignored. This includes writeToDb, so no duplicate bill is created.
			if (existedRow != null) {
				setDataRow (existedRow);
			} else {
				BillGuid = Sytetro.GuidUtility.GuidString.New ();
				CreateTime = DateTime.Now;
				PreferSubjectGuid = preferSubjectGuid;

				int liabilityCount = liabilities.Count;
				// The empty check runs only for new bills. An empty list whose hash matches a live
				// bill loads that bill without error.
				if (liabilityCount == 0) {
					throw new ArgumentException ("liabilities can't be empty");
				}
				Deadline = deadline;
				CreatorGuid = creatorGuid;

				_liabilityGuids = new List<string> ();
				_liabilities = new List<ExpenseLiability> ();

				foreach (ExpenseLiability liability in liabilities) {
					_liabilityGuids.Add (liability.LiabilityGUID);
					_liabilities.Add (liability);
				}
				// The total is computed now from the given objects, so TotalCharge needs no
				// database reload for a freshly built bill.
				_totalCharge = ExpenseLiability.ComputeTotalCharge (_liabilities);

				PaiderGuid = "";
				PaidNumber = "";
				PaidAmount = 0;
				// The paid fields are blank, which makes IsPaid false until PayBill stores a
				// receipt number.
				PaidTime = DbDateTime.EMPTY_TIME;

				if (writeToDb) {
					while (true) {
						// The code is "2", then idcode, then the first 10 uppercase hex digits of
						// a new GUID, for 12 characters in all. The loop retries until no Bill row
						// already holds that code.
						WriteOffCode = "2" + idcode.ToString ()+ 
							System.Guid.NewGuid ().ToString ().Replace ("-", "").ToUpper ().Substring (0, 10);

						int count = dbSession.QueryScaleData (Bill.TABLE_NAME, 
							new string[]{ Bill.COL_2_WRITEOFF},
							new object[]{ WriteOffCode });
						if (count == 0)
							break;
					}

					AddToDB (dbSession);
				} else {
					// An unsaved bill gets a fixed placeholder of the same length instead of a
					// unique code.
					WriteOffCode = "2" + idcode.ToString () + "XXXXXXXXXX";
				}
			}
		}

		/// <summary>
		/// 透過帳單 GUID 從資料庫取得資料
		/// </summary>
		/// <param name="dbSession">資料庫連線</param>
		/// <param name="billGuid">繳費單 GUID</param>
		public ExpenseBill(DbSession dbSession, string billGuid) {
			DataRow resultRow = dbSession.QuerySingleDataRow (
				                    Bill.TABLE_NAME, 
				                    new string[]{ Bill.COL_0_GUID},
				                    new object[]{ billGuid });
			// If no row matches, resultRow is null and setDataRow fails on its first column read.
			setDataRow (resultRow);
		}

		/// <summary>
		/// 建立繳費單
		/// </summary>
		/// <param name="row">資料庫資料</param>
		public ExpenseBill(DataRow row) {
			setDataRow (row);
		}
		#region 屬性
		/// <summary>
		/// 帳單號碼
		/// </summary>
		public string BillGuid { get; private set; }

		/// <summary>
		/// 驗證碼
		/// </summary>
		public string Hash { get; private set; }

		/// <summary>
		/// 發票號碼
		/// </summary>
		public string WriteOffCode { get; private set; }

		/// <summary>
		/// 繳費期限
		/// </summary>
		public DateTime Deadline { get; private set; }

		/// <summary>
		/// 建立時間
		/// </summary>
		public DateTime CreateTime { get; private set; }

		/// <summary>
		/// 過期了
		/// </summary>
		public bool IsPast {
			get {
				// The deadline is compared with today's midnight, so a bill is past only from the
				// day after its deadline.
				return Deadline < DateTime.Today;
			}
		}

		/// <summary>
		/// 製作單位名稱
		/// </summary>
		public string CreatorGuid { get; private set; }

		/// <summary>
		/// 欠錢的項目
		/// </summary>
		public List<ExpenseLiability> Liabilities (DbSession dbSession) {
			// The first call loads every liability by GUID. Later calls return the cached list.
			initializeLiabilities(dbSession);
			return _liabilities;
		}

		/// <summary>
		/// 預設收款會計科目
		/// </summary>
		public string PreferSubjectGuid { get; private set; }

		/// <summary>
		/// 總額
		/// </summary>
		public int TotalCharge (DbSession dbSession){
			initializeLiabilities(dbSession);
			return _totalCharge;
		}

		/// <summary>
		/// 已繳費
		/// </summary>
		public bool IsPaid {
			get {
				// Payment is judged solely by a non-empty receipt number.
				return !string.IsNullOrEmpty (PaidNumber);
			}
		}

		/// <summary>
		/// 繳費記錄者
		/// </summary>
		public string PaiderGuid { get; private set; }

		/// <summary>
		/// 繳費號碼
		/// </summary>
		public string PaidNumber { get; private set; }

		/// <summary>
		/// 實際繳費金額
		/// </summary>
		public int PaidAmount { get; private set; }


		/// <summary>
		/// 繳費時間
		/// </summary>
		public DateTime PaidTime { get; private set; }
		#endregion

		#region 資料庫存取
		/// <summary>
		/// 將帳單資料寫入資料庫
		/// </summary>
		/// <param name="dbSession">資料庫連線</param>
		public void AddToDB(DbSession dbSession) {
			// columnNames and values must stay in the same order, because they pair up position by
			// position in the insert.
			dbSession.Insert (Bill.TABLE_NAME, columnNames, values);
		}

		/// <summary>
		/// 繳費
		/// </summary>
		/// <param name="dbSession">資料庫連線</param>
		/// <param name="paiderGuid">收款人</param>
		/// <param name="operCharges">營業人負擔</param>
		/// <param name="paidTime">收款時間</param>
		public bool PayBill(DbSession dbSession, string paiderGuid, Dictionary<string,int> operCharges, DateTime paidTime, out string message) {
			try {
				dbSession.TransactionBegin ();
				// ExpenseLiability.PayBill returns the receipt number. An empty result means the
				// payment was refused, and message explains why.
				PaidNumber = ExpenseLiability.PayBill (dbSession, paiderGuid, PreferSubjectGuid, this, TotalCharge (dbSession), operCharges, paidTime, out message);
				if (string.IsNullOrEmpty (PaidNumber)) {
					dbSession.TransactionRollback ();
					return false;
				}
				PaidTime = paidTime;
				// Operator charges reduce what the bill records as paid. For example, a total of
				// 1000 with charges of 100 and 50 stores 850 as PaidAmount.
				int opcharge = 0;
				foreach (string col in operCharges.Keys) {
					opcharge += operCharges [col];
				}
				PaidAmount = TotalCharge (dbSession) - opcharge;

				dbSession.Update (Bill.TABLE_NAME,
					new string[] {
						Bill.COL_7_RECEIPTER,
						Bill.COL_8_RECEIPTNUMBER,
						Bill.COL_9_RECEIPTAMOUNT,
						Bill.COL_A_RECEIPTTIME,
					},
					new object[] {
						paiderGuid,
						PaidNumber,
						PaidAmount,
						PaidTime
					},
					new string[]{ Bill.COL_0_GUID },
					new object[]{ BillGuid });

				// The liability payment and this Bill row update commit together, or both roll
				// back.
				dbSession.TransactionCommit ();
				return true;
			} catch (Exception exp) {
				// Any exception rolls back the whole transaction and is then rethrown to the
				// caller.
				dbSession.TransactionRollback ();
				throw exp;
			}
		}

		/// <summary>
		/// 設定操作人員負擔費用
		/// </summary>
		/// <param name="dbSession">資料庫連線</param>
		/// <param name="operatorCharges">操作人員負擔費用</param>
		public void SetOperatorFees(DbSession dbSession, List<OperatorCharge> operatorCharges) {
			// Each OperatorCharge is written through its ToString as "guid:charge", joined with
			// ';'. The value goes into the same column that AddToDB fills with PreferSubjectGuid.
			string paramString = string.Join (";", operatorCharges);
			dbSession.Update (Bill.TABLE_NAME, 
				new string[]{ Bill.COL_6_DISCOUNTS },
				new object[]{ paramString },
				new string[]{ Bill.COL_0_GUID },
				new object[]{ BillGuid });
		}

		/// <summary>
		/// 取得操作人員負擔費用
		/// </summary>
		/// <param name="dbSession">資料庫連線</param>
		/// <returns>操作人員負擔費用</returns>
		public List<OperatorCharge> GetOperatorFees(DbSession dbSession) {
			List<OperatorCharge> returnValue = new List<OperatorCharge> ();
			DataRow row = dbSession.QuerySingleDataRow (Bill.TABLE_NAME, 
				new string[]{ Bill.COL_6_DISCOUNTS },
				new string[]{ Bill.COL_0_GUID },
				new object[]{ BillGuid });
			if (row != null) {
				string rowString = row [Bill.COL_6_DISCOUNTS].ToString ();
				string[] discountStrings = rowString.Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries);
				foreach (string discountString in discountStrings) {
					OperatorCharge discount = new OperatorCharge (discountString);
					// Entries that do not split into exactly two parts get a null Guid and are
					// skipped.
					if (!string.IsNullOrEmpty (discount.Guid)) {
						returnValue.Add (discount);
					}
				}
			}
			return returnValue;
		}
		#endregion

		/// <summary>
		/// 最新號碼
		/// </summary>
		public static string QueryLastestPaidNumber(string assetSubject, DbSession dbSession, DateTime receiptTime) {
			string numberType;
			// Only the two literal subject GUIDs and the petty-cash subject get special number
			// types. Any other subject falls back to the deposit type.
			if (assetSubject == Subject.PETTYCASH_GUID) {
				numberType = AssetFlow.RECEIPTNUMBER_EXPENSE_PETTYCASH;
			} else if (assetSubject == "LIABSUB-252") {
				numberType = AssetFlow.RECEIPTNUMBER_EXPENSE_CHECK;
			} else if (assetSubject == "LIABSUB-251") {
				numberType = AssetFlow.RECEIPTNUMBER_EXPENSE_OTHER;
			} else {
				numberType = AssetFlow.RECEIPTNUMBER_EXPENSE_DEPOSIT;
			}
			return Liability.QueryLastestProcessNumber (dbSession, numberType, receiptTime);
		}

		/// <summary>
		/// 以收據號碼查詢單據
		/// </summary>
		/// <param name="dbSession">資料庫連線</param>
		/// <param name="receiptNumber">收據號碼</param>
		/// <returns>所查詢到的單據</returns>
		public static ExpenseBill QueryBillByReceiptNumber(DbSession dbSession, string receiptNumber) {
			DataRow foundRow = dbSession.QuerySingleDataRow (Bill.TABLE_NAME,
				                   new string[]{ Bill.COL_8_RECEIPTNUMBER, Bill.COL_D_ISLIVE },
				                   new object[]{ receiptNumber, true });
			if (foundRow == null)
				return null;
			// Constructed expense bills always get write-off codes starting with "2". A live row
			// whose code starts with "1" is treated as not found here.
			if (foundRow [Bill.COL_2_WRITEOFF].ToString ().StartsWith ("1"))
				return null;
			return new ExpenseBill (foundRow);
		}

		#region 內部函式呼叫


		private void setDataRow(DataRow row) {
			// Setting _liabilities to null forces initializeLiabilities to reload from the GUID
			// list on the next Liabilities or TotalCharge call.
			_liabilities = null;	// 取消已載入的資料，尚未載入。
			_liabilityGuids = new List<string> ();

			BillGuid = row [Bill.COL_0_GUID].ToString ();
			Hash = row [Bill.COL_1_HASH].ToString ();
			WriteOffCode = row [Bill.COL_2_WRITEOFF].ToString ();
			Deadline = Convert.ToDateTime (row [Bill.COL_3_DEADLINE]);
			CreatorGuid = row [Bill.COL_4_CREATOR].ToString ();

			string liabilityGuidString = row [Bill.COL_5_LIABILITIES].ToString ();
			if (!string.IsNullOrEmpty (liabilityGuidString)) {
				_liabilityGuids.AddRange (liabilityGuidString.Split (new char[]{ ';' }, StringSplitOptions.RemoveEmptyEntries));
			}

			PaiderGuid = row[Bill.COL_7_RECEIPTER].ToString();
			PaidNumber = row[Bill.COL_8_RECEIPTNUMBER].ToString ();
			// The stored preferred subject is kept only while the bill is unpaid. Once paid, it is
			// null.
			if (string.IsNullOrEmpty (PaidNumber)) {
				PreferSubjectGuid = row[Bill.COL_6_DISCOUNTS].ToString();
			} else {
				PreferSubjectGuid = null;
			}
			PaidAmount = Convert.ToInt32 (row[Bill.COL_9_RECEIPTAMOUNT]);
			PaidTime = Convert.ToDateTime (row[Bill.COL_A_RECEIPTTIME]);
			CreateTime = Convert.ToDateTime (row [Bill.COL_C_CREATETIME]);
		}

		/// <summary>
		/// 寫入資料欄位名稱
		/// </summary>
		private string[] columnNames {
			get {
				return new string[] {
					Bill.COL_0_GUID,
					Bill.COL_1_HASH,
					Bill.COL_2_WRITEOFF,
					Bill.COL_3_DEADLINE,
					Bill.COL_4_CREATOR,
					Bill.COL_5_LIABILITIES,
					Bill.COL_6_DISCOUNTS,
					Bill.COL_7_RECEIPTER,
					Bill.COL_8_RECEIPTNUMBER,
					Bill.COL_9_RECEIPTAMOUNT,
					Bill.COL_A_RECEIPTTIME,
					Bill.COL_B_RECEIPTOVER,
					Bill.COL_C_CREATETIME,
					Bill.COL_D_ISLIVE,
				};
			}
		}

		/// <summary>
		/// 寫入資料欄位值
		/// </summary>
		private object[] values {
			get {
				// The order matches columnNames. ReceiptOvercharge is always written false, and
				// IsLive is always written true.
				return new object[] {
					BillGuid,
					Hash,
					WriteOffCode,
					Deadline,
					CreatorGuid,
					string.Join (";", _liabilityGuids),
					PreferSubjectGuid,
					PaiderGuid,
					PaidNumber,
					PaidAmount,
					PaidTime,
					false,
					CreateTime,
					true,
				};
			}
		}

		/// <summary>
		/// 應付項目排序
		/// </summary>
		private static int compareIncomeLiability(ExpenseLiability x, ExpenseLiability y) {
			// Sorting by GUID makes the hash independent of the order of the input list.
			return x.LiabilityGUID.CompareTo (y.LiabilityGUID);
		}

		/// <summary>
		/// 計算雜湊值
		/// </summary>
		private string computeBillHash(DateTime deadline, List<ExpenseLiability> liabilities) {
			List<ExpenseLiability> sortedLiabilities = new List<ExpenseLiability> ();
			sortedLiabilities.AddRange (liabilities);
			sortedLiabilities.Sort (compareIncomeLiability);

			StringBuilder buffer = new StringBuilder ();
			// The deadline includes the time of day, so the same liabilities with a different
			// deadline time produce a different hash.
			buffer.Append (deadline.ToString("yyyyMMddHHmmss") + ";");

			foreach (ExpenseLiability liability in sortedLiabilities) {
				buffer.Append (liability.LiabilityGUID + ";");
			}

			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider ();
			byte[] sum = md5.ComputeHash (Encoding.UTF8.GetBytes (buffer.ToString()));
			// A 16-byte MD5 digest is 24 Base64 characters ending in "==". Removing the padding
			// leaves 22 characters.
			return Convert.ToBase64String (sum).Replace ("=", "");
		}

		/// <summary>
		/// 初始化支出負債
		/// </summary>
		private void initializeLiabilities(DbSession dbSession) {
			// Liabilities load once per instance. A null GUID list means neither a constructor nor
			// setDataRow has filled this object.
			if (_liabilities == null) {
				if (_liabilityGuids == null) {
					throw new Exception ("Invalid Bill");
				}
				_liabilities = new List<ExpenseLiability> ();
				foreach (string liabilityGuid in _liabilityGuids) {
					ExpenseLiability liab = new ExpenseLiability (dbSession, liabilityGuid);
					_liabilities.Add (liab);
				}
				_totalCharge = ExpenseLiability.ComputeTotalCharge (_liabilities);
			}
		}
		#endregion

		private List<string> _liabilityGuids;
		private List<ExpenseLiability> _liabilities;	// 可為 null
		private List<OperatorCharge> _oprtatorCharges;	// 可為 null

		private int _totalCharge;
	}
	#endregion

	#region 營業人員費用
	public class OperatorCharge {
		public string Guid;
		public int Charge;

		public OperatorCharge(string guid, int charge) {
			Guid = guid;
			Charge = charge;
		}

		public OperatorCharge(string args) {
			string[] pair = args.Split (new char[]{':'}, StringSplitOptions.RemoveEmptyEntries);
			// "ABC:120" gives Guid "ABC" and Charge 120. "ABC" alone gives a null Guid. A
			// non-numeric charge leaves Charge at 0.
			if (pair.Length == 2) {
				Guid = pair [0];
				Charge = 0;
				int.TryParse (pair [1], out Charge);
			} else {
				Guid = null;
				Charge = 0;
			}
		}

		public override string ToString() {
			// The output round-trips through the string constructor as long as Guid holds no ':'
			// or ';'.
			return Guid + ":" + Charge.ToString ();
		}
	}
	#endregion
}
