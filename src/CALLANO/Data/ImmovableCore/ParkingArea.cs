/*
 * Parking spaces are stored in the ParkingArea table. The COL_ constants name its columns, and
 * ColumnNames and Values list them in the same order for the base element's persistence. The
 * space's cars and current owner record are loaded lazily by its GUID and cached on the instance.
 * Static helpers read distinct features and categories, list an apartment's spaces, look one up by
 * number and category, and delete several in one transaction. Through IChargeable a space is
 * billed under INCOME_CLEANING: the charge feature valid at a given time selects the ChargeConfig,
 * and Charge, Token and ChargeMethod turn that config and the area into amounts and labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using Sytetro.Database;

using CALLANO.Data.ElementStructure;
using CALLANO.Data.UserCore;
using CALLANO.Data.FinanceCore;
using CALLANO.DBStructure;

namespace CALLANO.Data.ImmovableCore
{
    /// <summary>
    /// a single ParkingArea data
    /// </summary>
    public class ParkingArea : AElement, IChargeable
    {
        /// <summary>
        /// Table and column names shared by SetDR, ColumnNames and the hand-built SQL below, so a
        /// renamed column changes in one place.
        /// </summary>
        public readonly static string TABLE_NAME = "ParkingArea";
        public readonly static string COL_0_GUID = "ParkingAreaGUID";
        public readonly static string COL_1_APARTMENT = "ApartmentGUID";
        public readonly static string COL_2_NUMBER = "Number";
        public readonly static string COL_3_FEATURE = "Feature";
        public readonly static string COL_4_SQUAREMETER = "SquareMeter";
        public readonly static string COL_5_STATE = "State";
        public readonly static string COL_6_CATEGORY = "Category";
        public readonly static string COL_7_CREATETIME = "CreateTime";
        public readonly static string COL_8_OWNERCATEGORY = "OwnerCategory";
        public readonly static string COL_9_ISLIVE = "IsLive";

        #region fields

        public string Number = "";
        public string Feature = "";
        public string Category = "";
        public double SquareMeter = 0;
        public string ApartmentGUID = "";

        /// <summary>
        /// Null means not loaded yet. Cars keeps whatever it loads, even an empty array, while a
        /// null owner lookup is retried on every read.
        /// </summary>
        ParkingAreaCar[] _Cars = null;
        ApartmentState _state;
        OwnerCategorys _ownerCategory;
        ParkingAreaOwner _parkingAreaOwner = null;

        #endregion


        /// <summary>
        /// Every parking space bills under this one category; Charge, Token and ChargeMethod reject
        /// configs of any other category.
        /// </summary>
        const LiabilityCategory _chargeCategory = LiabilityCategory.INCOME_CLEANING;


        #region construct

        public ParkingArea(IDBExe dbexe)
            : base(dbexe)
        {
        }

        public ParkingArea(String parkingAreaGUID, IDBExe dbexe)
            : base(parkingAreaGUID, dbexe)
        {
        }

        public ParkingArea(DataRow row, IDBExe dbexe)
            : base(row, dbexe)
        {
        }

        #endregion


        #region property

        public string ParkingAreaGUID
        {
            get { return ElementGUID; }
            set { ElementGUID = value; }
        }

        /// <summary>
        /// Returns the text before the first hyphen of Number: "A-12" gives "A", and a number
        /// without a hyphen is returned whole.
        /// </summary>
        public string Prefix { get { return this.Number.Split('-')[0]; } }

        /// <summary>
        /// Returns an empty array, never null, when no current owner record is found.
        /// </summary>
        public User[] AreaOwners
        {
            get
            {
                if (parkingAreaOwner != null)
                {
                    return parkingAreaOwner.AreaOwners;
                }
                return new User[0];
            }
        }

        /// <summary>
        /// 外顯狀態
        /// </summary>
        public ApartmentState State
        {
            get { return _state; }
            set { _state = value; }
        }

        public OwnerCategorys OwnerCategory
        {
            get { return _ownerCategory; }
            set { _ownerCategory = value; }
        }

        /// <summary>
        /// Calculated
        /// </summary>
        public decimal Pin
        {
            // Converts square metres to 坪 at 0.3025 per square metre, rounded half away from zero
            // to four places, so 10 m² gives 3.0250. The setter stores the inverse, so setting
            // 3.025 stores 10 m²; other values may read back slightly different after the
            // four-place rounding.
            get { return Math.Round(Convert.ToDecimal(SquareMeter * 0.3025), 4, MidpointRounding.AwayFromZero); }
            set { SquareMeter = Convert.ToDouble(value) / 0.3025; }
        }

        public ParkingAreaCar[] Cars
        {
            get
            {
                // With an empty GUID, an empty array is cached, so cars added in the database
                // later stay unseen until the setter replaces the cache.
                if (_Cars == null)
                {
                    List<ParkingAreaCar> _cars = new List<ParkingAreaCar>();
                    if (!string.IsNullOrEmpty(ParkingAreaGUID))
                    {
                        _cars.AddRange(GetAll<ParkingAreaCar>(base.DBexe, ParkingAreaCar.COL_1_PARKINGAREAGUID, ParkingAreaGUID));
                    }
                    _Cars = _cars.ToArray();
                }
                return _Cars;
            }
            set
            {
                _Cars = value;
            }
        }

        private ParkingAreaOwner parkingAreaOwner
        {
            get
            {
                // A null lookup result is not cached, so each read queries again until an owner
                // record exists.
                if (_parkingAreaOwner == null)
                {
                    if (!string.IsNullOrEmpty(ParkingAreaGUID))
                        _parkingAreaOwner = ParkingAreaOwner.GetNowParkingAreaOwner(base.DBexe, ParkingAreaGUID);
                }
                return _parkingAreaOwner;
            }
            set
            {
                _parkingAreaOwner = value;
            }
        }

        #endregion







        #region methods

        /// <summary>
        /// Presever parameter object because of GUID
        /// </summary>
        /// <param name="parkingAreaOwner"></param>
        public void SetParkingAreaOwner(ParkingAreaOwner parkingAreaOwner)
        {
            // Replaces the cached owner record without a database lookup, so AreaOwners reads from
            // the given object; passing null makes the next read query again.
            this._parkingAreaOwner = parkingAreaOwner;
        }

        /// <summary>
        /// Load data from the row
        /// </summary>
        /// <param name="row"></param>
        public override void SetDR(DataRow row)
        {

            // Enum columns are stored as integers and cast back. A DBNull in the numeric, date or
            // boolean columns throws from the Convert call.
            ParkingAreaGUID = row[COL_0_GUID].ToString();
            ApartmentGUID = row[COL_1_APARTMENT].ToString();
            Number = row[COL_2_NUMBER].ToString();
            Feature = row[COL_3_FEATURE].ToString();
            SquareMeter = Convert.ToDouble(row[COL_4_SQUAREMETER]);
            State = (ApartmentState)Convert.ToInt32(row[COL_5_STATE]);
            Category = row[COL_6_CATEGORY].ToString();
            CreateTime = Convert.ToDateTime(row[COL_7_CREATETIME]);
            OwnerCategory = (OwnerCategorys)Convert.ToInt32(row[COL_8_OWNERCATEGORY]);
            IsLive = Convert.ToBoolean(row[COL_9_ISLIVE]);
        }

        #region AElement abstract

        public override void SetDR(IElement element)
        {
            // Copies the stored columns field by field; the cached cars and owner record are not
            // copied.
            var p = element as ParkingArea;
            if (p == null)
            {
                throw new ArgumentException("Type not match");
            }
            this.ParkingAreaGUID = p.ParkingAreaGUID;
            this.ApartmentGUID = p.ApartmentGUID;
            this.Number = p.Number;
            this.Feature = p.Feature;
            this.SquareMeter = p.SquareMeter;
            this.State = p.State;
            this.Category = p.Category;
            this.CreateTime = p.CreateTime;
            this.OwnerCategory = p.OwnerCategory;
            this.IsLive = p.IsLive;
        }

        public override string ElementTitle
        {
            get { return Number; }
        }

        public override string ElementType
        {
            get { return this.GetType().ToString(); }
        }

        public override string TableName
        {
            get { return TABLE_NAME; }
        }

        protected override string[] ColumnNames
        {
            get
            {
                return new string[] { 
                    COL_0_GUID
                    , COL_1_APARTMENT
                    , COL_2_NUMBER
                    , COL_3_FEATURE
                    , COL_4_SQUAREMETER
                    , COL_5_STATE
                    , COL_6_CATEGORY
                    , COL_7_CREATETIME
                    , COL_8_OWNERCATEGORY 
                    , COL_9_ISLIVE
                };
            }
        }

        protected override object[] Values
        {
            get
            {
                // Positions must line up with ColumnNames. Enums are written as their integer
                // values so that SetDR can cast them back.
                return new object[] { 
                    ParkingAreaGUID
                    , ApartmentGUID
                    , Number
                    , Feature
                    , SquareMeter
                    , (int)State
                    , Category
                    , CreateTime
                    , (int)OwnerCategory
                    , IsLive
                };
            }
        }

        #endregion

        #region static

        private static string EscapeSql(string value)
        {
            // Doubles single quotes so that a value stays inside its quoted SQL literal; null
            // becomes an empty literal.
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// 抓取目前資料中所有使用過得Feature類型
        /// </summary>
        public static string[] GetFeatures(IDBExe dbexe)
        {
            List<string> list = new List<string>();
            // The group by returns each distinct non-empty Feature of live rows once, in whatever
            // order the database gives.
            string query = "select Feature from " + TABLE_NAME + " where IsLive=1 and " + " Feature!='' group by Feature";
            DataTable tbl = dbexe.GetDataTable(query);
            foreach (DataRow row in tbl.Rows)
            {
                list.Add(row["Feature"].ToString());
            }
            return list.ToArray();
        }

        /// <summary>
        /// 抓取目前資料中所有使用過得Category類型
        /// </summary>
        public static string[] GetCategorys(IDBExe dbexe)
        {
            List<string> list = new List<string>();
            // Returns each distinct non-empty Category of live rows once.
            string query = "select Category from " + TABLE_NAME + " where IsLive=1 and " + " Category!='' group by Category";
            DataTable tbl = dbexe.GetDataTable(query);
            foreach (DataRow row in tbl.Rows)
            {
                list.Add(row["Category"].ToString());
            }
            return list.ToArray();
        }

        /// <summary>
        /// Get parkingarea in apartment with guid
        /// </summary>
        public static ParkingArea[] GetParkingAreaByApartment(string apartmentGuid, IDBExe dbexe)
        {
            var result = new List<ParkingArea>();
            // Matches rows with this ApartmentGUID and IsLive true, and builds a full ParkingArea
            // from each row.
            var tbl = dbexe.GetDataTable(TABLE_NAME, new string[] { COL_1_APARTMENT, COL_9_ISLIVE }, new object[] { apartmentGuid, true });
            foreach (DataRow row in tbl.Rows)
            {
                var p = new ParkingArea(row, dbexe);
                result.Add(p);
            }
            return result.ToArray();
        }

        /// <summary>
        /// 刪除指定的車位
        /// </summary>
        public static bool DeleteParkingAreas(string[] GUIDArr, IDBExe dbexe)
        {
            // Returns true only when the delete commits. Any exception rolls the transaction back
            // and returns false without rethrowing.
            bool result = false;
            DbSession dbsession = dbexe.ToSession();
            try
            {
                dbsession.TransactionBegin();
                // The GUIDs become a quoted, comma-separated list, so {"a","b"} gives in
                // ('a','b'). An empty array gives in (''), which matches only rows with an empty
                // GUID. Rows are removed from the table, not marked as not live.
                string strGUIDArr = string.Join("','", GUIDArr.Select(g => EscapeSql(g)));
                dbsession.ExecuteSQL("delete from " + TABLE_NAME + " where " + COL_0_GUID + " in ('" + strGUIDArr + "')");
                dbsession.TransactionCommit();
                result = true;
            }
            catch
            {
                dbsession.TransactionRollback();
            }
            return result;
        }

        /// <summary>
        /// Query by code, then return the intance object
        /// </summary>
        public static ParkingArea GetParkingAreaByCode(string parkingAreaNumber, string Category, IDBExe dbexe)
        {
            // like '%X' matches Category as a suffix, so "1F" matches both "1F" and "A1F", while
            // Number must match exactly. Only the first returned row is used, and null is returned
            // when there is none.
            string sql = "select * from " + TABLE_NAME + " where IsLive=1 and "
                        + " Category like '%" + EscapeSql(Category) + "' and " + ParkingArea.COL_2_NUMBER + " = '" + EscapeSql(parkingAreaNumber) + "'";
            DataTable tbl = dbexe.GetDataTable(sql);
            if (tbl.Rows.Count > 0)
            {
                ParkingArea a = new ParkingArea(tbl.Rows[0], dbexe);
                return a;
            }
            return null;
        }

        #endregion

        #endregion











        #region IChargeable

        public LiabilityCategory ChargeCategory
        {
            get { return _chargeCategory; }
        }

        public string ChargeGUID
        {
            get { return ParkingAreaGUID; }
        }

        public string SubjectTitle(DbSession dbSession, ChargeConfig config, DateTime time)
        {
            // Prefixes the cleaning subject title with the charge feature valid at that time; a
            // null feature adds nothing, because string concatenation treats null as empty.
            return GetChargeFeature(dbSession, time) + Subject.INCOME_CLEANING_TITLE;
        }

        public string ChargeTitle(ChargeConfig config)
        {
            return Number;
        }

        /// <summary>
        /// SET shows one space ("1 位"). The per-count types show the area in 坪 with up to four
        /// decimals, so 3.025 shows "3.025 坪". Other price types give "".
        /// </summary>
        public string ChargeFeature(ChargeConfig config)
        {
            switch (config.PriceType)
            {
                case PriceType.SET:
                    return "1 位";
                case PriceType.PERCOUNT:
                case PriceType.PERCOUNT_AC:
                case PriceType.PERCOUNT_DEC:
                    return string.Format("{0:#,0.####} 坪", Pin);
            }
            return "";
        }

        public ChargeRelation2 GetChargeRelation(DbSession dbSession, DateTime time)
        {
            return ChargeRelation2.QueryChargeRelation(dbSession, ParkingAreaGUID, time);
        }

        public string GetChargeFeature(DbSession dbSession, DateTime time)
        {
            // Picks the ChargeRelation2 row for this space whose period contains the time, with
            // the start inclusive and the end exclusive; returns null when no row matches.
            var r = dbSession.QuerySingleDataRow(ChargeRelation2.TABLE_NAME
                            , new string[] { ChargeRelation2.COL_4_CHARGEFEATURE }
                            , new string[] { ChargeRelation2.COL_1_SOURCEGUID, ChargeRelation2.COL_2_STARTTIME, ChargeRelation2.COL_3_ENDTIME }
                            , new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.LE, DbSession.WhereOp.GT }
                            , new object[] { ParkingAreaGUID, time, time });
            if (r == null) { return null; }
            return r[ChargeRelation2.COL_4_CHARGEFEATURE].ToString();
        }

        public ChargeConfig[] GetChargeConfig(DbSession dbSession, DateTime time)
        {
            // The feature valid at that time selects which configs apply; a null feature is passed
            // on as it is.
            return ChargeConfig.GetConfig(dbSession, this.ChargeCategory, GetChargeFeature(dbSession, time), time);
        }

        public string ChargeMethod(ChargeConfig config)
        {
            // A null config yields "--" instead of throwing, while a config of another category
            // throws.
            if (config == null)
            {
                return "--";
            }
            if (config.Category != LiabilityCategory.INCOME_CLEANING)
            {
                throw new ArgumentException("Charge category not match");
            }
            // The format prints thousands separators and two decimals, negatives in parentheses
            // with a dollar sign, and zero as 0.
            switch (config.PriceType)
            {
                case PriceType.PERCOUNT:
                case PriceType.PERCOUNT_AC:
                case PriceType.PERCOUNT_DEC:
                    if (config.PriceCount > 1)
                    {
                        return string.Format("{0:#,##0.00;($#,##0.00);0} 元/坪", config.Price);
                    }
                    return string.Format("{0:#,##0.00;($#,##0.00);0} 元/坪", config.Price);

                case PriceType.SET:
                    // A 12-entry cycle shows the full price per space. A shorter cycle divides the
                    // price by 12 / Cycle.Length in integer arithmetic, so a 3-entry cycle with
                    // price 1200 shows 300, and a 5-entry cycle divides by 2.
                    if (config.Cycle.Length == 12)
                    {
                        return string.Format("{0:#,##0.00;($#,##0.00);0} 元/車位", config.Price);
                    }
                    else { return string.Format("{0:#,##0.00;($#,##0.00);0} 元/車位", config.Price / (12 / config.Cycle.Length)); }
            }
            return "--";
        }

        /// <summary>
        /// A null config gives 0. Per-count types multiply the rounded product of Pin and Price by
        /// PriceCount, while SET returns the rounded Price alone, whatever the area and PriceCount.
        /// </summary>
        public int Charge(ChargeConfig config)
        {
            if (config == null)
            {
                return 0;
            }
            if (config.Category != LiabilityCategory.INCOME_CLEANING)
            {
                throw new ArgumentException("Charge category not match");
            }
            switch (config.PriceType)
            {
                // With Pin 3.025 and Price 50 the product is 151.25. PERCOUNT rounds half away
                // from zero to 151, PERCOUNT_AC rounds up to 152 and PERCOUNT_DEC truncates to
                // 151, and each result is then multiplied by PriceCount.
                case PriceType.PERCOUNT:
                    return Convert.ToInt32(Math.Round(Pin * config.Price, 0, MidpointRounding.AwayFromZero)) * config.PriceCount;
                case PriceType.PERCOUNT_AC:
                    decimal d = Math.Floor(Pin * config.Price);
                    // Takes the ceiling by hand: an exact whole product is kept, otherwise the
                    // floor plus one is used.
                    if ((Pin * config.Price).Equals(d)) { return Convert.ToInt32(d) * config.PriceCount; }
                    else { return Convert.ToInt32(d + 1) * config.PriceCount; }
                case PriceType.PERCOUNT_DEC:
                    return Convert.ToInt32(Math.Floor(Pin * config.Price)) * config.PriceCount;
                case PriceType.SET:
                    return Convert.ToInt32(Math.Round(config.Price, 0, MidpointRounding.AwayFromZero));
            }
            return 0;
        }

        /// <summary>
        /// Applies the same rules as Charge to Token, TokenCount and TokenType instead of the price
        /// fields. A null config gives 0, and a config of another category throws.
        /// </summary>
        public int Token(ChargeConfig config)
        {
            if (config == null)
            {
                return 0;
            }
            if (config.Category != LiabilityCategory.INCOME_CLEANING)
            {
                throw new ArgumentException("Charge category not match");
            }
            switch (config.TokenType)
            {
                case PriceType.PERCOUNT:
                    return Convert.ToInt32(Math.Round(Pin * config.Token, 0, MidpointRounding.AwayFromZero)) * config.TokenCount;
                case PriceType.PERCOUNT_AC:
                    decimal d = Math.Floor(Pin * config.Token);
                    if ((Pin * config.Token).Equals(d)) { return Convert.ToInt32(d) * config.TokenCount; }
                    else { return Convert.ToInt32(d + 1) * config.TokenCount; }
                case PriceType.PERCOUNT_DEC:
                    return Convert.ToInt32(Math.Floor(Pin * config.Token)) * config.TokenCount;
                case PriceType.SET:
                    return Convert.ToInt32(Math.Round(config.Token, 0, MidpointRounding.AwayFromZero));
            }
            return 0;
        }

        #endregion
    }
}
