/*
 * Holds one apartment unit's record and maps it to the Apartment table through the AElement base,
 * which relies on ColumnNames, Values and both SetDR overloads to save and load it. Related people
 * come from owner and resident records: current owners and living residents are merged into sorted
 * user lists. Floor and building objects are resolved on demand to build the unit's display name.
 * Static finders look units up by name, code, floor, user or missing gas readings. As an
 * IChargeable it turns the chargeable area and a ChargeConfig into management-fee amounts and
 * labels.
 */
using CALLANO.Data.ElementStructure;
using CALLANO.Data.UserCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using CALLANO.DBStructure;
using CALLANO.Data.FinanceCore;
using Sytetro.Database;

namespace CALLANO.Data.ImmovableCore
{
    /// <summary>
    /// The area fields hold square meters; Pin and ChargePin expose them in 坪, the unit used in the
    /// charge labels below.
    /// </summary>
    public class Apartment : AElement, IChargeable
    {
        /// <summary>
        /// The table and column-name constants are shared by SetDR, ColumnNames and the static SQL
        /// finders, so renaming a column means changing it here only.
        /// </summary>
        public static new readonly string TABLE_NAME = "Apartment";
        public static readonly string COL_0_GUID = "ApartmentGUID";
        public static readonly string COL_1_ADDRESS = "Address";
        public static readonly string COL_2_PHONE = "PhoneNum";
        public static readonly string COL_3_EXTENTION = "Extention";
        public static readonly string COL_4_NUM = "Num";
        public static readonly string COL_5_DESCRIPTION = "Description";
        public static readonly string COL_6_FEATURE = "Feature";
        public static readonly string COL_7_SQUAREMETER = "SquareMeter";
        public static readonly string COL_8_HAVEGAS = "HaveGas";
        public static readonly string COL_9_FLOORGUID = "FloorGUID";
        public static readonly string COL_A_APARTMENTCODE = "ApartmentCode";
        public static readonly string COL_B_STATE = "State";
        public static readonly string COL_C_CREATETIME = "CreateTime";
        public static readonly string COL_D_ISLIVE = "IsLive";
        public static readonly string COL_E_CHARGESQUAREMETER = "ChargeSquareMeter";
        public static readonly string COL_F_ID = "ApartmentID";
        public static readonly string COL_G_MAILMEMO = "MailMemo";
        /// <summary>
        /// Labels are listed in ApartmentState value order, so (int)State indexes its label: 9
        /// entries for values 0 to 8.
        /// </summary>
        public static string[] ApartmentStateString = new string[] { "未設定", "自用", "租用", "空屋", "建商", "法拍", "裝潢", "房東", "管理中心" };
        public int ApartmentID;
        public string Address = "";
        public string Num = "";
        public string Description = "";
        public string Feature = "";
        public double SquareMeter = 0.0;
        public double ChargeSquareMeter = 0.0;
        public string PhoneNum = "";
        public string Extention = "";
        public bool HaveGas = true ;
        public string MailMemo = "";
        public string FloorGUID = "";
        public string ApartmentCode = "";

        private List<User> _members = new List<User>();

        /// <summary>
        /// Cache filled on the first read of AreaOwners and reused for the life of the object, so
        /// later ownership changes are not seen by it.
        /// </summary>
        private User[] _AreaOwners;

        private const LiabilityCategory _chargeCategory = LiabilityCategory.INCOME_MANAGEMENT;

        /// <summary>
        /// Cache for FloorNow; it stays null while no floor can be resolved, so each later read
        /// retries the lookup.
        /// </summary>
        private Floor _floorNow = null;

        /// <summary>
        /// A newly built Apartment starts as Contractor until SetDR or the State setter replaces
        /// it.
        /// </summary>
        private ApartmentState _State = ApartmentState.Contractor;

        
        /// <summary>
        /// Alias for the base ElementGUID, so both names read and write the same identifier.
        /// </summary>
        public string ApartmentGUID
        {
            get
            {
                return base.ElementGUID;
            }
            set
            {
                base.ElementGUID = value;
            }
        }

       

        public Apartment(IDBExe dbexe) : base(dbexe) { }
        public Apartment(string ApartmentGUID, IDBExe dbexe) : base(ApartmentGUID, dbexe)
        {
        }
        /// <summary>
        /// The finders below use this overload to build instances straight from query rows.
        /// </summary>
        public Apartment(DataRow dr, IDBExe dbexe) : base(dr, dbexe)
        {
        }
        /// <summary>
        /// One square meter is 0.3025 坪; the setter converts back, so 30.25 坪 stores 100 square
        /// meters.
        /// </summary>
        public double Pin
        {
            get { return SquareMeter * 0.3025; }
            set { SquareMeter = value / 0.3025; }
        }

