/*
 * Reads, writes and applies discount settings kept as charge-configuration rows of the
 * OTHER_DISCOUNT category. The discount amount is negative, and a discount can also award token
 * points. SetDiscount ends any discount currently active under the same name before it inserts a
 * new open-ended row. GetDiscount and GetAll return only rows whose start and end times contain
 * the lookup time. ComputeAvailableDiscounts groups an apartment's liabilities by discount guid
 * into per-item keys and "*"-prefixed per-discount keys. ComputeDiscountResults then uses that
 * map: it reloads each discount by guid, totals the charges, calls DiscountCharge and
 * DiscountToken, and keeps one result per discount group. Group name, acceptance flags, user limit
 * and token offset are stored together, separated by semicolons, in one discounts column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Sytetro.Database;
using Sytetro.GuidUtility;

namespace CALLANO.Data.FinanceCore
{
	/// <summary>
	/// Every property has a private setter, so values change only through the constructors and
	/// DisposeToDB, and they reach the table only through UpdateToDB, DisposeToDB or the static
	/// helpers.
	/// </summary>
	public class Discount
	{
		//# Constructors

		/// <summary>
		/// 建立優惠设定。
		/// </summary>
		/// <param name="name">
		/// 优惠名称。
		/// </param>
		/// <param name="priceType">
		/// 折扣方式（固定、比率）。
		/// </param>
		/// <param name="price">
		/// 优惠价格（金额、折数）。
		/// 0 折 = 全额折抵。
		/// </param>
		/// <param name="tokenType">
		/// 回馈方式（固定、比率）。
		/// </param>
		/// <param name="token">
		/// 回馈点数（点数、比率）。
		/// </param>
		/// <param name="tokenLife">
		/// 有效点數期限。
		/// </param>
		/// <param name="userLimit">
		/// 优惠人數限制。
		/// 0 = 全部住戶可優惠，
		/// 2 = 已實名制住戶且同意授權看帳單者可優惠。
		/// </param>
		/// <param name="countLimit">
		/// 優惠期數限制。
		/// 為 0 或 1 表示為單期優惠，
		/// 為 2 以上表示為多期優惠，
		/// 同一筆 Liability 可以有多個 Discount。
		/// </param>
		/// <param name="groupName">
		/// 優惠群組。
		/// 若為同一群組（且非同一筆 Liability），
		/// 則依 Charge 最便宜的那筆入帳。
		/// </param>
		/// <param name="autoWorkingAccept">
		/// 定期任務是否自動核准。
		/// 為 false 時需人工核准。
		/// (用於 Discount CountLimit &gt;= 2)
		/// </param>
		/// <param name="autoManualAccept">
		/// 人工収款自動核准。
		/// true 時黑名單自動優惠，false 時由使用者自行勾選優惠。
		/// 作用在全部或期數內黑名單。
		/// </param>
		/// <param name="startTime">
		/// 有效時間起始。
		/// </param>
		/// <param name="endTime">
		/// 有效時間結束。
		/// </param>
		public Discount(
			string name, PriceType priceType, double price, PriceType tokenType, double token, int tokenLife, int userLimit, int countLimit, string groupName,
			bool autoWorkingAccept, bool autoManualAccept, DateTime startTime, DateTime endTime)
		{
			// A new guid means UpdateToDB finds no existing row and takes the insert path.
			this.DiscountGuid = GuidString.New();
			this.Name = name;
			this.PriceType = priceType;
			this.Price = price;
			this.TokenType = tokenType;
			this.Token = token;
			// Discounts built here always have a token multiplier of 1; only rows read from the
			// table can carry another TokenCount.
			this.TokenCount = 1;
			this.TokenLife = tokenLife;
			this.UserLimit = userLimit;
			this.CountLimit = countLimit;
			this.GroupName = groupName;
			this.AutoWorkingAccept = autoWorkingAccept;
			this.AutoManualAccept = autoManualAccept;
			this.StartTime = startTime;
			this.EndTime = endTime;
		}

		/// <summary>
		/// 從 Config 建立優惠設定。
		/// </summary>
		/// <param name="dbSession"></param>
		public Discount(DbSession dbSession, string configGuid)
		{
			DataRow row = dbSession.QuerySingleDataRow(
				ChargeConfig.TABLE_NAME,
				new string[] { ChargeConfig.COL_0_CONFIGGUID },
				new object[] { configGuid });
			if (row == null)
			{
				throw new Exception("ChargeConfig not found.");
			}

			// Other charge categories share this table, so a guid that belongs to some other kind
			// of configuration is rejected.
			if (Convert.ToInt32(row[ChargeConfig.COL_1_CATEGORY]) != (int)LiabilityCategory.OTHER_DISCOUNT)
			{
				throw new Exception("Discount not found.");
			}

			this.DiscountGuid = row[ChargeConfig.COL_0_CONFIGGUID].ToString();
			this.Name = row[ChargeConfig.COL_2_NAME].ToString();
			this.PriceType = (PriceType)Convert.ToInt32(row[ChargeConfig.COL_3_PRICETYPE]);
			this.Price = Convert.ToDouble(row[ChargeConfig.COL_4_PRICE]);
			this.TokenType = (PriceType)Convert.ToInt32(row[ChargeConfig.COL_6_TOKENTYPE]);
			this.Token = Convert.ToDouble(row[ChargeConfig.COL_7_TOKEN]);
			this.TokenCount = Convert.ToInt32(row[ChargeConfig.COL_8_TOKENCOUNT]);
			this.TokenLife = Convert.ToInt32(row[ChargeConfig.COL_9_TOKENLIFE]);

			int countLimit = 1;
			// On a failed parse TryParse overwrites countLimit with 0, so non-numeric cycle text
			// gives 0, not 1; ComputeDiscountResults treats 0 like 1, as a single-period discount.
			int.TryParse(row[ChargeConfig.COL_A_CYCLE].ToString(), out countLimit);
			this.CountLimit = countLimit;

			int userLimit = 0;
			int tokenOffset = 0;
			bool autoWorkingAccept = true;
			bool autoManualAccept = true;
			string groupName = "";
			// The column holds "group;autoWorking;autoManual;userLimit[;tokenOffset]". For
			// example, "A;1;0;2;-5" gives group A, automatic working accept on, manual accept off,
			// user limit 2 and token offset -5. Two or three fields match neither branch, so every
			// default stays.
			string[] discounts = row[ChargeConfig.COL_B_DISCOUNTS].ToString().Split(new char[] { ';' });
			if (discounts.Length == 1)
			{
				int.TryParse(discounts[0], out userLimit); //# 代表舊格式資料。
			}
			else
				if (discounts.Length >= 4)
				{
					groupName = discounts[0];
					// Only the exact text "1" counts as true; any other text, including "true",
					// gives false.
					autoWorkingAccept = discounts[1] == "1";
					autoManualAccept = discounts[2] == "1";
					int.TryParse(discounts[3], out userLimit);
					if (discounts.Length >= 5)
					{
						int.TryParse(discounts[4], out tokenOffset);
					}
				}
			this.UserLimit = userLimit;
			this.TokenOffset = tokenOffset;
			this.GroupName = groupName;
			this.AutoWorkingAccept = autoWorkingAccept;
			this.AutoManualAccept = autoManualAccept;

			this.StartTime = Convert.ToDateTime(row[ChargeConfig.COL_C_STARTTIME]);
			this.EndTime = Convert.ToDateTime(row[ChargeConfig.COL_D_ENDTIME]);
		}

		/// <summary>
		/// 從 Config 建立優惠設定。
		/// </summary>
		/// <param name="row"></param>
		public Discount(DataRow row)
		{
			// Uses the same parsing as the guid constructor but skips the lookup and the category
			// check, so the caller must pass a row that is a discount.
			this.DiscountGuid = row[ChargeConfig.COL_0_CONFIGGUID].ToString();
			this.Name = row[ChargeConfig.COL_2_NAME].ToString();
			this.PriceType = (PriceType)Convert.ToInt32(row[ChargeConfig.COL_3_PRICETYPE]);
			this.Price = Convert.ToDouble(row[ChargeConfig.COL_4_PRICE]);
			this.TokenType = (PriceType)Convert.ToInt32(row[ChargeConfig.COL_6_TOKENTYPE]);
			this.Token = Convert.ToDouble(row[ChargeConfig.COL_7_TOKEN]);
			this.TokenCount = Convert.ToInt32(row[ChargeConfig.COL_8_TOKENCOUNT]);
			this.TokenLife = Convert.ToInt32(row[ChargeConfig.COL_9_TOKENLIFE]);

			int countLimit = 1;
			int.TryParse(row[ChargeConfig.COL_A_CYCLE].ToString(), out countLimit);
			this.CountLimit = countLimit;

			int userLimit = 0;
			int tokenOffset = 0;
			bool autoWorkingAccept = true;
			bool autoManualAccept = true;
			string groupName = "";
			string[] discounts = row[ChargeConfig.COL_B_DISCOUNTS].ToString().Split(new char[] { ';' });
			if (discounts.Length == 1)
			{
				int.TryParse(discounts[0], out userLimit); //# 代表舊格式資料。
			}
			else
				if (discounts.Length >= 4)
				{
					groupName = discounts[0];
					autoWorkingAccept = discounts[1] == "1";
					autoManualAccept = discounts[2] == "1";
					int.TryParse(discounts[3], out userLimit);
					if (discounts.Length >= 5)
					{
						int.TryParse(discounts[4], out tokenOffset);
					}
				}
			this.UserLimit = userLimit;
			this.TokenOffset = tokenOffset;
			this.GroupName = groupName;
			this.AutoWorkingAccept = autoWorkingAccept;
			this.AutoManualAccept = autoManualAccept;

			this.StartTime = Convert.ToDateTime(row[ChargeConfig.COL_C_STARTTIME]);
			this.EndTime = Convert.ToDateTime(row[ChargeConfig.COL_D_ENDTIME]);
		}

		//# Database

		public void UpdateToDB(DbSession dbSession)
		{
			// Uses the scalar query on the guid to choose the path: a result above zero updates
			// the existing row, and anything else inserts a new row.
			int num = dbSession.QueryScaleData(
				ChargeConfig.TABLE_NAME,
				new string[] { ChargeConfig.COL_0_CONFIGGUID },
				new object[] { this.DiscountGuid });
			if (num > 0)
			{
				// The price-count and token-count columns are written as 1. Group, flags and user
				// limit are packed back into the four-field form that the constructors parse.
				dbSession.Update(
					ChargeConfig.TABLE_NAME,
					new string[]
					{
						ChargeConfig.COL_2_NAME,
						ChargeConfig.COL_3_PRICETYPE,
						ChargeConfig.COL_4_PRICE,
						ChargeConfig.COL_5_PRICECOUNT,
						ChargeConfig.COL_6_TOKENTYPE,
						ChargeConfig.COL_7_TOKEN,
						ChargeConfig.COL_8_TOKENCOUNT,
						ChargeConfig.COL_9_TOKENLIFE,
						ChargeConfig.COL_A_CYCLE,
						ChargeConfig.COL_B_DISCOUNTS,
						ChargeConfig.COL_C_STARTTIME,
						ChargeConfig.COL_D_ENDTIME
					},
					new object[]
					{
						this.Name,
						this.PriceType,
						this.Price,
						1,
						this.TokenType,
						this.Token,
						1,
						this.TokenLife,
						this.CountLimit.ToString(),
						this.GroupName + ";" + (this.AutoWorkingAccept ? "1" : "0") + ";" + (this.AutoManualAccept ? "1" : "0") + ";" + this.UserLimit.ToString(),
						this.StartTime,
						this.EndTime,
					},
					new string[] { ChargeConfig.COL_0_CONFIGGUID },
					new object[] { this.DiscountGuid });
			}
			else
			{
				// The category column is set only on insert; an update leaves the stored category
				// as it is.
				dbSession.Insert(
					ChargeConfig.TABLE_NAME,
					new string[]
					{
						ChargeConfig.COL_0_CONFIGGUID,
						ChargeConfig.COL_1_CATEGORY,
						ChargeConfig.COL_2_NAME,
						ChargeConfig.COL_3_PRICETYPE,
						ChargeConfig.COL_4_PRICE,
						ChargeConfig.COL_5_PRICECOUNT,
						ChargeConfig.COL_6_TOKENTYPE,
						ChargeConfig.COL_7_TOKEN,
						ChargeConfig.COL_8_TOKENCOUNT,
						ChargeConfig.COL_9_TOKENLIFE,
						ChargeConfig.COL_A_CYCLE,
						ChargeConfig.COL_B_DISCOUNTS,
						ChargeConfig.COL_C_STARTTIME,
						ChargeConfig.COL_D_ENDTIME
					},
					new object[]
					{
						this.DiscountGuid,
						LiabilityCategory.OTHER_DISCOUNT,
						this.Name,
						this.PriceType,
						this.Price,
						1,
						this.TokenType,
						this.Token,
						1,
						this.TokenLife,
						this.CountLimit.ToString(),
						this.GroupName + ";" + (this.AutoWorkingAccept ? "1" : "0") + ";" + (this.AutoManualAccept ? "1" : "0") + ";" + this.UserLimit.ToString(),
						this.StartTime,
						this.EndTime,
					});
			}
		}

		/// <summary>
		/// Changes only EndTime, both in memory and in the row. Lookups select rows whose time
		/// window contains the lookup time, so the ended row stops matching current lookups but
		/// still matches times inside its old window.
		/// </summary>
		public void DisposeToDB(DbSession dbSession)
		{
			//# 不是真正刪除，主要是 CallanoAccountApartmentDiscount 需要保留舊資料。
			//# 若要真正刪除，可以先刪除 CallanoAccountApartmentDiscount，因已被清空，沒有遙遠資料的問題。

			//# 將時間設定為現在時間一秒前，不能用現在時間再過一秒，因為可能剛好卡在十一月一秒進來，
			//# 此時會沒有任何功能可以使用此優惠，因為此優惠的時間已經結束，但是要到十二月一日才有功能可以使用。

			this.EndTime = DateTime.Now.AddSeconds(-1);

			dbSession.Update(
				ChargeConfig.TABLE_NAME,
				new string[] { ChargeConfig.COL_D_ENDTIME },
				new object[] { this.EndTime },
				new string[] { ChargeConfig.COL_0_CONFIGGUID },
				new object[] { this.DiscountGuid });
		}

		//# Data

		public string DiscountGuid { get; private set; }
		public string Name { get; private set; }
		public PriceType PriceType { get; private set; }
		public double Price { get; private set; }
		public PriceType TokenType { get; private set; }
		public double Token { get; private set; }
		public int TokenCount { get; private set; }
		public int TokenOffset { get; private set; }
		public int TokenLife { get; private set; }
		public DateTime StartTime { get; private set; }
		public DateTime EndTime { get; private set; }
		public int UserLimit { get; private set; }
		public int CountLimit { get; private set; }
		public string GroupName { get; private set; }
		public bool AutoWorkingAccept { get; private set; }
		public bool AutoManualAccept { get; private set; }

		//# Computation

		/// <summary>
		/// 取得優惠方式字串。
		/// </summary>
		public string DiscountMethod
		{
			// Builds display text from the price part and then the token part, joined by "、". A
			// type outside the listed cases adds nothing, so a discount with neither part yields
			// an empty string.
			get
			{
				List<string> ss = new List<string>();
				switch (this.PriceType)
				{
				case PriceType.PERCOUNT:
				case PriceType.PERCOUNT_AC:
				case PriceType.PERCOUNT_DEC:
					// A ratio price of 0 means the whole amount is offset, which matches the first
					// branch of DiscountCharge.
					if (this.Price == 0)
					{
						ss.Add(string.Format("全額折抵", this.Price));
					}
					else
					{
						ss.Add(string.Format("打 {0} 折", this.Price));
					}
					break;
				case PriceType.SET:
					ss.Add(string.Format("折抵 {0} 元", this.Price));
					break;
				}

				switch (this.TokenType)
				{
				case PriceType.PERCOUNT:
				case PriceType.PERCOUNT_AC:
				case PriceType.PERCOUNT_DEC:
					// For ratio types the token value is a percentage, since DiscountToken divides
					// it by 100.
					ss.Add(string.Format("回饋 {0}% 點數", this.Token));
					break;
				case PriceType.SET:
					ss.Add(string.Format("回饋 {0} 點", this.Token));
					break;
				}

				return string.Join("、", ss);
			}
		}

		/// <summary>
		/// 取得優惠金額。
		/// 若為非折抵類的優惠則固定回傳 0，
		/// 若為折抵類回傳負值。
		/// </summary>
		/// <param name="totalCharge">
		/// 要折抵的總金額。
		/// </param>
		/// <returns></returns>
		public int DiscountCharge(int totalCharge)
		{
			// This test runs before the type switch, so a price of 0 returns the full negative
			// amount for every type, SET included. For example, totalCharge 1200 gives -1200.
			if (this.Price == 0) //# 全額折抵。
			{
				return -totalCharge;
			}
			switch (this.PriceType)
			{
			case PriceType.PERCOUNT: //# 0.5 折 → 抵 50% 有條件進位。
				//# 先把價格縮放到 0.1 ~ 1 之間，例如 9 -> 0.9、85 -> 0.85
				double percount = this.Price;
				// Price 9: floor(log10 9 + 1) = 1, so the rate is 0.1 and the factor 0.9. Price
				// 85: floor(1.93 + 1) = 2, so the rate is 0.01 and the factor 0.85. The result is
				// (factor − 1) × totalCharge, which is negative; price 85 on 333 gives -49.95,
				// rounded away from zero to -50.
				double ratePercount = Math.Pow(10, -Math.Floor(Math.Log10(percount) + 1));
				return (int)Math.Round(((decimal)percount * (decimal)ratePercount - 1) * totalCharge, 0, MidpointRounding.AwayFromZero);

			case PriceType.PERCOUNT_AC: //# 0.55 折 → 抵 45%
				//# 先把價格縮放到 0.1 ~ 1 之間，例如 9 -> 0.9、85 -> 0.85
				double acCount = this.Price;
				double rateAcCount = Math.Pow(10, -Math.Floor(Math.Log10(acCount) + 1));
				// Ceiling moves a negative value toward zero, so price 85 on 333 gives -49.95 →
				// -49, a smaller discount.
				return (int)Math.Ceiling(((decimal)acCount * (decimal)rateAcCount - 1) * totalCharge);

			case PriceType.PERCOUNT_DEC: //# 0.59 折 → 抵 41%
				//# 先把價格縮放到 0.1 ~ 1 之間，例如 9 -> 0.9、85 -> 0.85
				double decCount = this.Price;
				double rateDecCount = Math.Pow(10, -Math.Floor(Math.Log10(decCount) + 1));
				// Floor moves a negative value away from zero, so price 85 on 333 gives -49.95 →
				// -50.
				return (int)Math.Floor(((decimal)decCount * (decimal)rateDecCount - 1) * totalCharge);

			case PriceType.SET: //# 固定抵 NN 元
				// A fixed amount ignores totalCharge; price 100 returns -100.
				return (int)Math.Round(-this.Price, 0, MidpointRounding.AwayFromZero);
			}
			// NOTSET, and any type not listed above, reduces nothing.
			return 0;
		}

		/// <summary>
		/// 取得優惠回饋點数。
		/// 若為非回饋類的優惠則固定回傳 0。
		/// </summary>
		/// <param name="totalCharge">
		/// 計算回饋用的總金額。
		/// </param>
		/// <returns></returns>
		public int DiscountToken(int totalCharge)
		{
			// The offset is applied before the negative check; offset -30 on a total of 20 gives
			// -10, so the method returns 0 points.
			totalCharge += this.TokenOffset; //# 支援固定多扣點數優惠。
			if (totalCharge < 0)
			{
				return 0;
			}
			switch (this.TokenType)
			{
			case PriceType.PERCOUNT:
				// Token 5 on a total of 1000 gives 50 points. Rounding happens before the
				// multiplication by TokenCount.
				return (int)Math.Round(this.Token * totalCharge / 100, 0, MidpointRounding.AwayFromZero) * this.TokenCount;

			case PriceType.PERCOUNT_AC:
				// Rounds up, so 12.3 points becomes 13 before the multiplication.
				return (int)Math.Ceiling(this.Token * totalCharge / 100) * this.TokenCount;

			case PriceType.PERCOUNT_DEC:
				// Rounds down, so 12.3 points becomes 12 before the multiplication.
				return (int)Math.Floor(this.Token * totalCharge / 100) * this.TokenCount;

			case PriceType.SET: //# 固定回饋 NN 點
				// The amount is ignored here, but the offset check above can still make this
				// return 0.
				return (int)Math.Round(this.Token, 0, MidpointRounding.AwayFromZero) * this.TokenCount;

			}
			return 0;
		}

		/// <summary>
		/// 取得全部優惠。
		/// </summary>
		/// <param name="dbSession"></param>
		/// <returns></returns>
		public static List<Discount> GetAll(DbSession dbSession)
		{
			// Returns only discounts whose start is at or before now and whose end is at or after
			// now; discounts ended by DisposeToDB or RemoveDiscount are left out.
			List<Discount> discounts = new List<Discount>();
			DateTime now = DateTime.Now;

			DataTable table = dbSession.QueryDataTable(
				ChargeConfig.TABLE_NAME,
				null,
				new string[] {
					ChargeConfig.COL_1_CATEGORY,
					ChargeConfig.COL_C_STARTTIME,
					ChargeConfig.COL_D_ENDTIME
				},
				new DbSession.WhereOp[] {
					DbSession.WhereOp.EQ,
					DbSession.WhereOp.LE,
					DbSession.WhereOp.GE
				},
				new object[] {
					LiabilityCategory.OTHER_DISCOUNT,
					now,
					now
				},
				new string[]{
					ChargeConfig.COL_2_NAME
				}
			);
			foreach (DataRow row in table.Rows)
			{
				Discount discount = new Discount(row);
				discounts.Add(discount);
			}

			return discounts;
		}

		public static Discount SetDiscount(
			DbSession dbSession,
			string name, PriceType priceType, double price, PriceType tokenType, double token, int tokenLife, int userLimit, int countLimit, string groupName,
			bool autoWorkingAccept, bool autoManualAccept)
		{
			// Ends the discount now active under this name even when the new type is NOTSET; that
			// is how a name gets disabled.
			Discount discount = GetDiscount(dbSession, name);
			if (discount != null)
			{
				discount.DisposeToDB(dbSession);
			}

			//# 代表全部未啟用。
			if (priceType == PriceType.NOTSET)
			{
				return null; //# 必須回傳 null 才不會被使用。
			}

			//# 啟始為現在，結束為永遠；若操作很快會跟之前的資料 TimeEnd 相串。
			discount = new Discount(
				name, priceType, price, tokenType, token, tokenLife, userLimit, countLimit, groupName, autoWorkingAccept, autoManualAccept,
				DateTime.Now, DateTime.MaxValue);
			// The guid is new, so this takes the insert path.
			discount.UpdateToDB(dbSession);
			return discount;
		}

		/// <summary>
		/// 移除優惠。
		/// </summary>
		/// <param name="guid"></param>
		public static void RemoveDiscount(DbSession dbSession, string guid)
		{
			//# 不是真正刪除，主要是 CallanoAccountApartmentDiscount 需要保留舊資料。
			//# 若要真正刪除，可以先刪除 CallanoAccountApartmentDiscount，因已被清空，沒有遙遠資料的問題。

			//# 將時間設定為現在時間一秒前，不能用現在時間再過一秒，因為可能剛好卡在十一月一秒進來，
			//# 此時會沒有任何功能可以使用此優惠，因為此優惠的時間已經結束，但是要到十二月一日才有功能可以使用。

			DateTime now = DateTime.Now.AddSeconds(-1);

			// Does the same end-time update as DisposeToDB, but by guid and without loading the
			// row or checking its category.
			dbSession.Update(
				ChargeConfig.TABLE_NAME,
				new string[] { ChargeConfig.COL_D_ENDTIME },
				new object[] { now },
				new string[] { ChargeConfig.COL_0_CONFIGGUID },
				new object[] { guid });
		}

		/// <summary>
		/// 取得優惠。
		/// </summary>
		/// <param name="dbSession"></param>
		/// <param name="name"></param>
		/// <param name="time"></param>
		/// <returns></returns>
		public static Discount GetDiscount(DbSession dbSession, string name, DateTime time)
		{
			// Matches category, exact name and a time window that contains the given time, and
			// returns null when no row matches.
			DataRow row = dbSession.QuerySingleDataRow(
				ChargeConfig.TABLE_NAME,
				null,
				new string[] {
						ChargeConfig.COL_1_CATEGORY,
						ChargeConfig.COL_2_NAME,
						ChargeConfig.COL_C_STARTTIME,
						ChargeConfig.COL_D_ENDTIME
				},
				new DbSession.WhereOp[] {
						DbSession.WhereOp.EQ,
						DbSession.WhereOp.EQ,
						DbSession.WhereOp.LE,
						DbSession.WhereOp.GE
				},
				new object[] {
						LiabilityCategory.OTHER_DISCOUNT,
						name,
						time,
						time
				},
				null);
			if (row != null)
			{
				return new Discount(row);
			}
			return null;
		}

		public static Discount GetDiscount(DbSession dbSession, string name)
		{
			return GetDiscount(dbSession, name, DateTime.Now);
		}


		//##############################################################################################################################
		/// <summary>
		/// 取得優惠相關資料。
		/// </summary>
		/// <param name="liabilities"></param>
		/// <returns></returns>
		public static Dictionary<string, List<IncomeLiability>> ComputeAvailableDiscounts(
			List<IncomeLiability> liabilities)
		{
			// Each liability goes under two keys for each discount guid it can use. The first is
			// "guid:Title+Category", which groups one item across periods. The second is "*guid",
			// which groups everything that discount applies to. A liability with guids g1 and g2
			// therefore lands in four lists.
			Dictionary<string, List<IncomeLiability>> map = new Dictionary<string, List<IncomeLiability>>();
			foreach (var liability in liabilities)
			{
				string[] discounts = liability.AvailableDiscountGuids;
				foreach (string discount in discounts)
				{
					string itemKey;
					// A spec that starts with "#" becomes part of the key, so items that share
					// title and category but have such specs are counted separately.
					if (liability.Item.Spec.StartsWith("#"))
					{
						itemKey = discount + ":" + liability.Item.Title + Liability.CategoryString(liability.Category) + "(" + liability.Item.Spec + ")";
					}
					else
					{
						itemKey = discount + ":" + liability.Item.Title + Liability.CategoryString(liability.Category);
					}

					List<IncomeLiability> items;
					if (map.ContainsKey(itemKey))
					{
						items = map[itemKey];
					}
					else
					{
						items = new List<IncomeLiability>();
						map.Add(itemKey, items);
					}
					items.Add(liability);

					string discountKey = "*" + discount;
					List<IncomeLiability> discountItems;
					if (map.ContainsKey(discountKey))
					{
						discountItems = map[discountKey];
					}
					else
					{
						discountItems = new List<IncomeLiability>();
						map.Add(discountKey, discountItems);
					}
					discountItems.Add(liability);
				}
			}

			return map;
		}

		/// <summary>
		/// 計算優惠。
		/// </summary>
		/// <param name="dbSession"></param>
		/// <param name="apartmentGuid"></param>
		/// <param name="deadline"></param>
		/// <param name="map"></param>
		/// <param name="manual">
		/// 設定為 true 時，只有四個值：
		/// CountLimit >= 2 AutoWorkingAccept == true |O|
		/// CountLimit <  2 AutoManualAccept  == true |O|
		/// </param>
		/// <returns></returns>
		public static List<DiscountResult> ComputeDiscountResults(
			DbSession dbSession, string apartmentGuid, DateTime deadline, Dictionary<string, List<IncomeLiability>> map,
			bool manual)
		{
			// This overload passes every item key as selected, so every discount found in the map
			// is considered.
			List<string> keys = new List<string>();
			foreach (string key in map.Keys)
				if (key.StartsWith("*"))
				{
				}
				else
					keys.Add(key);

			return ComputeDiscountResults(dbSession, apartmentGuid, deadline, map, manual, keys);
		}

		/// <summary>
		/// 計算優惠。
		/// </summary>
		/// <param name="dbSession"></param>
		/// <param name="apartmentGuid"></param>
		/// <param name="deadline"></param>
		/// <param name="map"></param>
		/// <param name="manual">
		/// 設定為 true 時，只有四個值：
		/// CountLimit >= 2 AutoWorkingAccept == true |O|
		/// CountLimit <  2 AutoManualAccept  == true |O|
		/// </param>
		/// <param name="discountArgs"></param>
		/// <returns></returns>
		public static List<DiscountResult> ComputeDiscountResults(
			DbSession dbSession, string apartmentGuid, DateTime deadline, Dictionary<string, List<IncomeLiability>> map,
			bool manual, List<string> discountArgs)
		{
			List<DiscountResult> discountResults = new List<DiscountResult>();

			//# 沒有符合的優惠不用往下做。
			if (discountArgs.Count == 0)
			{
				return discountResults;
			}

			// Star keys give single-period results (CountLimit 0 or 1) over all liabilities of the
			// discount. Item keys give multi-period results (CountLimit 2 or more) for one item.
			// Each discount is reloaded by guid, and that reload throws if the row is missing or
			// is not a discount.
			foreach (string key in map.Keys)
			{
				string discountGuid;
				string serviceLabel;
				Discount _discount;
				if (key.StartsWith("*"))
				{
					//# 有出現在可用列表才顯示。

					discountGuid = key.Substring(1);
					bool used = false;
					// A star key counts only when at least one selected item key starts with
					// "guid:".
					foreach (string arg in discountArgs)
					{
						if (arg.StartsWith(discountGuid + ":"))
						{
							used = true;
						}
					}
					if (!used)
					{
						continue;
					}

					_discount = new Discount(dbSession, discountGuid);
					serviceLabel = "";
					if (_discount.CountLimit > 1)
					{
						continue;
					}
				}
				else
				{
					if (!discountArgs.Contains(key))
					{
						continue;
					}

					// The service label is the text between the first and second colon; it feeds
					// the display name and the group.
					string[] egs = key.Split(new char[] { ':' });
					discountGuid = egs[0];
					serviceLabel = egs[1];

					_discount = new Discount(dbSession, discountGuid);
					if (_discount.CountLimit <= 1)
					{
						continue;
					}
				}

				//# 非人工收款時，需自動核可（true）才算。
				if (!manual)
				{
					if (!_discount.AutoWorkingAccept)
					{
						continue;
					}
				}

				int usedCount = map[key].Count;
				// A multi-period discount needs at least CountLimit liabilities; CountLimit 3 with
				// only 2 periods is skipped. For star keys the limit is 0 or 1, so any non-empty
				// list passes.
				if (usedCount < _discount.CountLimit)
				{
					continue;
				}

				if (_discount.UserLimit == 2)//# 實名制住戶才能優惠。
				{
					foreach (IncomeLiability _il in map[key])
					{
						// Liabilities whose begin date fails the check are removed from the count.
						// The CountLimit test above used the count before this reduction.
						if (!ChargeRelation2.IsApartmentInCommissar(dbSession, apartmentGuid, _il.DateBegin))
						{
							usedCount--;
						}
					}
					if (usedCount == 0)
					{
						continue;
					}
				}

				//# 計算金額。

				int totalCharge = 0;
				foreach (IncomeLiability il in map[key])
				{
					// Uses the same check as the counting loop, so only the liabilities counted
					// there add their Charge.
					if (_discount.UserLimit == 2 && !ChargeRelation2.IsApartmentInCommissar(dbSession, apartmentGuid, il.DateBegin))
					{
						continue;
					}
					totalCharge += il.Charge;
				}

				DiscountResult result = new DiscountResult();

				// The group key joins the group name with the discount name for star keys or the
				// service label for item keys, so multi-period discounts compete only within the
				// same item.
				if (!string.IsNullOrEmpty(_discount.GroupName))
				{
					if (string.IsNullOrEmpty(serviceLabel))
					{
						result.Group = _discount.Name + ":" + _discount.GroupName;
					}
					else
					{
						result.Group = serviceLabel + ":" + _discount.GroupName;
					}
				}
				else
				{
					result.Group = "";
				}

				if (key.StartsWith("*"))
				{
					// A star result gets the key "guid:", which reads like an item key with an
					// empty label.
					result.Key = key.Substring(1) + ":";
				}
				else
				{
					result.Key = key;
				}

				result.AutoCheck = _discount.AutoManualAccept;

				result.ChargeName = _discount.Name + "優惠：";

				List<string> names = new List<string>();

				//# 折扣
				switch (_discount.PriceType)
				{
				case PriceType.PERCOUNT:
				case PriceType.PERCOUNT_AC:
				case PriceType.PERCOUNT_DEC:
					result.Charge = _discount.DiscountCharge(totalCharge);
					if (result.Charge != 0)
					{
						names.Add(serviceLabel + string.Format(" {0:N0} 元", totalCharge) + _discount.DiscountMethod);
					}
					break;

				case PriceType.SET:
					// Multiplies the fixed amount by the number of complete CountLimit blocks,
					// using integer division. Price 100, CountLimit 3 and usedCount 7 give -100 ×
					// 2 = -200; a CountLimit of 0 counts as 1. The label shows usedCount, not the
					// block count.
					result.Charge = _discount.DiscountCharge(0) * (usedCount / Math.Max(_discount.CountLimit, 1));
					if (result.Charge != 0)
					{
						names.Add(serviceLabel + _discount.DiscountMethod + " x" + usedCount.ToString() + "期");
					}
					break;
				}

				// Takes the first day of the deadline's month and adds TokenLife + 1 months;
				// TokenLife 2 gives the first day three months after that month starts.
				DateTime deadlineToken = new DateTime(deadline.Year, deadline.Month, 1).AddMonths(_discount.TokenLife + 1);
				result.TokenDeadline = deadlineToken;

				//# 回饋
				switch (_discount.TokenType)
				{
				case PriceType.PERCOUNT:
				case PriceType.PERCOUNT_AC:
				case PriceType.PERCOUNT_DEC:
					result.Token = _discount.DiscountToken(totalCharge);
					break;
				case PriceType.SET:
					// Fixed tokens scale the same way: 10 points with TokenCount 1, CountLimit 3
					// and usedCount 7 give 10 × 2 = 20.
					result.Token = _discount.DiscountToken(0) * (usedCount / Math.Max(_discount.CountLimit, 1));
					break;
				default:
					result.Token = 0;
					break;
				}

				//# 若都為零代表沒有效果，不需要顯示，避免客戶去亂點。
				if (result.Charge == 0 && result.Token == 0)
				{
					continue;
				}

				result.ChargeName += string.Join("、", names);

				//# 同一群組只保留優惠金額較多的那筆。

				if (!string.IsNullOrEmpty(result.Group))
				{
					DiscountResult remove = null;
					// Grouped results are added only when no result with the same group is
					// present, so the list holds at most one result per non-empty group. Charge is
					// negative, so the smaller Charge is the larger discount and is the one kept;
					// on a tie the new result replaces the old. Token values are not compared.
					foreach (DiscountResult result2 in discountResults)
					{
						if (result.Group == result2.Group)
						{
							if (result2.Charge < result.Charge)
							{
								remove = result;
							}
							else
							{
								remove = result2;
							}
							break;
						}
					}
					if (remove != null)
					{
						if (remove != result)
						{
							discountResults.Remove(remove);
							discountResults.Add(result);
							continue;
						}
						else
						{
							continue;
						}
					}
				}

				discountResults.Add(result);
			}

			return discountResults;
		}
	}
}