        /// <summary>
        /// Rounded to 4 decimals, midpoint away from zero, and returned as decimal so the fee
        /// arithmetic in Charge and Token runs in decimal. For example, 45.6 square meters gives
        /// 13.794.
        /// </summary>
        public decimal ChargePin
        {
            get { return Math.Round(Convert.ToDecimal(ChargeSquareMeter * 0.3025), 4 , MidpointRounding.AwayFromZero); }
            set { ChargeSquareMeter  = Convert.ToDouble(value) / 0.3025; }
        }

        public ApartmentState State
        {
            get { return _State; }
            set { _State = value; }
        }
        /// <summary>
        /// Combines the current owner's area-owner GUIDs with the GUIDs of living residents, loads
        /// those users in one call, and drops repeated UserGUIDs through the dictionary.
        /// </summary>
        public User[] Members
        {
            get
            {
                Dictionary<string, User> temp = new Dictionary<string, User>();
                ApartmentOwner own = ApartmentOwner.GetNowApartmentOwner(null, DBexe, this.ApartmentGUID);
                List<string> usercodeList = new List<string>();
                if (own != null)
                {
                    usercodeList.AddRange(own.AreaOwnerGUIDs);
                }
                // Residents runs a fresh query on every access; it is read once here.
                string[] residentsGUIDs = Residents.Select(o => o.UserGUID).Distinct().ToArray();
                usercodeList.AddRange(residentsGUIDs);
                User[] Us = AElement.GetAll<User>(DBexe, usercodeList.ToArray());
                foreach (User dr in Us)
                {
                    if (!temp.ContainsKey(dr.UserGUID))
                        temp.Add(dr.UserGUID , dr);
                }
                // Users whose LastName is "其他" are left out. Names without "住戶" come first, then
                // names containing it, each group sorted by FullName.
                var query1 = temp.Values.Where(obj => obj.FullName.IndexOf("住戶") == -1 && obj.LastName != "其他").OrderBy(obj => obj.FullName);
                var query2 = temp.Values.Where(obj => obj.FullName.IndexOf("住戶") != -1 && obj.LastName != "其他").OrderBy(obj => obj.FullName);
                List<User> lst = new List<User>();
                lst.AddRange(query1);
                lst.AddRange(query2);
                return lst.ToArray();
            }
        }

        /// <summary>
        /// Same merge and ordering as Members, with two differences: residents come from
        /// getApartmentAllLivingResidents, and no user is excluded by LastName.
        /// </summary>
        public User[] AllMembers
        {
            get
            {
                Dictionary<string, User> temp = new Dictionary<string, User>();
                ApartmentOwner own = ApartmentOwner.GetNowApartmentOwner(null, DBexe, this.ApartmentGUID);
                List<string> usercodeList = new List<string>();
                if (own != null)
                {
                    usercodeList.AddRange(own.AreaOwnerGUIDs);
                }
                // Replaces the Residents property used by Members with
                // getApartmentAllLivingResidents.
                Resident[] rs = Resident.getApartmentAllLivingResidents(DBexe, this.ApartmentGUID);
                string[] residentsGUIDs = rs.Select(o => o.UserGUID).Distinct().ToArray();
                usercodeList.AddRange(residentsGUIDs);
                User[] Us = AElement.GetAll<User>(DBexe, usercodeList.ToArray());
                foreach (User dr in Us)
                {
                    if (!temp.ContainsKey(dr.UserGUID))
                        temp.Add(dr.UserGUID , dr);
                }
               var query1 = temp.Values.Where(obj => obj.FullName.IndexOf("住戶") == -1).OrderBy(obj => obj.FullName);
               var query2 = temp.Values.Where(obj => obj.FullName.IndexOf("住戶") != -1).OrderBy(obj => obj.FullName);
               List<User> lst = new List<User>();
               lst.AddRange(query1);
               lst.AddRange(query2);
               return lst.ToArray();
            }
        }

        /// <summary>
        /// 住戶與過戶的人全部
        /// </summary>
        public User[] AllMembersAndMoveOut
        {
            // Collects area owners from every ApartmentOwner record of this unit, not only the
            // current one, plus every resident returned by GetApartmentResidents, living or not.
            get
            {
                ApartmentOwner[] aos = ApartmentOwner.GetApartmentOwners(DBexe, this.ApartmentGUID);
                List<string> usercodeList = new List<string>();
                foreach (ApartmentOwner ao in aos)
                {
                    usercodeList.AddRange(ao.AreaOwnerGUIDs);
                }
                Resident[] rs = Resident.GetApartmentResidents(this);
                string[] residentsGUIDs = rs.Select(o => o.UserGUID).Distinct().ToArray();
                usercodeList.AddRange(residentsGUIDs);

                User[] Us = AElement.GetAll<User>(DBexe, usercodeList.ToArray());


                // ToDictionary is keyed by UserGUID and builds the lookup without the ContainsKey
                // check the other two lists use.
                var temp = Us.ToDictionary(o => o.UserGUID);

                var query1 = temp.Values.Where(obj => obj.FullName.IndexOf("住戶") == -1).OrderBy(obj => obj.FullName);
                var query2 = temp.Values.Where(obj => obj.FullName.IndexOf("住戶") != -1).OrderBy(obj => obj.FullName);
                List<User> lst = new List<User>();
                lst.AddRange(query1);
                lst.AddRange(query2);
                // The final OrderBy on CreateTime decides the order. Because LINQ OrderBy is
                // stable, users with equal CreateTime keep the 住戶-last, name-sorted order built
                // above.
                return lst.OrderBy(o => o.CreateTime).ToArray();
            }
        }

        /// <summary>
        /// The result is not cached; every read queries the database again.
        /// </summary>
        public Resident[] Residents
        {
            get
            {
                return Resident.getApartmentLivingResidents(DBexe, this.ApartmentGUID);
            }
        }

        /// <summary>
        /// When no current owner exists an empty array is cached, so callers never get null from
        /// the getter unless null was assigned through the setter.
        /// </summary>
        public User[] AreaOwners
        {
            get
            {
                if (_AreaOwners == null)
                {
                    ApartmentOwner own = ApartmentOwner.GetNowApartmentOwner(null, DBexe, this.ApartmentGUID);
                    if (own != null)
                    {
                        _AreaOwners = own.AreaOwners;
                    }
                    else
                    {
                        _AreaOwners = new User[] { };
                    }
                }
                return _AreaOwners;
            }
            set
            {
                _AreaOwners = value;
            }
        }

        public Floor FloorNow
        {
            get
            {
                if (_floorNow == null)
                {

                    // With no stored FloorGUID, the first Floor parent is taken, its GUID is
                    // copied into FloorGUID and the row is saved. Reading this property can
                    // therefore write to the database.
                    if (string.IsNullOrEmpty(this.FloorGUID))
                    {
                        IElement[] floorParents = this.GetParents(typeof(Floor));
                        for (int i = 0; i < floorParents.Length; i++)
                        {
                            Floor obj = (Floor)floorParents[i];
                            this._floorNow = obj;
                            this.FloorGUID = this._floorNow.ElementGUID;
                            // The save makes later loads take the FloorGUID branch instead of
                            // searching parents again.
                            this.SaveToDB();
                            break;
                        }
                    }
                    else
                    {
                        // A stored FloorGUID is trusted directly and wrapped in a Floor built from
                        // that GUID.
                        this._floorNow = new Floor(this.FloorGUID, this.DBexe);
                    }

                }
                return this._floorNow;
            }
            set
            {
                // The value is accepted only when nothing is cached yet and its FloorGUID equals
                // this unit's FloorGUID; any other value is ignored without an error.
                if ((_floorNow == null) && (value.FloorGUID == this.FloorGUID)) this._floorNow = value;
            }
        }

        /// <summary>
        /// Joins building name, Num and floor name with "-", skipping empty parts. Building "A",
        /// Num "12" and floor "3F" give "A-12-3F"; with an empty Num the result is "A-3F". Returns
        /// "" when no floor resolves.
        /// </summary>
        public string ApartmentName
        {
            get
            {
                if (FloorNow != null)
                {
                    List<string> names = new List<string>();
                    if ((FloorNow != null) && (FloorNow.BuildingNow != null))
                        if (!string.IsNullOrEmpty(FloorNow.BuildingNow.BuildingName))
                        {
                            names.Add(FloorNow.BuildingNow.BuildingName);
                        }
                    if (!string.IsNullOrEmpty(Num))
                    {
                        names.Add(Num);
                    }
                    if (!string.IsNullOrEmpty(FloorNow.FloorName))
                    {
                        names.Add(FloorNow.FloorName);
                    }
                    return string.Join("-", names);
                }
                else
                {
                    return "";
                }
            }
        }
        /// <summary>
        /// Left-pads with zeros: ID 42 with Length 5 gives "00042". An ID longer than Length is
        /// returned whole.
        /// </summary>
        public string PadApartmentID(int Length)
        {
            return this.ApartmentID.ToString().PadLeft(Length, '0');
        }

        /// <summary>
        /// 將DataRow轉換成本物件的屬性
        /// </summary>
        /// <param name="row"></param>
        public override void SetDR(DataRow row)
        {
            // Every column in ColumnNames must be present in the row, or the indexer throws.
            ApartmentGUID = row[COL_0_GUID].ToString();
            Address = row[COL_1_ADDRESS].ToString();
            PhoneNum = row[COL_2_PHONE].ToString();
            Extention = row[COL_3_EXTENTION].ToString();
            Num = row[COL_4_NUM].ToString();
            Description = row[COL_5_DESCRIPTION].ToString();
            Feature = row[COL_6_FEATURE].ToString();
            SquareMeter = Convert.ToDouble(row[COL_7_SQUAREMETER]);
            HaveGas = Convert.ToBoolean(row[COL_8_HAVEGAS]);
            FloorGUID = row[COL_9_FLOORGUID].ToString();
            ApartmentCode = row[COL_A_APARTMENTCODE].ToString();
            // The stored integer is cast without a range check, so a value outside 0 to 8 still
            // becomes an ApartmentState.
            _State = (ApartmentState)Convert.ToInt32(row[COL_B_STATE]);
            CreateTime = Convert.ToDateTime(row[COL_C_CREATETIME]);
            IsLive = Convert.ToBoolean(row[COL_D_ISLIVE]);
            ChargeSquareMeter = Convert.ToDouble(row[COL_E_CHARGESQUAREMETER]);
            ApartmentID = Convert.ToInt32(row[COL_F_ID]);
            MailMemo = row[COL_G_MAILMEMO].ToString();
        }

        /// <summary>
        /// 將IElement的值賦予本物件
        /// </summary>
        /// <param name="ie"></param>
        public override void SetDR(IElement ie)
        {
            // Throws InvalidCastException when ie is not an Apartment. Only the public fields
            // returned by GetFields are copied by reflection.
            Apartment obj = (Apartment)ie;
            FieldInfo[] fields = obj.GetType().GetFields();
            foreach (FieldInfo dr in fields)
            {
                dr.SetValue(this, dr.GetValue(obj));
            }
            // _State is private, so GetFields skips it and it is copied by hand. The other private
            // caches are not copied.
            _State = obj._State;
        }

        /// <summary>
        /// 取得此實體帳號的名稱
        /// </summary>
        public override string ElementTitle
        {
            get { return ApartmentName; }
        }

        /// <summary>
        /// 取得此實體帳號的類型
        /// </summary>
        public override string ElementType
        {
            // Returns the full type name, CALLANO.Data.ImmovableCore.Apartment.
            get { return this.GetType().ToString(); }
        }

        /// <summary>
        /// 取得實體帳號對應的表格名稱。
        /// </summary>
        public override string TableName
        {
            get { return TABLE_NAME; }
        }

        /// <summary>
        /// 取得實體帳號對應的欄位。
        /// </summary>
        protected override string[] ColumnNames
        {
            get
            {
                // The order here must match Values one for one. It is not the COL_ numbering: the
                // ID comes second, and ChargeSquareMeter comes before CreateTime, MailMemo and
                // IsLive.
                return new string[] {  
                    COL_0_GUID,
                    COL_F_ID,
                    COL_1_ADDRESS,
                    COL_2_PHONE, 
                    COL_3_EXTENTION,
                    COL_4_NUM, 
                    COL_5_DESCRIPTION, 
                    COL_6_FEATURE, 
                    COL_7_SQUAREMETER, 
                    COL_8_HAVEGAS, 
                    COL_9_FLOORGUID, 
                    COL_A_APARTMENTCODE, 
                    COL_B_STATE , 
                    COL_E_CHARGESQUAREMETER,COL_C_CREATETIME ,COL_G_MAILMEMO,COL_D_ISLIVE};
            }
        }

        /// <summary>
        /// 取得欄位的值。
        /// </summary>
        protected override object[] Values
        {
            get
            {
                // Each entry pairs with the column at the same index in ColumnNames. State is
                // written as its integer value, which SetDR reads back.
                return new object[] { 
                    base.ElementGUID, 
                    this.ApartmentID ,
                    Address, 
                    PhoneNum,
                    Extention, 
                    Num,
                    Description,
                    Feature,
                    SquareMeter,
                    HaveGas,
                    FloorGUID,
                    ApartmentCode,
                    (int)State,ChargeSquareMeter,CreateTime,this.MailMemo,IsLive
                };
            }
        }

        /// <summary>
        /// 依棟樓戶命名規則取得坪數
        /// </summary>
        /// <param name="apartmantName"></param>
        /// <param name="dbexe"></param>
        /// <returns></returns>
        public static Apartment GetApartmenetByName(string apartmantName, IDBExe dbexe)
        {
            if (!string.IsNullOrEmpty(apartmantName))
            {
                //1-4F-404
                string sql = "";
                // The SQL always puts both dashes between building name, Num and floor name. It
                // therefore matches ApartmentName only when all three parts are non-empty. Single
                // quotes in the name are doubled before it is placed in the literal. Top 1 picks
                // one unit if several share the name.
                sql = "select * from Apartment where ApartmentGUID = (select Top 1 ApartmentGUID from Apartment,Floor,Building where Apartment.FloorGUID = Floor.FloorGUID and Floor.BuildingGUID = Building.BuildingGUID and (Building.BuildingName+'-'+Apartment.Num +'-'+ FloorName    ) = '" + apartmantName.Replace("'", "''") + "')";
            
                DataTable dr = dbexe.GetDataTable(sql);
                if (dr.Rows.Count > 0)
                {
                    return new Apartment(dr.Rows[0], dbexe);
                }
            }
            return null;
        }
        /// <summary>
        /// 取得User擁有的所有區
        /// </summary>
        /// <param name="user"></param>
        /// <param name="dbexe"></param>
        /// <returns></returns>
        public static Apartment[] GetApartmentByUser(User user, IDBExe dbexe)
        {
            return GetApartmentByUserGUID(user.UserGUID, dbexe);
        }
        /// <summary>
        /// Collects apartments where the user is a living resident or a current owner. Distinct
        /// removes a unit found both ways before one batch load.
        /// </summary>
        public static Apartment[] GetApartmentByUserGUID(string UserGUID, IDBExe dbexe)
        {
            Resident[] residents = Resident.getLivingResidents(dbexe, UserGUID);
            ApartmentOwner[] owners = ApartmentOwner.GetNowApartmentOwnersByOwner(null, dbexe, UserGUID);
            List<string> apartmentGUIDList = new List<string>();
            apartmentGUIDList.AddRange(residents.Select(o=>o.ApartmentGUID));
            apartmentGUIDList.AddRange(owners.Select(o=>o.ApartmentGUID));
            apartmentGUIDList = apartmentGUIDList.Distinct().ToList();

            return Apartment.GetAll<Apartment>(dbexe , apartmentGUIDList.ToArray());
            
        }

        /// <summary>
        /// Batch form of GetApartmentByUserGUID: residents and owners for all users are fetched
        /// once, and the apartments are loaded in a single GetAll call.
        /// </summary>
        public static Dictionary<string, Apartment[]> GetApartmentByUserGUIDs(string[] UserGUIDs ,  IDBExe dbexe)
        {
            Resident[] residents = Resident.getLivingResidents(dbexe, UserGUIDs);
            Dictionary<string, ApartmentOwner[]> owners = ApartmentOwner.GetNowApartmentOwnersByOwners(null, dbexe, UserGUIDs);

            Dictionary<string, string[]> apartmentGUIDDic = new Dictionary<string, string[]>();
            Dictionary<string, Apartment[]> returnDic=new Dictionary<string, Apartment[]>();
            List<string> apartmentGUIDList = new List<string>();
            for (int i = 0; i < UserGUIDs.Length; i++)
            {
                List<string> tempGUIDs = new List<string>();
                tempGUIDs.AddRange(residents.Where(o=>o.UserGUID==UserGUIDs[i]).Select(o=>o.ApartmentGUID));
                
                if (owners.ContainsKey(UserGUIDs[i]))
                {
                    tempGUIDs.AddRange(owners[UserGUIDs[i]].Select(o=>o.ApartmentGUID));
                }
                // A user GUID repeated in the input keeps only its first list. Every distinct
                // input GUID gets an entry, and a user with no units maps to an empty array.
                if(!apartmentGUIDDic.ContainsKey(UserGUIDs[i])) apartmentGUIDDic.Add(UserGUIDs[i],tempGUIDs.ToArray());
                for (int j = 0; j < tempGUIDs.Count; j++)
                {
                    if (!apartmentGUIDList.Contains(tempGUIDs[j]))
                    {
                        apartmentGUIDList.Add(tempGUIDs[j]);
                    }
                }
            }
            Apartment[] resultApartments = AElement.GetAll<Apartment>(dbexe, apartmentGUIDList.ToArray());

            foreach (KeyValuePair<string, string[]> pair in apartmentGUIDDic)
            {
                // Each user's array follows the order of resultApartments, not the order of that
                // user's GUID list.
                returnDic.Add(pair.Key, (from o in resultApartments where pair.Value.Contains(o.ApartmentGUID)  select o).ToArray());
            }
            return returnDic;
        }

        /// <summary>
        /// 依代碼取得坪數
        /// </summary>
        /// <param name="ApartmentCode"></param>
        /// <returns></returns>
        public static Apartment GetApartmentByCode( string ApartmentCode, IDBExe dbexe)
        {
            // Only live rows (IsLive true) are searched. Null is returned when none matches.
            DataRow dr = dbexe.QuerySingleDataRow(TABLE_NAME , new string[]{COL_A_APARTMENTCODE , COL_D_ISLIVE},new object[]{ApartmentCode , true});
            if (dr != null)
            {
                Apartment element = new Apartment(dr, dbexe);
                return element;
            }
            else return null;
        }

        /// <summary>
        /// 依GUID陣列取得坪數
        /// </summary>
        /// <param name="ApartmentGUIDs"></param>
        /// <returns></returns>
        public static Apartment[] GetApartmentByApartmentGUIDArray(string[] ApartmentGUIDs, IDBExe dbexe)
        {
            return AElement.GetAll<Apartment>(dbexe, ApartmentGUIDs);
        }

        /// <summary>
        /// Matches a live unit by floor and Num together; Num is only looked up within one floor.
        /// </summary>
        public static Apartment GetApartmentByNumFloor(string Num , string FloorGUID  ,IDBExe dbexe)
        {
            DataRow dr = dbexe.QuerySingleDataRow(TABLE_NAME, new string[] { COL_9_FLOORGUID, COL_4_NUM, COL_D_ISLIVE }, new object[] { FloorGUID, Num, true });
            if (dr != null)
            {
                Apartment element = new Apartment(dr, dbexe);
                return element;
            }
            else return null;
        }

        /// <summary>
        /// 取得指定帳期未登錄用戶表的抄表資料
        /// </summary>
        /// <param name="meterPeriod"></param>
        /// <param name="dbexe"></param>
        /// <returns></returns>
        public static Apartment[] GetUnregisteredGasApartments(string meterPeriod, IDBExe dbexe)
        {
            // Selects live units that have gas but no live Gas row for the period with a Meter
            // other than '-1'. A reading stored as -1 therefore leaves the unit counted as
            // unregistered.
            string sql = "SELECT * FROM Apartment WHERE (IsLive = '1') AND (HaveGas = '1') AND (ApartmentGUID NOT IN (SELECT ApartmentGUID FROM Gas WHERE (MeterPeriod =  '" + meterPeriod.Replace("'", "''") + "') AND (Meter != '-1') AND (IsLive = '1')))";
            var dt = dbexe.GetDataTable(sql);
            List<Apartment> list = new List<Apartment>();
            foreach (DataRow dr in dt.Rows)
            {
                list.Add(new Apartment(dr, dbexe));
            }
            return list.ToArray();

        }

        public static int GetUnregisteredGasApartmentsLength(string meterPeriod, IDBExe dbexe)
        {
            // Runs the same query as GetUnregisteredGasApartments and counts the returned rows
            // without building objects.
            string sql = "SELECT * FROM Apartment WHERE (IsLive = '1') AND (HaveGas = '1') AND (ApartmentGUID NOT IN (SELECT ApartmentGUID FROM Gas WHERE (MeterPeriod =  '" + meterPeriod.Replace("'", "''") + "') AND (Meter != '-1') AND (IsLive = '1')))";
            var dt = dbexe.GetDataTable(sql);
            return dt.Rows.Count;

        }

        public static bool IsApartmentUnregisteredGas(string apartment_guid, string meterPeriod, IDBExe dbexe)
        {
            // Same test as GetUnregisteredGasApartments, limited to one unit; true when that unit
            // is still unregistered for the period. A null GUID is replaced before quoting.
            string sql = "SELECT * FROM Apartment WHERE (IsLive = '1') AND (HaveGas = '1') AND (ApartmentGUID='" + (apartment_guid ?? "").Replace("'", "''") + "') AND (ApartmentGUID NOT IN (SELECT ApartmentGUID FROM Gas WHERE (MeterPeriod =  '" + meterPeriod.Replace("'", "''") + "') AND (Meter != '-1') AND (IsLive = '1')))";
            var dt = dbexe.GetDataTable(sql);
            return dt.Rows.Count > 0;
        }

        public static string[] GetFeatures(IDBExe dbexe)
        {
            List<string> list = new List<string>();
            // Groups by Feature to get each distinct non-empty value used by live units.
            String sqlCommand = "select " + Apartment.COL_6_FEATURE + " from " + Apartment.TABLE_NAME + " where " + Apartment.COL_D_ISLIVE + "=1 and  " + Apartment.COL_6_FEATURE + "!='' group by " + Apartment.COL_6_FEATURE;
            DataTable ds = dbexe.GetDataTable(sqlCommand);
            foreach (DataRow dr in ds.Rows)
            {
                list.Add(dr["Feature"].ToString());
            }
            // Union removes duplicates: stored features come first, then any default not already
            // present.
            return list.ToArray().Union(Apartment.DefaultFeatures).ToArray();
        }

        /// <summary>
        /// A new array is built on every read.
        /// </summary>
        private static string[] DefaultFeatures {
            get { return new string[]{"住宅", "辦公室", "店面"}; } 
        }

        #region Apartment Comparison Methods
        /// <summary>
        /// 比較兩個Apartment的編號
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public static Int32 CompareApartmentNum(Apartment x, Apartment y)
        {
            // Null sorts before any apartment, and two nulls are equal.
            if (x == null)
            {
                if (y == null)
                    return 0;
                else
                    return -1;
            }
            else
            {
                if (y == null)
                    return 1;
                else
                {
                    // Compares Num as strings, not numbers, so "10" sorts before "9".
                    return x.Num.CompareTo(y.Num);
                }
            }
        }
        #endregion

        #region Property

        /// <summary>
        /// Stored in the State column as these integer values, which also index
        /// ApartmentStateString.
        /// </summary>
        public enum ApartmentState
        { 
            /// <summary>
            /// 未設定
            /// </summary>
            NotSet=0, 
            /// <summary>
            /// 自住
            /// </summary>
            Selfuse=1,
            /// <summary>
            /// 出租
            /// </summary>
            Rented=2 ,
            /// <summary>
            /// 空置
            /// </summary>
            Vacant=3, 
            /// <summary>
            /// 建商
            /// </summary>
            Contractor=4 ,

            /// <summary>
            /// 法拍
            /// </summary>
            Auction=5,
            /// <summary>
            /// 裝潢
            /// </summary>
            Decorate=6,
            /// <summary>
            /// 房東
            /// </summary>
            Landlord=7,

            /// <summary>
            /// 管理中心
            /// </summary>
            Management=8
        }

        /// <summary>
        /// Holds labels for values 0 to 6 only, in the same order as ApartmentStateString.
        /// </summary>
        public static string[] StateNames
        {
            get
            {
                return new string[] { "未設定", "自用", "租用", "空屋", "建商", "法拍", "裝潢" };
            }

        }

        #endregion

        #region IChargeable Members

        /// <summary>
        /// ChargeMethod, Charge and Token reject any config whose Category differs from this value.
        /// </summary>
        public LiabilityCategory ChargeCategory
        {
            get { return LiabilityCategory.INCOME_MANAGEMENT; }
        }

        public string ChargeGUID
        {
            get { return ApartmentGUID; }
        }

        public string SubjectTitle(DbSession dbSession, ChargeConfig config, DateTime time)
        {
            // When GetChargeFeature returns null, the concatenation treats it as empty and yields
            // the title alone.
            return GetChargeFeature(dbSession, time) + Subject.INCOME_MANAGEMENTFEE_TITLE;
        }

        public string ChargeTitle(ChargeConfig config)
        {
            return ApartmentName;
        }

        public string ChargeFeature(ChargeConfig config)
        {
            // SET prices per unit, so the label is one 戶. The per-count types label the area in 坪,
            // with thousands separators and up to 4 decimals: 1234.5 shows as "1,234.5 坪". Any
            // other type gives "".
            switch (config.PriceType)
            { 
                case PriceType.SET:
                    return "1 戶";
                case PriceType.PERCOUNT_DEC:
                case PriceType.PERCOUNT_AC:
                case PriceType.PERCOUNT:
                    return string.Format("{0:#,0.####} 坪", ChargePin);
            }
            return "";
        }

        public ChargeRelation2 GetChargeRelation(DbSession dbSession, DateTime time)
        {
            return ChargeRelation2.QueryChargeRelation(dbSession, ApartmentGUID, time);
        }

        public string GetChargeFeature(DbSession dbSession, DateTime time)
        {
            // Selects the relation whose StartTime is on or before time and whose EndTime is after
            // it, a half-open range. Returns null when no relation covers the time.
            DataRow dr = dbSession.QuerySingleDataRow(
                    ChargeRelation2.TABLE_NAME,
                    new String[] { ChargeRelation2.COL_4_CHARGEFEATURE },
                    new String[] { ChargeRelation2.COL_1_SOURCEGUID,
                        ChargeRelation2.COL_2_STARTTIME,
                        ChargeRelation2.COL_3_ENDTIME },
                    new DbSession.WhereOp[] { DbSession.WhereOp.EQ,
                        DbSession.WhereOp.LE,
                        DbSession.WhereOp.GT },
                    new object[] { this.ApartmentGUID, time, time });
            if (dr == null)
            {
                return null;
            }
            return dr[ChargeRelation2.COL_4_CHARGEFEATURE].ToString();
        }

        public ChargeConfig[] GetChargeConfig(DbSession dbSession, DateTime time)
        {
            // The feature found for the time, which may be null, selects the config together with
            // the category and time.
            return ChargeConfig.GetConfig(
                dbSession, LiabilityCategory.INCOME_MANAGEMENT, GetChargeFeature(dbSession, time), time);
        }

        public string ChargeMethod(ChargeConfig config)
        {
            if (config == null)
            {
                return "--";
            }
            // Returns "--" for a null config before this check; a config from another category
            // throws instead of being formatted.
            if (config.Category != LiabilityCategory.INCOME_MANAGEMENT)
            {
                throw new ArgumentException("Charge category not match");
            }
            switch (config.PriceType)
            {
                case PriceType.PERCOUNT_DEC:
                case PriceType.PERCOUNT_AC:
                case PriceType.PERCOUNT:
                    if (config.PriceCount > 1)
                    {
                        // The format has three sections: positives as "60.00", negatives in
                        // parentheses such as "($5.00)", and zero as "0".
                        return string.Format("{0:#,##0.00;($#,##0.00);0} 元/坪", config.Price);
                    }
                    {
                        return string.Format("{0:#,##0.00;($#,##0.00);0} 元/坪", config.Price);
                    }
                case PriceType.SET:
                    return string.Format("{0:#,##0.00;($#,##0.00);0} 元/戶", config.Price);
            }
            return "--";
        }

        /// <summary>
        /// 取得指定費目的費用
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public int Charge(ChargeConfig config)
        {
            if (config == null)
            {
                return 0;
            }
            if (config.Category != LiabilityCategory.INCOME_MANAGEMENT)
            {
                throw new ArgumentException("Charge category not match");
            }

            // Example with ChargePin 13.794, Price 60 and PriceCount 1 (13.794 × 60 = 827.64):
            // PERCOUNT rounds to 828, PERCOUNT_AC rounds up to 828, PERCOUNT_DEC floors to 827,
            // and SET returns the rounded Price whatever the area.
            switch (config.PriceType)
            {
                case PriceType.PERCOUNT:
                    // The per-unit amount is rounded to whole currency first and only then
                    // multiplied by PriceCount.
                    return Convert.ToInt32(Math.Round(this.ChargePin * config.Price, 0, MidpointRounding.AwayFromZero)) * config.PriceCount;

                case PriceType.PERCOUNT_AC:
                    // Rounds up: the floor is kept only when the product is already whole;
                    // otherwise one is added. 827.64 becomes 828.
                    decimal V = Math.Floor(this.ChargePin * config.Price);
                    if ((this.ChargePin * config.Price).Equals(V))
                    {
                        return Convert.ToInt32(V) * config.PriceCount;
                    }
                    return Convert.ToInt32(V + 1M) * config.PriceCount;

                case PriceType.PERCOUNT_DEC:
                    return Convert.ToInt32(Math.Floor(this.ChargePin * config.Price)) * config.PriceCount;

                case PriceType.SET:
                    // SET ignores area and PriceCount and returns only the rounded Price.
                    return Convert.ToInt32(Math.Round(config.Price, 0, MidpointRounding.AwayFromZero));
            }
            return 0;
        }

        /// <summary>
        /// 取得指定費目的代收收款
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public int Token(ChargeConfig config)
        {
            if (config == null)
            {
                return 0;
            }
            if (config.Category != LiabilityCategory.INCOME_MANAGEMENT)
            {
                throw new ArgumentException("Charge category not match");
            }
            // Mirrors Charge but uses TokenType, Token and TokenCount. The category check still
            // uses config.Category.
            switch (config.TokenType)
            {
                case PriceType.PERCOUNT:
                    return Convert.ToInt32(Math.Round(this.ChargePin * config.Token, 0, MidpointRounding.AwayFromZero)) * config.TokenCount;

                case PriceType.PERCOUNT_AC:
                    decimal V = Math.Floor(this.ChargePin * config.Token);
                    if ((this.ChargePin * config.Token).Equals(V))
                    {
                        return Convert.ToInt32(V) * config.TokenCount;
                    }
                    return Convert.ToInt32(V + 1M) * config.TokenCount;

                case PriceType.PERCOUNT_DEC:
                    return Convert.ToInt32(Math.Floor(this.ChargePin * config.Token)) * config.TokenCount;

                case PriceType.SET:
                    return Convert.ToInt32(Math.Round(config.Token, 0, MidpointRounding.AwayFromZero));
            }
            return 0;
        }
        #endregion
    }
}
