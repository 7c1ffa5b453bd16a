/*
 * Maps one Community table row onto _db_-prefixed fields by reflection and writes it back through
 * Values, while Buildings, Floors and Apartments load lazily from a second MSSQL database whose
 * connection string is stored DES-encrypted under a key taken from the community GUID. Most
 * settings live in CommunityData as values grouped by category: getters return the first stored
 * value or a built-in default, and setters only stage changes and note the category.
 * UpdateExtendedData or a per-category Update method then writes them. Static helpers assign
 * serial numbers, find communities by code and issue request keys.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CALLANO.Data.ElementStructure;
using CALLANO.Data.ImmovableCore;
using CALLANO.DBStructure;
using CALLANO.Data.FileResourceCore;
using CALLANO.Data.MailCore;
using CALLANO.Data.GuestCore;
using Sytetro.Data.EnumTypeCore;
using Sytetro.Database;
using System.Security.Cryptography;
using System.IO;
using System.Text.RegularExpressions;
using CALLANO.Data.ExtendedDataCore;
using Newtonsoft.Json;
using Sytetro.welneTiaCore.PeriodCycleUtility;
using CALDERIX.Utility;
using Sytetro.Mode;

namespace Sytetro.Data.CommunityCore
{
    /// <summary>
    /// Entity built on AElement; members used here but not declared in this class, such as
    /// ElementGUID, DBexe, IsLive, CreateTime and AddToPool, come from that base, and the overrides
    /// below tell it which table, columns and values to use.
    /// </summary>
    public class Community : AElement
    {
        /// <summary>
        /// Guards the lazy construction of Spaces and Structures so that concurrent first reads
        /// build each cached array a single time; Apartments and CacheApartment use _ApartmentsLock
        /// instead.
        /// </summary>
        [NonSerialized()]
        private object _structuresLocker = new object();
        static System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Index from ApartmentGUID to the Apartment objects in _Apartments. It is recreated
        /// together with that array whenever Apartments or CacheApartment loads the list, and
        /// CacheApartment answers lookups from it.
        /// </summary>
        private Dictionary<string, Apartment> _apartmentMap = null;
        /// <summary>
        /// Set of ExtendedData categories changed since the last UpdateExtendedData. Only the keys
        /// matter; each value is an empty string. setExtendedValue and setExtendedValueDES add to
        /// it, and UpdateExtendedData writes those categories and empties it.
        /// </summary>
        private Dictionary<string, string> ExtendedValueChangeHT = new Dictionary<string, string>();

        // 住戶後台
        public const int MODE_LIVING = 0;
        // 商辦
        public const int MODE_BUSINESS = 1;
        /// <summary>
        /// initProfile sets this to MODE_BUSINESS or MODE_LIVING at the end of each load path;
        /// before any load it keeps the int default 0, which equals MODE_LIVING.
        /// </summary>
        private int _mode;
        public int Mode
        {
            get { return _mode; }
            private set { _mode = value; }
        }
        /// <summary>
        /// Parameterless construction leaves every _db_ field at its initializer and does not run
        /// initProfile, so GetProfile returns the caller's default until SetDR or SetValues has
        /// run.
        /// </summary>
        public Community()
            : base()
        { }

        public Community(IDBExe dbexe)
            : base(dbexe)
        { }
        /// <summary>
        /// The row and executor are handed to AElement; SetDR(DataRow) below is the override that
        /// maps row columns onto this class's fields.
        /// </summary>
        public Community(DataRow DR, IDBExe dbexe)
            : base(DR, dbexe)
        {
        }
        /// <summary>
        /// Construction by GUID is left to AElement, which receives the GUID and the executor.
        /// </summary>
        public Community(string CommunityGUID, IDBExe dbexe)
            : base(CommunityGUID, dbexe)
        {
        }

        /// <summary>
        /// Alias of ElementGUID. The same GUID supplies the DES key and IV for ConnString and
        /// LocalConnString, so changing it after those are stored means the stored ciphertext no
        /// longer decrypts to the original text; set the GUID first.
        /// </summary>
        public string CommunityGUID
        {
            set { this.ElementGUID = value; }
            get { return this.ElementGUID; }
        }


        public string Name
        {
            set { _db_Name = value; }
            // When IsLive is false the getter appends a fixed suffix in parentheses. Values and
            // SetDR work on _db_Name directly, so the suffix is never written back to the
            // database.
            get { return IsLive ? _db_Name : _db_Name + "(撤場)"; }
        }


        public string Description
        {
            set { _db_Description = value; }
            get { return _db_Description; }
        }
        public string UrlStr
        {
            set { _db_UrlStr = value; }
            get { return _db_UrlStr; }
        }



        public string AdministrativeRegion
        {
            set { _db_AdministrativeRegion = value; }
            get { return _db_AdministrativeRegion; }
        }
        public string Address
        {
            set { _db_Address = value; }
            get { return _db_Address; }
        }
        public string Telephone
        {
            set { _db_Telephone = value; }
            get { return _db_Telephone; }
        }
        public string Fax
        {
            set { _db_Fax = value; }
            get { return _db_Fax; }
        }
        public string SectorNumber
        {
            set { _db_SectorNumber = value; }
            get { return _db_SectorNumber; }
        }

        public double BaseArea
        {
            set { this._db_BaseArea = value; }
            get { return this._db_BaseArea; }
        }



        public int BuildingCount
        {
            set { _db_BuildingCount = value; }
            get { return _db_BuildingCount; }
        }
        public int OngroundFloorCount
        {
            set { _db_OngroundFloorCount = value; }
            get { return _db_OngroundFloorCount; }
        }
        public int UndergroundFloorCount
        {
            set { _db_UndergroundFloorCount = value; }
            get { return _db_UndergroundFloorCount; }
        }
        public int ResidentCount
        {
            set { _db_ResidentCount = value; }
            get { return _db_ResidentCount; }
        }
        public string CommonBasedArea
        {
            set { _db_CommonBasedArea = value; }
            get { return _db_CommonBasedArea; }
        }
        public string AgreeCommonBasedArea
        {
            set { _db_AgreeCommonBasedArea = value; }
            get { return _db_AgreeCommonBasedArea; }
        }
        public string AgreeSpecialBasedArea
        {
            set { _db_AgreeSpecialBasedArea = value; }
            get { return _db_AgreeSpecialBasedArea; }
        }

        public int ParkingLotCount
        {
            set { _db_ParkingLotCount = value; }
            get { return _db_ParkingLotCount; }
        }
        public int MachineParkingLotCount
        {
            set { _db_MachineParkingLotCount = value; }
            get { return _db_MachineParkingLotCount; }
        }
        public int BikeParkingLotCount
        {
            set { _db_BikeParkingLotCount = value; }
            get { return _db_BikeParkingLotCount; }
        }

        public string Builder
        {
            set { _db_Builder = value; }
            get { return _db_Builder; }
        }
        public double Latitude
        {
            // Kept as an integer count of millionths of a degree in the LatitudeE6 column. The
            // setter's cast truncates toward zero: 25.0330129 becomes 25033012 and reads back as
            // 25.033012.
            get { return this._db_LatitudeE6 / 1000000.0; }
            set { this._db_LatitudeE6 = (int)(value * 1000000.0); }
        }
        public double Longitude
        {
            // Same microdegree encoding as Latitude: 121.5654 is stored as 121565400.
            get { return this._db_LongitudeE6 / 1000000.0; }
            set { this._db_LongitudeE6 = (int)(value * 1000000.0); }
        }
        /// <summary>
        /// Reads and writes the Direction360 column as given; nothing here limits it to a range.
        /// </summary>
        public int Direction
        {
            get { return _db_Direction360; }
            set { _db_Direction360 = value; }
        }

        public string PreferWeb
        {
            set { _db_PrefWeb = value; }
            get { return _db_PrefWeb; }
        }

        /// <summary>
        /// Looks up the file resources attached to this element under the "Base" tag on every
        /// access, using a session from DBexe, and returns the first one, or null when there are
        /// none; nothing is cached.
        /// </summary>
        public FileResource Base
        {
            get
            {

                FileResource[] fileIcons = FileRelevance.GetElementResources(DBexe.ToSession(), ElementGUID, "Base");
                if (fileIcons.Length > 0)
                    return fileIcons[0];
                else
                    return null;


            }
        }

        #region Connect info
        /// <summary>
        /// The setter encrypts with encode, keyed by ElementGUID, so only ciphertext sits in
        /// _db_ConnString; the getter decrypts on every read and returns an empty string when
        /// nothing is stored. This plaintext is what Buildings, Floors, Apartments and the
        /// enum-type properties use to open the community database.
        /// </summary>
        public string ConnString
        {
            set
            {
                _db_ConnString = encode(value);
            }
            get
            {
                string b = decode(_db_ConnString);
                return b;
            }
        }
        public string LocalConnString
        {
            // Same encryption scheme as ConnString for the local database; the ID, guest and mail
            // type getters open it in their fallback paths.
            set { _db_LocalConnString = encode(value); }
            get { return decode(_db_LocalConnString); }
        }
        public string RemoteConnString
        {
            // Decrypts _RemoteConnString, which SetDR(DataRow) and SetValues fill from the
            // encrypted ConnString value at load time, so later assignments to ConnString do not
            // change what this returns.
            get
            {
                string b = decode(_RemoteConnString);
                return b;
            }
        }
        #endregion



        public string ZipCode
        {
            set { _db_ZipCode = value; }
            get { return _db_ZipCode; }
        }
        public string Area
        {
            set { _db_Area = value; }
            get { return _db_Area; }
        }
        public int SerialNum
        {
            set { _db_SerialNum = value; }
            get { return _db_SerialNum; }
        }

        public ApplicationType Applications
        {
            set { this._applications = value; }
            get { return this._applications; }
        }


        public string Code
        {
            // Concatenates Area, ZipCode and SerialNum padded to three digits: Area "TPE", ZipCode
            // "100" and SerialNum 7 give "TPE100007". GetCommunityByApartmentCode splits a code of
            // this shape back into its parts; a serial above 999 yields four digits and parses
            // back as a different serial.
            get { return this.Area + this.ZipCode + this.SerialNum.ToString("D3"); }
        }
        /// <summary>
        /// 材料更新時間，方便Sync覆蓋問題。
        /// </summary>
        public DateTime UpdateTime
        {
            get { return _db_UpdateTime; }
            set { _db_UpdateTime = value; }
        }
        /// <summary>
        /// Built on first read from Buildings and Floors and then cached for the life of this
        /// object; nothing in this class resets _Spaces, so structural changes made after the first
        /// read do not show here.
        /// </summary>
        public Space[] Spaces
        {
            get
            {
                lock (_structuresLocker)
                {
                    if (_Spaces == null)
                        _Spaces = Space.getAllSpace(this.Buildings, this.Floors);
                    return _Spaces;
                }
            }
        }
        /// <summary>
        /// 取得Structures
        /// </summary>
        public Structure[] Structures
        {
            // Like Spaces, combines Buildings, Floors and Apartments once and caches the result.
            // Reading it forces all three lists to load, and for Apartments that takes
            // _ApartmentsLock while _structuresLocker is still held.
            get
            {
                lock (_structuresLocker)
                {
                    if (_Structures == null)
                        _Structures = Structure.getAllStructure(Buildings, Floors, Apartments);
                    return _Structures;
                }
            }
        }
        /// <summary>
        /// 取得Buildings
        /// </summary>
        public Building[] Buildings
        {
            // Loads every Building from the community database opened with the decrypted
            // ConnString on first access and caches the array, creating a new executor for the
            // load. An empty array is cached too; only null triggers a reload.
            get
            {
                lock (new object())
                {
                    if (_Buildings == null || _Buildings.Length < 0)
                    {
                        _Buildings = Community.GetAll<Building>(DBConnCreator.GetIDBExe(DBType.MSSQL, this.ConnString), true);
                    }
                    return _Buildings;
                }
            }
        }
        /// <summary>
        /// 取得Floors
        /// </summary>
        public Floor[] Floors
        {
            get
            {
                lock (new object())
                {
                    if (_Floors == null || _Floors.Length < 0)
                    {
                        // Loads every Floor from the community database and links each one to its
                        // Building by BuildingGUID. Single throws InvalidOperationException when a
                        // floor's BuildingGUID matches no building or more than one.
                        _Floors = Community.GetAll<Floor>(DBConnCreator.GetIDBExe(DBType.MSSQL, this.ConnString), true);
                        foreach (Floor f in _Floors)
                        {
                            // Reading Buildings here loads them first when needed, so floors can
                            // be linked even if Buildings was never read before.
                            f.BuildingNow = Buildings.Single(o => o.BuildningGUID == f.BuildingGUID);
                        }
                    }
                    return _Floors;
                }
            }
        }

        /// <summary>
        /// 取得Apartments
        /// </summary>
        public Apartment[] Apartments
        {
            get
            {
                // Under _ApartmentsLock, loads every Apartment, indexes it by ApartmentGUID in
                // _apartmentMap and links it to its Floor. Dictionary.Add throws on a duplicate
                // ApartmentGUID, and Single throws when a FloorGUID matches zero or several
                // floors. CacheApartment repeats these loading steps, so the two must be changed
                // together.
                lock (_ApartmentsLock)
                {
                    if (_Apartments == null || _Apartments.Length < 0)
                    {
                        {
                            _apartmentMap = new Dictionary<string, Apartment>();
                            _Apartments = Community.GetAll<Apartment>(DBConnCreator.GetIDBExe(DBType.MSSQL, this.ConnString), true);
                            foreach (Apartment a in _Apartments)
                            {
                                _apartmentMap.Add(a.ApartmentGUID, a);
                                a.FloorNow = Floors.Single(o => o.FloorGUID == a.FloorGUID);
                            }
                        }
                    }
                    return _Apartments;
                }
            }
        }
        /// <summary>
        /// 取得某個Apartment
        /// </summary>
        public Apartment CacheApartment(string apartmentGuid)
        {
            lock (_ApartmentsLock)
            {
                if (_Apartments == null || _Apartments.Length < 0)
                {
                    _apartmentMap = new Dictionary<string, Apartment>();
                    _Apartments = Community.GetAll<Apartment>(DBConnCreator.GetIDBExe(DBType.MSSQL, this.ConnString), true);
                    foreach (Apartment a in _Apartments)
                    {
                        _apartmentMap.Add(a.ApartmentGUID, a);
                        a.FloorNow = Floors.Single(o => o.FloorGUID == a.FloorGUID);
                    }
                }

                return _apartmentMap[apartmentGuid];
            }
        }

        #region Enume Type
        /// <summary>
        /// MailType
        /// </summary>
        public MailType MailType
        {
            // Created on first read with an executor for the community database and then reused;
            // the last fallback in MailType2 takes its keys from this object.
            get
            {
                if (_MailType == null)
                {
                    _MailType = new MailType(DBConnCreator.GetIDBExe(DBType.MSSQL, this.ConnString));
                }
                return _MailType;
            }
        }
        /// <summary>
        /// MailSource
        /// </summary>
        public MailSource MailSource
        {
            // Same lazy pattern as MailType, against the community database.
            get
            {
                if (_MailSource == null)
                {
                    _MailSource = new MailSource(DBConnCreator.GetIDBExe(DBType.MSSQL, this.ConnString));
                }
                return _MailSource;
            }
        }
        /// <summary>
        /// GuestType
        /// </summary>
        public GuestTypeEnumer GuestType
        {
            // Same lazy pattern as MailType, against the community database.
            get
            {
                if (_GuestType == null)
                {
                    _GuestType = new GuestTypeEnumer(DBConnCreator.GetIDBExe(DBType.MSSQL, this.ConnString));
                }
                return _GuestType;
            }
        }
        /// <summary>
        /// IDType
        /// </summary>
        public IDTypeEnumer IDType
        {
            // Same lazy pattern as MailType, against the community database.
            get
            {
                if (_IDType == null)
                {
                    _IDType = new IDTypeEnumer(DBConnCreator.GetIDBExe(DBType.MSSQL, this.ConnString));
                }
                return _IDType;
            }
        }
        #endregion

        #region TOKEN
        /// <summary>
        /// 材料TOKEN比率。
        /// </summary>
        public int TokenForGoods
        {
            get
            {
                // Not stored on the community; every read asks ModeUtility for the ratio by
                // CommunityGUID.
                return ModeUtility.TokenForFood(this.CommunityGUID);
            }
        }

        #endregion


        /// <summary>
        /// PlusUserGUIDs
        /// </summary>
        public string[] PlusUserGUIDs
        {
            get
            {
                // Runs on the central executor DBexe on every read. It returns the UserGUIDs of
                // live users with a non-empty UserID whose UserMap row has Type 20 and whose
                // CommunityGUIDs text contains this GUID anywhere, matched as a LIKE substring;
                // SqlText doubles any single quote before the GUID is embedded.
                string sql = "SELECT UserMap.UserGUID FROM UserMap INNER JOIN [User] ON UserMap.UserGUID = [User].UserGUID WHERE (UserMap.Type = 20) AND ([User].IsLive = '1') AND ([User].UserID <> '') AND (UserMap.CommunityGUIDs LIKE '%" + SqlText(this.CommunityGUID) + "%')";
                DataTable dt = DBexe.GetDataTable(sql);
                List<string> list = new List<string>();
                foreach (DataRow dr in dt.Rows)
                {
                    list.Add(dr[0].ToString());
                }

                return list.ToArray();
            }
        }
        private ExtendedData _communityData;
        /// <summary>
        /// Created on first use with no executor when nothing has assigned it; SetValues replaces
        /// it with one wrapping a deserialized value list. Every extended setting, category list
        /// and type table below reads and stages through this object, and AddToDB and DeleteToDB
        /// process it before the row itself.
        /// </summary>
        public ExtendedData CommunityData
        {
            get
            {
                if (_communityData == null)
                {
                    _communityData = new ExtendedData(this, (IDBExe)null);
                }
                return _communityData;
            }
            set
            {
                _communityData = value;
            }
        }

        #region Open API

        #region Extended Data

        /// <summary>
        /// 取得
        /// </summary>
        /// <param name="valueType"></param>
        /// <returns></returns>
        private string getExtendedValue(String valueType)
        {

            // Returns the first stored value for the value type, or null when there is none;
            // further values with the same type are ignored. Callers treat null as "use the
            // default", so a stored empty string comes back as empty text, not as missing.
            ValueObj[] orders = this.CommunityData.GetTypeValue(valueType);

            if (orders.Length > 0)
            {
                return orders[0].Value;
            }
            else
                return null;
        }
        /// <summary>
        /// 塞
        /// </summary>
        /// <param name="valueType"></param>
        /// <param name="value"></param>
        /// <param name="category"></param>
        private void setExtendedValue(String valueType, String value, string category)
        {
            // Overwrites the first value of this type in memory, or adds one under the given
            // category when none exists; nothing reaches the database here. The category is
            // recorded even when the value was unchanged, so UpdateExtendedData still rewrites it.
            // An existing value keeps the category it was first added under, even if a later call
            // passes another one.
            ValueObj[] orders = this.CommunityData.GetTypeValue(valueType);

            if (orders.Length > 0)
            {
                if (orders[0].Value != value)
                {
                    orders[0].Value = value;
                }
            }
            else
            {
                this.CommunityData.AddValue(valueType, value, category);
            }
            if (!ExtendedValueChangeHT.ContainsKey(category))
            {
                ExtendedValueChangeHT.Add(category, "");
            }
        }

        /// <summary>
        /// 取得加密
        /// </summary>
        /// <param name="valueType"></param>
        /// <returns></returns>
        private string getExtendedValueDES(String valueType)
        {

            // Reads the first value of the type as base64, decrypts it with DES using the fixed
            // ASCII key and IV written in this method, and decodes the plaintext as UTF-8. Text
            // that is not base64 throws FormatException and ciphertext made with another key
            // typically fails in FlushFinalBlock; null is returned only when no value exists.
            ValueObj[] orders = this.CommunityData.GetTypeValue(valueType);

            if (orders.Length > 0)
            {
                String canStr = orders[0].Value;

                DESCryptoServiceProvider des = new DESCryptoServiceProvider();

                byte[] key = System.Text.Encoding.ASCII.GetBytes("DESKEYPH");
                byte[] IV = System.Text.Encoding.ASCII.GetBytes("DESIVPH_");

                des.Key = key;
                des.IV = IV;
                byte[] inputByteArray = Convert.FromBase64String(canStr);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(),
                    CryptoStreamMode.Write))
                    {
                        cs.Write(inputByteArray, 0, inputByteArray.Length);
                        cs.FlushFinalBlock();
                        // ms.ToArray is read after FlushFinalBlock so the final padded block is
                        // already in the stream.
                        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
                    }
                }


            }
            return null;
        }
        /// <summary>
        /// 塞加密
        /// </summary>
        /// <param name="valueType"></param>
        /// <param name="value"></param>
        /// <param name="category"></param>
        private void setExtendedValueDES(String valueType, String value, string category)
        {
            // Encrypts the UTF-8 bytes of the value with the same fixed key and IV that
            // getExtendedValueDES uses, so the two methods must change together, then stores the
            // base64 text and marks the category changed. A null value throws in GetBytes before
            // anything is staged.
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();

            byte[] key = System.Text.Encoding.ASCII.GetBytes("DESKEYPH");
            byte[] IV = System.Text.Encoding.ASCII.GetBytes("DESIVPH_");
            byte[] inputByteArray = System.Text.Encoding.UTF8.GetBytes(value);
            des.Key = key;
            des.IV = IV;
            string enValue = "";
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(),
                    CryptoStreamMode.Write))
                {
                    cs.Write(inputByteArray, 0, inputByteArray.Length);
                    cs.FlushFinalBlock();
                    enValue = Convert.ToBase64String(ms.ToArray());
                }
            }


            ValueObj[] orders = this.CommunityData.GetTypeValue(valueType);

            if (orders.Length > 0)
            {
                orders[0].Value = enValue;
            }
            else
            {
                this.CommunityData.AddValue(valueType, enValue, category);
            }
            if (!ExtendedValueChangeHT.ContainsKey(category))
            {
                ExtendedValueChangeHT.Add(category, "");
            }
        }
        /// <summary>
        /// 計費設定。
        /// </summary>
        public void UpdateFinanceSetting()
        {
            // Each Update method below writes one category's staged values through CommunityData
            // without looking at ExtendedValueChangeHT. That set is not cleared, so a later
            // UpdateExtendedData writes the same category again.
            CommunityData.UpdateToDB(EXT_CHARGE);
        }
        public void UpdateCenterSetting()
        {
            // CenterSetting holds the guest, mail, package, gas, deadline, title and card-format
            // settings staged by the properties further down.
            CommunityData.UpdateToDB(EXT_CENTER);
        }
        public void UpdateCommissar()
        {
            // Commissar holds the committee position list that CommissarPositions seeds.
            CommunityData.UpdateToDB(EXT_COMMISSAR);
        }
        public void UpdateCopartnerCategorys()
        {
            // Copartner holds both the Category and the ServiceCategory values, so this call
            // writes both lists.
            CommunityData.UpdateToDB(EXT_COPARTNER);
        }
        public void UpdateParkingAreaCategorys()
        {
            // EXT_PARKING serves as both value type and category for the parking category list.
            CommunityData.UpdateToDB(EXT_PARKING);
        }
        public void UpdateParkingAreaFeatures()
        {
            // EXT2_PARKING serves as both value type and category for the parking feature list.
            CommunityData.UpdateToDB(EXT2_PARKING);
        }
        public void UpdateBillPaymentInfo()
        {
            // PayingNoticeBarcodeInfo holds the bank, store, barcode, pay-way and withholding
            // settings, including the encrypted BillBankFTP.
            CommunityData.UpdateToDB(EXT_PAYMENT);
        }
        public void UpdateSocialLinkCategorys()
        {
            CommunityData.UpdateToDB(EXT_SocialLink);
        }
        public void UpdateSuspensionNoticeCategorys()
        {
            CommunityData.UpdateToDB(EXT_SuspensionNotice);
        }
        /// <summary>
        /// 簽核設定
        /// </summary>
        public void UpdateSignList()
        {
            // SignList holds SignNames and the per-process signer lists.
            CommunityData.UpdateToDB(EXT_SIGN);
        }
        /// <summary>
        /// 文件管理設定
        /// </summary>
        public void UpdateDocumentCategorys()
        {
            // DocumentManagement holds both the category codes and their display names, paired by
            // position.
            CommunityData.UpdateToDB(EXT_DOCUMENTMANAGEMENT);
        }
        /// <summary>
        /// 身分證件種類
        /// </summary>
        public void UpdateIDType()
        {
            // IDType holds the define, name and center-flag lists read by IDType2 and
            // CenterIDTypeCheck.
            CommunityData.UpdateToDB(EXT_IDTYPE);
        }
        /// <summary>
        /// 包裹種類
        /// </summary>
        public void UpdatePackageType()
        {
            // PackageType holds the define, name and center-flag lists for packages.
            CommunityData.UpdateToDB(EXT_PACKAGETYPE);
        }
        /// <summary>
        /// 訪客車種類
        /// </summary>
        public void UpdateGuestType()
        {
            // GuestType holds the define, name and center-flag lists for guests.
            CommunityData.UpdateToDB(EXT_GUESTTYPE);
        }
        /// <summary>
        /// 掛號種類
        /// </summary>
        public void UpdateMailType()
        {
            // MailType holds the define, name and center-flag lists for mail.
            CommunityData.UpdateToDB(EXT_MAILTYPE);
        }
        /// <summary>
        /// 更新Extended Data
        /// </summary>
        public void UpdateExtendedData()
        {
            // Writes every category touched by a setter since the last call in one UpdateToDB
            // call, then forgets them. If UpdateToDB throws, the set is kept and the same
            // categories are written on the next call; with nothing staged the method does
            // nothing.
            if (ExtendedValueChangeHT.Count > 0)
            {
                CommunityData.UpdateToDB(ExtendedValueChangeHT.Keys.ToArray());
                ExtendedValueChangeHT.Clear();
            }
        }

        public string[] CommissarPositions
        {
            get
            {
                // Reads the "Preiod" values in stored order. When none exist it seeds the built-in
                // position list, returns only the entries whose add succeeded, and writes the
                // Commissar category at once, so the first read on a new community writes to the
                // database.
                ValueObj[] positions = CommunityData.GetTypeValue("Preiod");
                List<string> list = new List<string>();
                if (positions.Length == 0)
                {
                    string[] newpreiods = "主任委員,副主任委員,財務委員,監察委員,公關委員,文康委員,安全委員,行政委員,法務委員,活動委員,設備委員,園藝委員,機電委員,環保委員,候補委員,委員".Split(',');
                    foreach (var item in newpreiods)
                    {
                        if (AddCommissarPreiod(item))
                        {
                            list.Add(item);
                        }
                    }
                    UpdateCommissar();
                }
                else
                {
                    foreach (var item in positions)
                    {
                        list.Add(item.Value);
                    }
                }
                return list.ToArray();
            }
        }
        public string[] CopartnerCategorys
        {
            set
            {
                // Replaces the whole list: existing Category values are removed, the new ones
                // added in order, and the Copartner category written. Entries whose add fails are
                // skipped without notice. ServiceCategory values share the category, so they are
                // written again too.
                ValueObj[] values = CommunityData.GetTypeValue("Category");
                CommunityData.RemoveValue(values);
                foreach (var item in value)
                {
                    this.AddCopartnerCategory(item);
                }
                this.UpdateCopartnerCategorys();
            }
            get
            {
                // Seeds the built-in categories and writes them when the store has none, returning
                // only the entries whose add succeeded.
                ValueObj[] values = CommunityData.GetTypeValue("Category");
                List<string> list = new List<string>();
                if (values.Length == 0)
                {
                    string[] newdata = "教育學習,醫療保健,政府機關,警察局,消防局,水電瓦斯,金融保險,通訊網路,交通運輸,郵局,公設工程".Split(',');
                    foreach (var item in newdata)
                    {
                        if (AddCopartnerCategory(item))
                        {
                            list.Add(item);
                        }
                    }
                    UpdateCopartnerCategorys();
                }
                else
                {
                    foreach (var item in values)
                    {
                        list.Add(item.Value);
                    }
                }
                return list.ToArray();
            }
        }

        public string[] CopartnerServiceCategoryGroups
        {
            get
            {
                // Each ServiceCategory value has the shape group(item<item<...), and this getter
                // keeps the part before the opening parenthesis: "A(x<y)" gives "A". On an empty
                // store it seeds its own default groups and writes the Copartner category.
                ValueObj[] values = CommunityData.GetTypeValue("ServiceCategory");
                List<string> list = new List<string>();
                if (values.Length == 0)
                {
                    string[] newdata = "管理服務(物管<保全<清潔<i-Living平台<其他),維護修繕(電梯<消防<機電<垃圾<發電機<汙水<園藝<監控<監視<門禁<飲水設備<網路<消毒<其他),設備採購(公共設備<耗材<辦公設備<文具用品<日用品<清潔用品<其他),設備租賃(影印機<其他),社區保險(公共意外險<商家公共意外險<火險<其他),金融機構(一般金融機構),訂閱服務(報紙<雜誌<書籍<光碟<第四台<其他),其他(其他服務項目)".Split(',');
                    foreach (var item in newdata)
                    {
                        if (AddCopartnerServiceCategory(item))
                        {
                            string[] ss = item.Replace(")", "").Split('(');
                            list.Add(ss[0]);
                        }
                    }
                    UpdateCopartnerCategorys();
                }
                else
                {
                    foreach (var item in values)
                    {
                        string[] ss = item.Value.Replace(")", "").Split('(');
                        list.Add(ss[0]);
                    }
                }
                return list.ToArray();
            }
        }
        public string[][] CopartnerServiceCategorys
        {
            get
            {
                // Reads the same ServiceCategory values as CopartnerServiceCategoryGroups but
                // returns each value's item list, "A(x<y)" giving ["x","y"], in the same order as
                // the group names. Its seed list differs from that getter's, so on an empty store
                // whichever runs first decides the stored defaults. A value without "(" throws
                // IndexOutOfRangeException at s[1].
                ValueObj[] values = CommunityData.GetTypeValue("ServiceCategory");
                List<string[]> list = new List<string[]>();
                if (values.Length == 0)
                {
                    string[] newdata = "建築物維護修繕(外表龜裂/鬆脫檢查<室內裝修<土木工程<機電工程<消防工程<給/排水工程<電訊工程),設施備檢查修護(火警消防設備<排水設備<給水設備<進排風設備<安全設備<動力設備<電力設備<照明設備<空調設備<辦公事務設備<公共休閒設備<其他設備)".Split(',');
                    foreach (var item in newdata)
                    {
                        if (AddCopartnerServiceCategory(item))
                        {
                            string[] s = item.Replace(")", "").Split('(');
                            string[] ss = s[1].Split('<');
                            List<string> ll = new List<string>();
                            foreach (var sitem in ss)
                            {
                                ll.Add(sitem);
                            }
                            list.Add(ll.ToArray());
                        }
                    }
                    UpdateCopartnerCategorys();
                }
                else
                {
                    foreach (var item in values)
                    {
                        string[] s = item.Value.Replace(")", "").Split('(');
                        string[] ss = s[1].Split('<');
                        List<string> ll = new List<string>();
                        foreach (var sitem in ss)
                        {
                            ll.Add(sitem);
                        }
                        list.Add(ll.ToArray());
                    }
                }
                return list.ToArray();
            }
        }
        /// <summary>
        /// 車位類別
        /// </summary>
        public string[] ParkingAreaCategorys
        {
            set
            {
                // Replaces the list in the same way as CopartnerCategorys and writes only the
                // ParkingAreaCategory category.
                ValueObj[] values = CommunityData.GetTypeValue(EXT_PARKING);
                CommunityData.RemoveValue(values);
                foreach (var item in value)
                {
                    this.AddParkingAreaCategory(item);
                }
                this.UpdateParkingAreaCategorys();
            }
            get
            {
                // Seeds three vehicle kinds and writes them when the store is empty.
                ValueObj[] values = CommunityData.GetTypeValue(EXT_PARKING);
                List<string> list = new List<string>();
                if (values.Length == 0)
                {
                    string[] FeatrueList = "汽車,機車,腳踏車".Split(',');
                    foreach (var item in FeatrueList)
                    {
                        if (AddParkingAreaCategory(item))
                        {
                            list.Add(item);
                        }
                    }
                    UpdateParkingAreaCategorys();
                }
                else
                {
                    foreach (var item in values)
                    {
                        list.Add(item.Value);
                    }
                }
                return list.ToArray();
            }
        }
        /// <summary>
        /// 車位特徵
        /// </summary>
        public string[] ParkingAreaFeatures
        {
            set
            {
                // Replaces the feature list and writes only the ParkingAreaFeature category.
                ValueObj[] values = CommunityData.GetTypeValue(EXT2_PARKING);
                CommunityData.RemoveValue(values);
                foreach (var item in value)
                {
                    this.AddParkingAreaFeature(item);
                }
                this.UpdateParkingAreaFeatures();
            }
            get
            {
                // Seeds two parking-space kinds and writes them when the store is empty.
                ValueObj[] values = CommunityData.GetTypeValue(EXT2_PARKING);
                List<string> list = new List<string>();
                if (values.Length == 0)
                {
                    string[] FeatrueList = "平面車位,機械車位".Split(',');
                    foreach (var item in FeatrueList)
                    {
                        if (AddParkingAreaFeature(item))
                        {
                            list.Add(item);
                        }
                    }
                    UpdateParkingAreaFeatures();
                }
                else
                {
                    foreach (var item in values)
                    {
                        list.Add(item.Value);
                    }
                }
                return list.ToArray();
            }
        }


        /// <summary>
        /// 新增管委會職稱選項
        /// </summary>
        /// <param name="Preiod">要新增的職稱選項字串</param>
        /// <returns>是否成功，若發生失敗（如超出DB欄位長度限制、本機無資料庫等因素）則回傳false</returns>
        public bool AddCommissarPreiod(string Preiod)
        {
            // Any exception from CommunityData becomes a false result. The value is only staged;
            // UpdateCommissar writes it. The other Add methods below follow this pattern with
            // their own value type and category.
            try
            {
                CommunityData.AddValue("Preiod", Preiod, EXT_COMMISSAR);
            }
            catch
            {
                return false;
            }
            return true;
        }
        public bool AddCopartnerCategory(string Category)
        {
            try
            {
                CommunityData.AddValue("Category", Category, EXT_COPARTNER);
            }
            catch
            {
                return false;
            }
            return true;
        }
        public bool AddCopartnerServiceCategory(string Category)
        {
            try
            {
                CommunityData.AddValue("ServiceCategory", Category, EXT_COPARTNER);
            }
            catch
            {
                return false;
            }
            return true;
        }
        public bool AddDocumentCategory(string Category)
        {
            try
            {
                CommunityData.AddValue("DocumentCategory", Category, EXT_DOCUMENTMANAGEMENT);
            }
            catch
            {
                return false;
            }
            return true;
        }
        public bool AddDocumentCategoryName(string CategoryName)
        {
            try
            {
                CommunityData.AddValue("DocumentCategoryName", CategoryName, EXT_DOCUMENTMANAGEMENT);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool AddParkingAreaCategory(string Category)
        {
            try
            {
                CommunityData.AddValue(EXT_PARKING, Category, EXT_PARKING);
            }
            catch
            {
                return false;
            }
            return true;
        }
        public bool AddParkingAreaFeature(string Category)
        {
            try
            {
                CommunityData.AddValue(EXT2_PARKING, Category, EXT2_PARKING);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public Dictionary<string, string> IDType2
        {
            get
            {
                Dictionary<string, string> dict = new Dictionary<string, string>();
                try
                {
                    // The first path reads define and name rows straight from the ExtentedData
                    // table through DBexe, both ordered by OrderNO, and pairs them by index, so
                    // the two lists must match in length and order. A shorter name list or a
                    // duplicate define value throws and falls into the catch.
                    DataTable defines = DBexe.GetDataTable("select * from ExtentedData where SourceGUID ='" + SqlText(CommunityGUID) + "' and Category ='IDType' and ValueType='IDTypeDefine' order by OrderNO");
                    DataTable names = DBexe.GetDataTable("select * from ExtentedData where SourceGUID ='" + SqlText(CommunityGUID) + "' and Category ='IDType' and ValueType='IDTypeName' order by OrderNO");
                    // With no stored defines, each IDTypeEnumer key becomes an entry whose key is
                    // the enum value text and whose name is the localized string for
                    // "guest/idtype" plus that value; a define, a name and a "true" center flag
                    // are staged for each, and this getter calls no Update method.
                    if (defines.Rows.Count == 0)
                    {
                        EnumType tobj = new IDTypeEnumer(DBexe);
                        foreach (string key in tobj.Keys)
                        {
                            dict.Add(tobj[key].ToString(), StringUtility.String("guest/idtype" + tobj[key].ToString()));
                            AddIDTypeName(StringUtility.String("guest/idtype" + tobj[key].ToString()));
                            AddIDType(tobj[key].ToString());
                            AddIDTypeCenter("true");
                        }
                    }
                    else
                        for (int i = 0; i < defines.Rows.Count; i++)
                        {
                            dict.Add(defines.Rows[i]["Value"].ToString(), names.Rows[i]["Value"].ToString());
                        }
                }
                catch
                {
                    // Second path rebuilds from the in-memory CommunityData values. The
                    // local-database executor is used only so IDTypeEnumer can supply defaults
                    // when nothing is stored, and those defaults are returned without being
                    // staged.
                    dict.Clear();
                    try
                    {
                        ValueObj[] defines = CommunityData.GetTypeValue("IDTypeDefine");
                        ValueObj[] names = CommunityData.GetTypeValue("IDTypeName");
                        IDBExe dbe = new DBExeMSSQL(this.LocalConnString);
                        if (defines.Length == 0)
                        {
                            EnumType tobj = new IDTypeEnumer(dbe);
                            foreach (string key in tobj.Keys)
                            {
                                dict.Add(tobj[key].ToString(), StringUtility.String("guest/idtype" + tobj[key].ToString()));
                            }
                        }
                        else
                        {
                            for (int i = 0; i < defines.Length; i++)
                            {
                                dict.Add(defines[i].Value, names[i].Value);
                            }
                        }

                    }
                    catch (Exception)
                    {
                        // Last resort returns the enum defaults from the local database without
                        // reading any stored values.
                        dict.Clear();
                        IDBExe dbe = new DBExeMSSQL(this.LocalConnString);
                        EnumType tobj = new IDTypeEnumer(dbe);
                        foreach (string key in tobj.Keys)
                        {
                            dict.Add(tobj[key].ToString(), StringUtility.String("guest/idtype" + tobj[key].ToString()));
                        }

                    }

                }
                return dict;
            }
        }
        public bool[] CenterIDTypeCheck
        {
            get
            {
                List<bool> list = new List<bool>();
                try
                {
                    // Returns one flag per ID type in OrderNO order, the same order IDType2 reads.
                    // With no stored flags it returns and stages one "true" per enum key. Stored
                    // text goes through Convert.ToBoolean, so "True" or "false" parse while "1"
                    // throws and drops into the fallback.
                    DataTable checks = DBexe.GetDataTable("select * from ExtentedData where SourceGUID ='" + SqlText(CommunityGUID) + "' and Category ='IDType' and ValueType='IDTypeCenter' order by OrderNO");
                    if (checks.Rows.Count == 0)
                    {
                        EnumType tobj = new IDTypeEnumer(DBexe);
                        foreach (string key in tobj.Keys)
                        {
                            list.Add(true);
                            AddIDTypeCenter("true");
                        }
                    }
                    else
                        foreach (DataRow dr in checks.Rows)
                        {
                            list.Add(Convert.ToBoolean(dr["Value"]));
                        }
                }
                catch
                {
                    // The fallbacks mirror IDType2: in-memory flags first, then one true per enum
                    // key from the local database.
                    try
                    {
                        list.Clear();
                        ValueObj[] orders = CommunityData.GetTypeValue("IDTypeCenter");
                        IDBExe dbe = new DBExeMSSQL(this.LocalConnString);
                        if (orders.Length == 0)
                        {
                            EnumType tobj = new IDTypeEnumer(dbe);
                            foreach (string key in tobj.Keys)
                            {
                                list.Add(true);
                            }
                        }
                        else
                        {
                            for (int i = 0; i < orders.Length; i++)
                            {
                                list.Add(Convert.ToBoolean(orders[i].Value));
                            }
                        }
                    }
                    catch
                    {
                        list.Clear();
                        IDBExe dbe = new DBExeMSSQL(this.LocalConnString);
                        EnumType tobj = new IDTypeEnumer(dbe);
                        foreach (string key in tobj.Keys)
                        {
                            list.Add(true);
                        }
                    }

                }
                return list.ToArray();
            }
        }
        public bool AddIDType(string Value)
        {
            try
            {
                CommunityData.AddValue("IDTypeDefine", Value, EXT_IDTYPE);
            }
            catch
            {
                return false;
            }
            return true;
        }
        public bool AddIDTypeName(string Value)
        {
            try
            {
                CommunityData.AddValue("IDTypeName", Value, EXT_IDTYPE);
            }
            catch
            {
                return false;
            }
            return true;
        }
        public bool AddIDTypeCenter(string Value)
        {
            try
            {
                CommunityData.AddValue("IDTypeCenter", Value, EXT_IDTYPE);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes the define, name and center lists from memory; UpdateIDType writes the removal.
        /// False means one of the removals threw, possibly after earlier lists were already gone.
        /// </summary>
        public bool RemoveAllIDType()
        {
            try
            {
                CommunityData.RemoveValue(CommunityData.GetTypeValue("IDTypeDefine"));
                CommunityData.RemoveValue(CommunityData.GetTypeValue("IDTypeName"));
                CommunityData.RemoveValue(CommunityData.GetTypeValue("IDTypeCenter"));
            }
            catch
            {
                return false;
            }
            return true;
        }
        public Dictionary<string, string> PackageType2
        {
            get
            {
                Dictionary<string, string> dict = new Dictionary<string, string>();
                try
                {
                    // Same central-then-memory scheme as IDType2, but on an empty store it first
                    // clears leftover name and center values, seeds from the enum type, and writes
                    // the PackageType category at once.
                    DataTable defines = DBexe.GetDataTable("select * from ExtentedData where SourceGUID ='" + SqlText(CommunityGUID) + "' and Category ='PackageType' and ValueType='PackageTypeDefine' order by OrderNO");
                    DataTable names = DBexe.GetDataTable("select * from ExtentedData where SourceGUID ='" + SqlText(CommunityGUID) + "' and Category ='PackageType' and ValueType='PackageTypeName' order by OrderNO");
                    if (defines.Rows.Count == 0)
                    {
                        RemoveAllPackageType();

                        string name = "Sytetro.Data.TodoCore.PackageType";
                        string fn = name.Substring(0, name.LastIndexOf('.'));
                        System.Reflection.Assembly _a = System.Reflection.Assembly.Load(fn);
                        Type c = _a.GetType(name);
                        EnumType tobj = (EnumType)Activator.CreateInstance(c, this.DBexe);
                        foreach (string key in tobj.Keys)
                        {
                            dict.Add(tobj[key].ToString(), StringUtility.String("service.leavepackage/packagetype" + tobj[key].ToString()));
                            AddPackageTypeName(StringUtility.String("service.leavepackage/packagetype" + tobj[key].ToString()));
                            AddPackageType(tobj[key].ToString());
                            AddPackageTypeCenter("true");
                        }
                        UpdatePackageType();
                    }
                    else
                        for (int i = 0; i < defines.Rows.Count; i++)
                        {
                            dict.Add(defines.Rows[i]["Value"].ToString(), names.Rows[i]["Value"].ToString());
                        }
                }
                catch
                {
                    // This catch has no further fallback: it reads the in-memory values, and when
                    // they are empty it seeds and writes in the same way as the first path, still
                    // creating the enum with DBexe.
                    dict.Clear();
                    ValueObj[] defines = CommunityData.GetTypeValue("PackageTypeDefine");
                    ValueObj[] names = CommunityData.GetTypeValue("PackageTypeName");
                    if (defines.Length == 0)
                    {
                        string name = "Sytetro.Data.TodoCore.PackageType";
                        string fn = name.Substring(0, name.LastIndexOf('.'));
                        System.Reflection.Assembly _a = System.Reflection.Assembly.Load(fn);
                        Type c = _a.GetType(name);
                        EnumType tobj = (EnumType)Activator.CreateInstance(c, this.DBexe);
                        foreach (string key in tobj.Keys)
                        {
                            dict.Add(tobj[key].ToString(), StringUtility.String("service.leavepackage/packagetype" + tobj[key].ToString()));
                            AddPackageTypeName(StringUtility.String("service.leavepackage/packagetype" + tobj[key].ToString()));
                            AddPackageType(tobj[key].ToString());
                            AddPackageTypeCenter("true");
                        }
                        UpdatePackageType();
                    }
                    else
                        for (int i = 0; i < defines.Length; i++)
                        {
                            dict.Add(defines[i].Value, names[i].Value);
                        }
                }
                return dict;
            }
        }
        public bool[] CenterPackageTypeCheck
        {
            get
            {
                List<bool> list = new List<bool>();
                try
                {
                    // When no flags exist centrally, one "true" per enum key is returned, staged
                    // and written; defines and names are left as they are.
                    DataTable values = DBexe.GetDataTable("select * from ExtentedData where SourceGUID ='" + SqlText(CommunityGUID) + "' and Category ='PackageType' and ValueType='PackageTypeCenter' order by OrderNO");
                    if (values.Rows.Count == 0)
                    {
                        string name = "Sytetro.Data.TodoCore.PackageType";
                        string fn = name.Substring(0, name.LastIndexOf('.'));
                        System.Reflection.Assembly _a = System.Reflection.Assembly.Load(fn);
                        Type c = _a.GetType(name);
                        EnumType tobj = (EnumType)Activator.CreateInstance(c, this.DBexe);
                        foreach (string key in tobj.Keys)
                        {
                            list.Add(true);
                            AddPackageTypeCenter("true");
                        }
                        UpdatePackageType();
                    }
                    else
                        foreach (DataRow dr in values.Rows)
                        {
                            list.Add(Convert.ToBoolean(dr["Value"]));
                        }
                }
                catch
                {
                    list.Clear();
                    // In this in-memory path a flag counts as true only when its text is exactly
                    // "1".
                    ValueObj[] values = CommunityData.GetTypeValue("PackageTypeCenter");
                    if (values.Length == 0)
                    {
                        string name = "Sytetro.Data.TodoCore.PackageType";
                        string fn = name.Substring(0, name.LastIndexOf('.'));
                        System.Reflection.Assembly _a = System.Reflection.Assembly.Load(fn);
                        Type c = _a.GetType(name);
                        EnumType tobj = (EnumType)Activator.CreateInstance(c, this.DBexe);
                        foreach (string key in tobj.Keys)
                        {
                            list.Add(true);
                            AddPackageTypeCenter("true");
                        }
                        UpdatePackageType();
                    }
                    else
                        for (int i = 0; i < values.Length; i++)
                        {
                            list.Add(values[i].Value == "1");
                        }


                }
                return list.ToArray();
            }
        }
        public bool AddPackageType(string Value)
        {
            try
            {
                CommunityData.AddValue("PackageTypeDefine", Value, EXT_PACKAGETYPE);
            }
            catch
            {
                return false;
            }
            return true;
        }
        public bool AddPackageTypeName(string Value)
        {
            try
            {
                CommunityData.AddValue("PackageTypeName", Value, EXT_PACKAGETYPE);
            }
            catch
            {
                return false;
            }
            return true;
        }
        public bool AddPackageTypeCenter(string Value)
        {
            try
            {
                CommunityData.AddValue("PackageTypeCenter", Value, EXT_PACKAGETYPE);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool RemoveAllPackageType()
        {
            try
            {
                CommunityData.RemoveValue(CommunityData.GetTypeValue("PackageTypeDefine"));
                CommunityData.RemoveValue(CommunityData.GetTypeValue("PackageTypeName"));
                CommunityData.RemoveValue(CommunityData.GetTypeValue("PackageTypeCenter"));
            }
            catch
            {
                return false;
            }
            return true;
        }
        public Dictionary<string, string> GuestType2
        {
            get
            {
                Dictionary<string, string> dict = new Dictionary<string, string>();

                try
                {
                    // Same three-level scheme as IDType2, with names from the "guest/guesttype"
                    // resources; here the central path clears stale lists before seeding and
                    // writes the GuestType category at once.
                    DataTable defines = DBexe.GetDataTable("select * from ExtentedData where SourceGUID ='" + SqlText(CommunityGUID) + "' and Category ='GuestType' and ValueType='GuestTypeDefine' order by OrderNO");
                    DataTable names = DBexe.GetDataTable("select * from ExtentedData where SourceGUID ='" + SqlText(CommunityGUID) + "' and Category ='GuestType' and ValueType='GuestTypeName' order by OrderNO");
                    if (defines.Rows.Count == 0)
                    {
                        RemoveAllGuestType();
                        
                        EnumType tobj = new GuestTypeEnumer(DBexe);
                        foreach (string key in tobj.Keys)
                        {
                            dict.Add(tobj[key].ToString(), StringUtility.String("guest/guesttype" + tobj[key].ToString()));
                            AddGuestTypeName(StringUtility.String("guest/guesttype" + tobj[key].ToString()));
                            AddGuestType(tobj[key].ToString());
                            AddGuestTypeCenter("true");
                        }
                        UpdateGuestType();
                    }
                    else
                        for (int i = 0; i < defines.Rows.Count; i++)
                        {
                            dict.Add(defines.Rows[i]["Value"].ToString(), names.Rows[i]["Value"].ToString());
                        }
                }
                catch
                {
                    try
                    {
                        dict.Clear();
                        ValueObj[] defines = CommunityData.GetTypeValue("GuestTypeDefine");
                        ValueObj[] names = CommunityData.GetTypeValue("GuestTypeName");
                        IDBExe dbe = new DBExeMSSQL(this.LocalConnString);
                        if (defines.Length == 0)
                        {
                            EnumType tobj = new GuestTypeEnumer(dbe);
                            foreach (string key in tobj.Keys)
                            {
                                dict.Add(tobj[key].ToString(), StringUtility.String("guest/guesttype" + tobj[key].ToString()));
                            }
                        }
                        else
                        {
                            for (int i = 0; i < defines.Length; i++)
                            {
                                dict.Add(defines[i].Value, names[i].Value);
                            }
                        }

                    }
                    catch (Exception)
                    {
                        dict.Clear();
                        IDBExe dbe = new DBExeMSSQL(this.LocalConnString);
                        EnumType tobj = new GuestTypeEnumer(dbe);
                        foreach (string key in tobj.Keys)
                        {
                            dict.Add(tobj[key].ToString(), StringUtility.String("guest/guesttype" + tobj[key].ToString()));
                        }
                    }
                }
                return dict;
            }
        }
        public bool[] CenterGuestTypeCheck
        {
            get
            {
                List<bool> list = new List<bool>();
                try
                {
                    // When no flags exist centrally, only the center list is cleared and reseeded
                    // with one "true" per enum key, then the category is written; defines and
                    // names are untouched.
                    DataTable values = DBexe.GetDataTable("select * from ExtentedData where SourceGUID ='" + SqlText(CommunityGUID) + "' and Category ='GuestType' and ValueType='GuestTypeCenter' order by OrderNO");
                    if (values.Rows.Count == 0)
                    {
                        RemoveGuestTypeCenter();

                        EnumType tobj = new GuestTypeEnumer(DBexe);
                        foreach (string key in tobj.Keys)
                        {
                            list.Add(true);
                            AddGuestTypeCenter("true");
                        }
                        UpdateGuestType();
                    }
                    else
                        foreach (DataRow dr in values.Rows)
                        {
                            list.Add(Convert.ToBoolean(dr["Value"]));
                        }
                }
                catch
                {
                    try
                    {
                        list.Clear();
                        ValueObj[] orders = CommunityData.GetTypeValue("GuestTypeCenter");
                        IDBExe dbe = new DBExeMSSQL(this.LocalConnString);
                        if (orders.Length == 0)
                        {
                            EnumType tobj = new GuestTypeEnumer(dbe);
                            foreach (string key in tobj.Keys)
                            {
                                list.Add(true);
                            }
                        }
                        else
                        {
                            for (int i = 0; i < orders.Length; i++)
                            {
                                list.Add(Convert.ToBoolean(orders[i].Value));
                            }
                        }
                    }
                    catch
                    {
                        list.Clear();
                        IDBExe dbe = new DBExeMSSQL(this.LocalConnString);
                        EnumType tobj = new GuestTypeEnumer(dbe);
                        foreach (string key in tobj.Keys)
                        {
                            list.Add(true);
                        }
                    }

                }
                return list.ToArray();
            }
        }
        public bool AddGuestType(string Value)
        {
            try
            {
                CommunityData.AddValue("GuestTypeDefine", Value, EXT_GUESTTYPE);
            }
            catch
            {
                return false;
            }
            return true;
        }
        public bool AddGuestTypeName(string Value)
        {
            try
            {
                CommunityData.AddValue("GuestTypeName", Value, EXT_GUESTTYPE);
            }
            catch
            {
                return false;
            }
            return true;
        }
        public bool AddGuestTypeCenter(string Value)
        {
            try
            {
                CommunityData.AddValue("GuestTypeCenter", Value, EXT_GUESTTYPE);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Used by CenterGuestTypeCheck before it reseeds the flags; defines and names stay in
        /// place.
        /// </summary>
        public bool RemoveGuestTypeCenter()
        {
            try
            {
                CommunityData.RemoveValue(CommunityData.GetTypeValue("GuestTypeCenter"));
            }
            catch
            {
                return false;
            }
            return true;
        }
        public bool RemoveAllGuestType()
        {
            try
            {
                CommunityData.RemoveValue(CommunityData.GetTypeValue("GuestTypeDefine"));
                CommunityData.RemoveValue(CommunityData.GetTypeValue("GuestTypeName"));
                CommunityData.RemoveValue(CommunityData.GetTypeValue("GuestTypeCenter"));
            }
            catch
            {
                return false;
            }
            return true;
        }
        public Dictionary<string, string> MailType2
        {
            get
            {
                Dictionary<string, string> dict = new Dictionary<string, string>();

                try
                {
                    // Same scheme with names from the "post/type" resources. In the second path
                    // the enum defaults get only a staged name each, with no define or flag and no
                    // write.
                    DataTable defines = DBexe.GetDataTable("select * from ExtentedData where SourceGUID ='" + SqlText(CommunityGUID) + "' and Category ='MailType' and ValueType='MailTypeDefine' order by OrderNO");
                    DataTable names = DBexe.GetDataTable("select * from ExtentedData where SourceGUID ='" + SqlText(CommunityGUID) + "' and Category ='MailType' and ValueType='MailTypeName' order by OrderNO");
                    if (defines.Rows.Count == 0)
                    {
                        RemoveAllMailType();
                        EnumType tobj = new MailType(DBexe);
                        foreach (string key in tobj.Keys)
                        {
                            dict.Add(tobj[key].ToString(), StringUtility.String("post/type" + tobj[key].ToString()));
                            AddMailTypeName(StringUtility.String("post/type" + tobj[key].ToString()));
                            AddMailType(tobj[key].ToString());
                            AddMailTypeCenter("true");
                        }
                        UpdateMailType();
                    }
                    else
                        for (int i = 0; i < defines.Rows.Count; i++)
                        {
                            dict.Add(defines.Rows[i]["Value"].ToString(), names.Rows[i]["Value"].ToString());
                        }

                }
                catch
                {
                    dict.Clear();
                    try
                    {
                        ValueObj[] defines = CommunityData.GetTypeValue("MailTypeDefine");
                        ValueObj[] names = CommunityData.GetTypeValue("MailTypeName");
                        IDBExe dbe = new DBExeMSSQL(this.LocalConnString);
                        if (defines.Length == 0)
                        {
                            EnumType tobj = new MailType(dbe);
                            foreach (string key in tobj.Keys)
                            {
                                dict.Add(tobj[key].ToString(), StringUtility.String("post/type" + tobj[key].ToString()));
                                AddMailTypeName(StringUtility.String("post/type" + tobj[key].ToString()));
                            }
                        }
                        else
                        {
                            for (int i = 0; i < defines.Length; i++)
                            {
                                dict.Add(defines[i].Value, names[i].Value);
                            }
                        }

                    }
                    catch (Exception)
                    {
                        dict.Clear();
                        IDBExe dbe = new DBExeMSSQL(this.LocalConnString);
                        EnumType tobj = new MailType(dbe);
                        // Keys come from the MailType property, which uses ConnString, while each
                        // value is read from tobj, built on the local connection; no catch remains
                        // around this block, so an exception here leaves the getter.
                        foreach (string key in this.MailType.Keys)
                        {
                            dict.Add(tobj[key].ToString(), StringUtility.String("post/type" + tobj[key].ToString()));

                        }

                    }
                }
                return dict;
            }
        }
        public bool[] CenterMailTypeCheck
        {
            get
            {
                List<bool> list = new List<bool>();
                try
                {
                    // When no flags exist centrally, only the center list is cleared and reseeded
                    // with one "true" per enum key, then the MailType category is written.
                    DataTable values = DBexe.GetDataTable("select * from ExtentedData where SourceGUID ='" + SqlText(CommunityGUID) + "' and Category ='MailType' and ValueType='MailTypeCenter' order by OrderNO");
                    if (values.Rows.Count == 0)
                    {
                        RemoveMailTypeCenter();

                        EnumType tobj = new MailType(DBexe);
                        foreach (string key in tobj.Keys)
                        {
                            list.Add(true);
                            AddMailTypeCenter("true");
                        }
                        UpdateMailType();
                    }
                    else
                        foreach (DataRow dr in values.Rows)
                        {
                            list.Add(Convert.ToBoolean(dr["Value"]));
                        }
                }
                catch
                {
                    try
                    {
                        list.Clear();
                        ValueObj[] orders = CommunityData.GetTypeValue("MailTypeCenter");
                        IDBExe dbe = new DBExeMSSQL(this.LocalConnString);

                        if (orders.Length == 0)
                        {
                            EnumType tobj = new MailType(dbe);
                            foreach (string key in tobj.Keys)
                            {
                                list.Add(true);
                            }
                        }
                        else
                        {
                            for (int i = 0; i < orders.Length; i++)
                            {
                                list.Add(Convert.ToBoolean(orders[i].Value));
                            }
                        }
                    }
                    catch
                    {
                        list.Clear();
                        IDBExe dbe = new DBExeMSSQL(this.LocalConnString);
                        EnumType tobj = new MailType(dbe);
                        foreach (string key in tobj.Keys)
                        {
                            list.Add(true);
                        }
                    }
                }
                return list.ToArray();
            }
        }
        public bool AddMailType(string Value)
        {
            try
            {
                CommunityData.AddValue("MailTypeDefine", Value, EXT_MAILTYPE);
            }
            catch
            {
                return false;
            }
            return true;
        }
        public bool AddMailTypeName(string Value)
        {
            try
            {
                CommunityData.AddValue("MailTypeName", Value, EXT_MAILTYPE);
            }
            catch
            {
                return false;
            }
            return true;
        }
        public bool AddMailTypeCenter(string Value)
        {
            try
            {
                CommunityData.AddValue("MailTypeCenter", Value, EXT_MAILTYPE);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool RemoveMailTypeCenter()
        {
            try
            {
                CommunityData.RemoveValue(CommunityData.GetTypeValue("MailTypeCenter"));
            }
            catch
            {
                return false;
            }
            return true;
        }
        public bool RemoveAllMailType()
        {
            try
            {
                CommunityData.RemoveValue(CommunityData.GetTypeValue("MailTypeDefine"));
                CommunityData.RemoveValue(CommunityData.GetTypeValue("MailTypeName"));
                CommunityData.RemoveValue(CommunityData.GetTypeValue("MailTypeCenter"));
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reads only the in-memory CommunityData, with no direct table query. Codes and names are
        /// paired by index; when none exist, fifteen built-in code and name pairs are seeded, a
        /// pair is returned only when both adds succeeded, and the DocumentManagement category is
        /// written.
        /// </summary>
        public Dictionary<string, string> DocumentManagerCategory
        {

            get
            {
                Dictionary<string, string> dict = new Dictionary<string, string>();

                ValueObj[] defines = CommunityData.GetTypeValue("DocumentCategory");
                ValueObj[] names = CommunityData.GetTypeValue("DocumentCategoryName");
                if (defines.Length == 0)
                {
                    string[] newpreiods = "Movable,ConsumptiveMovable,Topic,Goods,System,Floor,Lobby,Assistant,PublicFacility,Pages,Vote,Contract,Users,Copartner,Other".Split(',');
                    string[] names2 = "設備,耗材,公告,商品,系統,樓層,Lobby,Assistant,公設,文件,意見調查,合約,住戶,公司,其它".Split(',');
                    for (int i = 0; i < newpreiods.Length; i++)
                    {

                        if (AddDocumentCategory(newpreiods[i]))
                        {
                            if (AddDocumentCategoryName(names2[i]))
                            {
                                dict.Add(newpreiods[i], names2[i]);
                            }
                        }
                    }
                    UpdateDocumentCategorys();
                }
                else
                    for (int i = 0; i < defines.Length; i++)
                    {
                        dict.Add(defines[i].Value, names[i].Value);
                    }
                return dict;
            }
        }


        /// <summary>
        /// Stored as "True" or "False" from bool.ToString, and a missing value means true.
        /// Convert.ToBoolean accepts those words in any letter case but throws FormatException on
        /// text such as "1".
        /// </summary>
        public bool NeedGuestName
        {
            set
            {
                setExtendedValue("NeedGuestName", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("NeedGuestName");
                return o == null || Convert.ToBoolean(o);
            }
        }
        /// <summary>
        /// Missing value means true, as for NeedGuestName.
        /// </summary>
        public bool NeedGuestPhone
        {
            set
            {
                setExtendedValue("NeedGuestPhone", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("NeedGuestPhone");
                return o == null || Convert.ToBoolean(o);
            }
        }
        /// <summary>
        /// Missing value means true, as for NeedGuestName.
        /// </summary>
        public bool NeedGuestIDNumber
        {
            set
            {
                setExtendedValue("NeedGuestIDNumber", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("NeedGuestIDNumber");
                return o == null || Convert.ToBoolean(o);
            }
        }
        /// <summary>
        /// Missing value means true, as for NeedGuestName.
        /// </summary>
        public bool NeedGuestCarNumber
        {
            set
            {
                setExtendedValue("NeedGuestCarNumber", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("NeedGuestCarNumber");
                return o == null || Convert.ToBoolean(o);
            }
        }

        /// <summary>
        /// 是否需要曾經來訪記錄
        /// </summary>
        public bool NeedRecentGuest
        {
            set
            {
                setExtendedValue("NeedRecentGuest", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("NeedRecentGuest");
                // Unlike the other guest flags, a missing value means false.
                return o != null && Convert.ToBoolean(o);
            }
        }

        #region 掛號
        /// <summary>
        /// 是否需要寄件人
        /// </summary>
        public bool NeedMailSenderName
        {
            set
            {
                setExtendedValue("NeedPostSenderName", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("NeedPostSenderName");
                // Stored under the key "NeedPostSenderName", not the property name; a missing
                // value means true.
                return o == null || Convert.ToBoolean(o);
            }
        }
        /// <summary>
        /// 是否需要提掛號簽收聯
        /// </summary>
        public bool NeedMailPrintNotice
        {
            set
            {
                setExtendedValue("NeedPostPrintNotice", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("NeedPostPrintNotice");
                // Stored under "NeedPostPrintNotice"; a missing value means true.
                return o == null || Convert.ToBoolean(o);
            }
        }
        /// <summary>
        /// 掛號領取對象設定
        /// </summary>
        public int PostNoticeObject
        {
            set
            {
                setExtendedValue("PostNoticeObject", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("PostNoticeObject");
                // Stored as decimal text; missing gives 0 and non-numeric text throws
                // FormatException.
                return o == null ? 0 : Convert.ToInt32(o);
            }
        }
        /// <summary>
        /// 掛號編號是否使用戶號編碼，0:否 1:是，一開始尚未有人使用此欄位，使用時需先調整DB欄位型別
        /// </summary>
        public bool NeedMailNumUseApartmentCode
        {
            set
            {
                setExtendedValue("MailNumUseApartmentCode", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("MailNumUseApartmentCode");
                // Missing means false. The setter writes "True" or "False", but "1" and "0" are
                // accepted too by converting through an integer first: "1" gives 1, which gives
                // true.
                if (o == null)
                    return false;
                else
                {
                    //歷史原因用0-1
                    if (o.ToString() == "1" || o.ToString() == "0")
                    {
                        return Convert.ToBoolean(Convert.ToInt32(o));
                    }
                    return Convert.ToBoolean(o);
                }
            }
        }
        /// <summary>
        /// 快遞/掛號領取地點
        /// </summary>
        public string PostAcceptPlace
        {
            set
            {
                setExtendedValue("PostAcceptPlace", value.ToString(), EXT_CENTER);
            }
            get
            {
                String[] options = "管理中心,警衛室,收發室".Split(',');
                object o = getExtendedValue("PostAcceptPlace");
                // A missing value falls back to a fixed place name.
                return o == null ? "管理中心" : o.ToString();
            }
        }
        /// <summary>
        /// 是否需要串接火警滅火器系統
        /// </summary>
        public bool NeedFireEquipment
        {
            get
            {
                // Derived, not stored: true exactly when CapstoneMacSno is non-empty, so storing a
                // serial number is what turns this on.
                return !String.IsNullOrEmpty(this.CapstoneMacSno);
            }
        }
        /// <summary>
        /// CapstoneMac設備號碼
        /// </summary>
        public String CapstoneMacSno
        {
            set
            {
                setExtendedValue("CapstoneMacSno", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("CapstoneMacSno");
                return o == null ? "" : o.ToString();
            }
        }

        /// <summary>
        /// 掛號提醒單位設定
        /// </summary>
        public int PostNoticeUnit
        {
            set
            {
                setExtendedValue("PostNoticeUnit", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("PostNoticeUnit");
                // Missing gives 8.
                return o == null ? 8 : Convert.ToInt32(o);
            }
        }


        /// <summary>
        /// 簽收清單是否對應大樓名稱分頁
        /// </summary>
        public bool NeedSignListPagingByBuilding
        {
            set
            {
                setExtendedValue("NeedSignListPagingByBuilding", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("NeedSignListPagingByBuilding");
                // Missing value means false.
                return o != null && Convert.ToBoolean(o);
            }
        }
        /// <summary>
        /// 掛號首次提醒（掛號滯留超過指定天數"X"天，首次發出郵件提醒）
        /// </summary>
        public int PostPrimaryNotifyDays
        {
            set
            {
                setExtendedValue("PostPrimaryNotifyDays", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("PostPrimaryNotifyDays");
                // Missing gives 3 days.
                return o == null ? 3 : Convert.ToInt32(o);
            }
        }
        /// <summary>
        /// 掛號逾期（掛號滯留超過指定天數"X"天，逾期不領取通知管理中心）
        /// </summary>
        public int PostOverdueDays
        {
            set
            {
                setExtendedValue("PostOverdueDays", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("PostOverdueDays");
                // Missing gives 7 days.
                return o == null ? 7 : Convert.ToInt32(o);
            }
        }

        #endregion

        #region Package

        /// <summary>
        /// 包裹未領領取限時
        /// </summary>
        public int PackageExpireHours
        {
            set
            {
                setExtendedValue("PackageExpireHours", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("PackageExpireHours");
                // Missing gives 72 hours.
                return o == null ? 72 : Convert.ToInt32(o);
            }
        }
        /// <summary>
        /// 是否需要提包裹簽收聯
        /// </summary>
        public bool NeedPackagePrintNotice
        {
            set
            {
                setExtendedValue("NeedPackagePrintNotice", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("NeedPackagePrintNotice");
                // Missing value means true.
                return o == null || Convert.ToBoolean(o);
            }
        }

        /// <summary>
        /// 簽收清單是否對應大樓名稱分頁
        /// </summary>
        public bool NeedSignPackageListPagingByBuilding
        {
            set
            {
                setExtendedValue("NeedSignPackageListPagingByBuilding", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("NeedSignPackageListPagingByBuilding");
                // Missing value means false.
                return o != null && Convert.ToBoolean(o);
            }
        }
        #endregion

        #region Gas
        /// <summary>
        /// 瓦斯登記週期
        /// </summary>
        public int GasRegisterPeriod
        {
            set
            {
                setExtendedValue("GasRegisterPeriod", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("GasRegisterPeriod");
                // Missing gives 1; GasOddEvenMonth treats any period below 2 as having no odd or
                // even month choice.
                return o == null ? 1 : Convert.ToInt32(o);
            }
        }
        /// <summary>
        /// 瓦斯登記開始日
        /// </summary>
        public int GasRegisterBeginDay
        {
            set
            {
                setExtendedValue("GasRegisterBeginDay", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("GasRegisterBeginDay");
                // Missing gives day 1.
                return o == null ? 1 : Convert.ToInt32(o);
            }
        }
        /// <summary>
        /// 瓦斯登記終止日
        /// </summary>
        public int GasRegisterEndDay
        {
            set
            {
                setExtendedValue("GasRegisterEndDay", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("GasRegisterEndDay");
                // Missing gives day 15; nothing here checks it against GasRegisterBeginDay.
                return o == null ? 15 : Convert.ToInt32(o);
            }
        }
        /// <summary>
        /// 瓦斯登記單雙月
        /// </summary>
        public int GasOddEvenMonth
        {
            set
            {
                setExtendedValue("GasOddEvenMonth", value.ToString(), EXT_CENTER);
            }
            get
            {
                // Reading has a side effect: with a period below 2 it stages "0" and marks
                // CenterSetting changed, so the next UpdateExtendedData writes it. Period 1 with
                // stored 2 returns 0 and stages "0"; period 2 returns the stored value, or 0 when
                // missing.
                if (GasRegisterPeriod < 2)
                {
                    this.setExtendedValue("GasOddEvenMonth", "0", EXT_CENTER);
                }
                object o = getExtendedValue("GasOddEvenMonth");
                return o == null ? 0 : Convert.ToInt32(o);
            }
        }
        #endregion

        #region Temporary

        /// <summary>
        /// 需要臨時費用
        /// </summary>
        public bool NeedTemporaryFee
        {
            set
            {
                setExtendedValue("NeedTemporaryFee", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("NeedTemporaryFee");
                // Missing value means true.
                return o == null || Convert.ToBoolean(o);
            }
        }

        #endregion

        #region 服務單
        public bool[] TodoServiceEnables
        {
            set
            {
                setExtendedValue("TodoServiceEnables", JsonConvert.SerializeObject(value), EXT_CENTER);
            }
            get
            {
                // Stored as a JSON bool array; a missing value uses four true entries. After
                // parsing, a single true is appended when fewer than four entries exist:
                // [true,false,true] becomes [true,false,true,true], while [false] becomes
                // [false,true]. Text that is not valid JSON throws from the deserializer.
                object o = getExtendedValue("TodoServiceEnables");
                string jsonStr = "[true,true,true,true]";
                List<bool> list = new List<bool>();
                if (o != null)
                {
                    jsonStr = o as string;
                }
                bool[] cells = JsonConvert.DeserializeObject<bool[]>(jsonStr);
                list.AddRange(cells);
                if (!(list.Count > 3))
                {
                    list.Add(true);
                }
                return list.ToArray();
            }
        }
        #endregion
        /// <summary>
        /// 戶號長度
        /// </summary>
        public int ApartmentIDLength
        {
            set
            {
                setExtendedValue("ApartmentIDLength", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("ApartmentIDLength");
                // Missing gives 0.
                return o == null ? 0 : Convert.ToInt32(o);
            }
        }
        /// <summary>
        /// 社區服務期限
        /// </summary>
        public DateTime Deadline
        {
            set
            {
                // Written as year/month/day text, so the time of day is dropped.
                setExtendedValue("Deadline", value.ToString("yyyy/MM/dd"), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("Deadline");
                // Missing means DateTime.MaxValue, i.e. no end date; stored text is parsed by
                // Convert.ToDateTime under the current culture.
                return o == null ? DateTime.MaxValue : Convert.ToDateTime(o);
            }
        }

        /// <summary>
        /// 服務中心對外顯示名稱(ExtendData)
        /// </summary>
        public string ServiceCenterTitle
        {
            set
            {
                setExtendedValue("ServiceCenterTitle", value, EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("ServiceCenterTitle");
                // Missing gives a fixed default title.
                return o == null ? "管理中心" : o.ToString();
            }
        }


        /// <summary>
        /// FBLink
        /// </summary>
        public string FBLink
        {
            set
            {
                // Kept in the SocialLink category, written by UpdateSocialLinkCategorys or
                // UpdateExtendedData; missing gives empty text.
                setExtendedValue("SocialLink_FB", value, EXT_SocialLink);
            }
            get
            {
                object o = getExtendedValue("SocialLink_FB");
                return o == null ? "" : o.ToString();
            }
        }
        /// <summary>
        /// LineLink
        /// </summary>
        public string LineLink
        {
            set
            {
                // Same storage as FBLink under its own key.
                setExtendedValue("SocialLink_Line", value, EXT_SocialLink);
            }
            get
            {
                object o = getExtendedValue("SocialLink_Line");
                return o == null ? "" : o.ToString();
            }
        }
        #region 停水停電公告

        public string SuspensionNotice_Post
        {
            set
            {
                // Kept in the SuspensionNotice category and written by
                // UpdateSuspensionNoticeCategorys or UpdateExtendedData; missing gives empty text.
                setExtendedValue("SuspensionNotice_Post", value, EXT_SuspensionNotice);
            }
            get
            {
                object o = getExtendedValue("SuspensionNotice_Post");
                return o == null ? "" : o.ToString();
            }
        }
        #endregion
        /// <summary>
        /// 辨識卡內號碼格式，0:10進位格式 1:16進位格式。
        /// </summary>
        public int CardNumbericType
        {
            set
            {
                setExtendedValue("CardNumbericType", value.ToString(), EXT_CENTER);
            }
            get
            {
                object o = getExtendedValue("CardNumbericType");
                // Missing gives 0.
                return o == null ? 0 : Convert.ToInt32(o);
            }
        }
        /// <summary>
        /// 計費週期
        /// </summary>
        public MonthCycle BillCycle
        {
            set
            {
                // Caches the cycle object itself and stages its ToString form as "BillMonth";
                // later changes to the same object are not staged until the setter runs again.
                this._billCycle = value;
                setExtendedValue("BillMonth", _billCycle.ToString(), EXT_CHARGE);

            }
            get
            {
                // On first read builds a cycle over months 1 to 12 with the bill deadline month
                // and day, then FromString overwrites it from stored "BillMonth" text when
                // present. The result is cached, so a later deadline change does not alter a cycle
                // already built.
                if (_billCycle == null)
                {
                    this._billCycle = new MonthCycle(new int[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 },0, this.BillDeadlineMonths, this.BillDeadlineDays);
                    String extenValue = this.getExtendedValue("BillMonth");
                    if (!String.IsNullOrEmpty(extenValue))
                    {
                        _billCycle.FromString(extenValue);
                    }
                }
                return _billCycle;
            }
        }
        
        /// <summary>
        /// 請款週期
        /// </summary>
        public MonthCycle TokenCycle
        {
            set
            {
                this._tokenCycle = value;
                setExtendedValue("TokenMonth", _tokenCycle.ToString(), EXT_CHARGE);

            }
            get
            {
                // Default cycle has no months; stored "TokenMonth" text replaces it. Cached after
                // the first read like BillCycle.
                if (_tokenCycle == null)
                {
                    this._tokenCycle = new MonthCycle(new int[] { }, 0, 1, 0);
                    String extenValue = this.getExtendedValue("TokenMonth");
                    if (!String.IsNullOrEmpty(extenValue))
                    {
                        _tokenCycle.FromString(extenValue);
                    }
                }
                return _tokenCycle;
            }
        }

        /// <summary>
        /// Loads the "month,day" pair once, with -1 in _billDeadlineMonth marking it as not loaded.
        /// Missing text gives month 0 and day 15, and "1,10" gives month 1 and day 10. Empty
        /// entries are dropped by the split, so text with fewer than two numbers throws
        /// IndexOutOfRangeException and non-numeric text throws FormatException.
        /// </summary>
        private void initialBillDeadline()
        {

            if (_billDeadlineMonth == -1)
            {
                String extenValue = this.getExtendedValue("BillDeadline");
                if (String.IsNullOrEmpty(extenValue))
                {
                    _billDeadlineMonth = 0;
                    _billDeadlineDay = 15;
                }
                else
                {
                    string[] infos = extenValue.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    _billDeadlineMonth = int.Parse(infos[0]);
                    _billDeadlineDay = int.Parse(infos[1]);
                }
            }
        }
        /// <summary>
        /// 帳單繳款截止 月
        /// </summary>
        public int BillDeadlineMonths
        {
            set
            {
                // Loading first keeps the other half: with stored "0,15", setting the month to 2
                // stages "2,15".
                this.initialBillDeadline();
                _billDeadlineMonth = value;
                this.setExtendedValue("BillDeadline", _billDeadlineMonth.ToString() + "," + _billDeadlineDay.ToString(), EXT_CHARGE);
            }
            get
            {
                this.initialBillDeadline();
                return _billDeadlineMonth;
            }
        }
        /// <summary>
        /// 帳單繳款截止 日
        /// </summary>
        public int BillDeadlineDays
        {
            set
            {
                // Loading first keeps the month: with stored "0,15", setting the day to 20 stages
                // "0,20".
                this.initialBillDeadline();
                _billDeadlineDay = value;
                this.setExtendedValue("BillDeadline", _billDeadlineMonth.ToString() + "," + _billDeadlineDay.ToString(), EXT_CHARGE);
            }
            get
            {
                this.initialBillDeadline();
                return _billDeadlineDay;
            }
        }

        /// <summary>
        /// 催繳界線：第一界線
        /// </summary>
        public int ChargeExpired1
        {
            set
            {
                this.setExtendedValue("ChargeExpired1", value.ToString(), EXT_CHARGE);
            }
            get
            {
                // Missing or empty text gives 3. This getter uses IsNullOrEmpty, so a stored empty
                // string also falls back, unlike the getters above that test only for null.
                String extenValue = this.getExtendedValue("ChargeExpired1");
                return String.IsNullOrEmpty(extenValue) ? 3 : Convert.ToInt32(extenValue);
            }
        }

        /// <summary>
        /// 催繳內容：第一界線
        /// </summary>
        public int ChargeExpiredContent1
        {
            set
            {
                this.setExtendedValue("ChargeExpiredContent1", value.ToString(), EXT_CHARGE);
            }
            get
            {
                // Missing or empty text gives 0.
                String extenValue = this.getExtendedValue("ChargeExpiredContent1");
                return String.IsNullOrEmpty(extenValue) ? 0 : Convert.ToInt32(extenValue);
            }
        }

        public String LegalLetterText
        {
            set
            {
                this.setExtendedValue("LegalLetterText", value.ToString(), EXT_CHARGE);
            }
            get
            {
                // The default text carries numbered slots {0} through {4}; stored text replaces it
                // whole and is returned as is.
                String extenValue = this.getExtendedValue("LegalLetterText");
                return string.IsNullOrEmpty(extenValue) ?
                    "查台端於本社區之所有房屋，地址為{0}，自民國{1}起至{2}止，欠繳本社區管理費共{3}期，計新台幣{4}元整。本管委會為顧及社區之運作與全體住戶之權益，特發函通知，請於函到七日內繳清上述欠款，逾期仍未繳清，本會將依公寓大廈管理條例第二十一條規定，訴請法院命令給付即強制執行，相關訴訟費用與遲延利息將由貴戶自行負擔，請惠予合作，以維社區之管理。" :
                    extenValue;
            }
        }

        public String LegalLetterText_Personal
        {
            set
            {
                this.setExtendedValue("LegalLetterText_Personal", value.ToString(), EXT_CHARGE);
            }
            get
            {
                // The default text carries numbered slots {0} through {3}; stored text replaces it
                // whole.
                String extenValue = this.getExtendedValue("LegalLetterText_Personal");
                return string.IsNullOrEmpty(extenValue) ?
                    "查台端自民國{0}起至{1}止，欠繳本社區車位清潔費共{2}期，累計金額{3}元整。本管委會為顧及社區之運作與全體住戶之權益，特發函通知，請於函到七日內繳清上述欠款，逾期仍未繳清，本會將依公寓大廈管理條例第二十一條規定，訴請法院命令給付即強制執行，相關訴訟費用與遲延利息將由貴戶自行負擔，請惠予合作，以維社區之管理。" :
                    extenValue;
            }
        }

        public String PlaintText
        {
            set
            {
                this.setExtendedValue("PlaintText", value.ToString(), EXT_CHARGE);
            }
            get
            {
                // The default text uses named tokens such as {total}, {comm}, {addr}, {begin} and
                // {end} and layout tokens {t}, {r}, {d} with their closing forms and {b}; nothing
                // in this class expands them.
                String extenValue = this.getExtendedValue("PlaintText");
                return string.IsNullOrEmpty(extenValue) ?
                    "為聲請發支付命令事：{t}{r}{d}一、{/d}{d}請求標的{t}{r}{d}(一){/d}{d}債務人應給付債權人新臺幣{total}元整，並自本件支付命令送達之翌日起至清償日止，按年息百分之五計算之利息。{/d}{/r}{r}{d}(二){/d}{d}督促程序費用由債務人負擔。{/d}{/r}{/t}{/d}{/r}{r}{d}二、{/d}{d}請求原因及事實{t}{r}{d}(一){/d}{d}緣債務人係{comm}之區分所有權人(地址為{addr})，其自民國{begin}起至{end}止，累積欠繳已逾二期以上之社區管理費及相關費用，共計新臺幣{total}元整。聲請人為{comm}業已成立並向主管機關報備在案之管理委員會(證一)，經定相當期間催告債務人給付(證二)，惟其迄未清償，爰依公寓大廈管理條例第二十一條規定請求給付已到期之管理費及遲延利息。{/d}{/r}{r}{d}(二){/d}{d}綜此，依民事訴訟法第五○八條規定，聲請　貴院就前項債權，依督促程序，對債務人發支付命令，促其清償，以維權益，實感德便。{/d}{/r}{/t}{/d}{/r}{/t}{b}{b}{b}　　此　致{b}{b}{b}○○○○○○法院　公鑒" :
                    extenValue;
            }
        }
        public String PlaintText_Personal
        {
            set
            {
                this.setExtendedValue("PlaintText_Personal", value.ToString(), EXT_CHARGE);
            }
            get
            {
                // Same token set as PlaintText without {addr}.
                String extenValue = this.getExtendedValue("PlaintText_Personal");
                return string.IsNullOrEmpty(extenValue) ?
                    "為聲請發支付命令事：{t}{r}{d}一、{/d}{d}請求標的{t}{r}{d}(一){/d}{d}債務人應給付債權人新臺幣{total}元整，並自本件支付命令送達之翌日起至清償日止，按年息百分之五計算之利息。{/d}{/r}{r}{d}(二){/d}{d}督促程序費用由債務人負擔。{/d}{/r}{/t}{/d}{/r}{r}{d}二、{/d}{d}請求原因及事實{t}{r}{d}(一){/d}{d}緣債務人自民國{begin}起至{end}止，累積欠繳{comm}已逾二期以上之車位清潔費，共計新臺幣{total}元整。聲請人為{comm}業已成立並向主管機關報備在案之管理委員會(證一)，經定相當期間催告債務人給付(證二)，惟其迄未清償，爰依公寓大廈管理條例第二十一條規定請求給付已到期之管理費及遲延利息。{/d}{/r}{r}{d}(二){/d}{d}綜此，依民事訴訟法第五○八條規定，聲請　貴院就前項債權，依督促程序，對債務人發支付命令，促其清償，以維權益，實感德便。{/d}{/r}{/t}{/d}{/r}{/t}{b}{b}{b}　　此　致{b}{b}{b}○○○○○○法院　公鑒" :
                    extenValue;
            }
        }

        /// <summary>
        /// 催繳界線：第二界線
        /// </summary>
        public int ChargeExpired2
        {
            set
            {
                this.setExtendedValue("ChargeExpired2", value.ToString(), EXT_CHARGE);
            }
            get
            {
                // Missing or empty text gives 4.
                String extenValue = this.getExtendedValue("ChargeExpired2");
                return String.IsNullOrEmpty(extenValue) ? 4 : Convert.ToInt32(extenValue);
            }
        }

        /// <summary>
        /// 催繳內容：第二界線
        /// </summary>
        public int ChargeExpiredContent2
        {
            set
            {
                this.setExtendedValue("ChargeExpiredContent2", value.ToString(), EXT_CHARGE);
            }
            get
            {
                // Missing or empty text gives 0.
                String extenValue = this.getExtendedValue("ChargeExpiredContent2");
                return String.IsNullOrEmpty(extenValue) ? 0 : Convert.ToInt32(extenValue);
            }
        }

        public DateTime FinaceStartDate
        {
            set
            {
                // Only the date is kept, with a zero time; a missing value gives 1900-01-01.
                this.setExtendedValue("FinaceStartDate", value.Date.ToString("yyyy/MM/dd HH:mm:ss"), EXT_CHARGE);

            }
            get
            {
                String extenValue = this.getExtendedValue("FinaceStartDate");
                return String.IsNullOrEmpty(extenValue) ?
                            Convert.ToDateTime("1900/1/1") :
                            Convert.ToDateTime(extenValue);
            }
        }
        public bool FinanceReportLiabExpense
        {
            set
            {
                this.setExtendedValue("FinanceReportLiabExpense", value ? "1" : "0", EXT_CHARGE);

            }
            get
            {
                // Stored as "1" or "0"; missing or empty means true and any non-zero integer is
                // true. Text such as "True" throws FormatException in Convert.ToInt32.
                String extenValue = this.getExtendedValue("FinanceReportLiabExpense");
                return String.IsNullOrEmpty(extenValue) || Convert.ToInt32(extenValue) != 0;
            }
        }
        public bool FinanceReportLite
        {
            set
            {
                this.setExtendedValue("FinanceReportLite", value ? "1" : "0", EXT_CHARGE);

            }
            get
            {
                // Same "1"/"0" storage as FinanceReportLiabExpense; missing means true.
                String extenValue = this.getExtendedValue("FinanceReportLite");
                return String.IsNullOrEmpty(extenValue) || Convert.ToInt32(extenValue) != 0;
            }
        }
        /// <summary>
        /// 銀行代號，如004
        /// </summary>
        public string BillBankCode
        {
            set
            {
                this.setExtendedValue("BillBankCode", value, EXT_PAYMENT);
            }
            get
            {
                // Missing gives empty text, as do the other payment codes below.
                object o = this.getExtendedValue("BillBankCode");
                return o == null ? "" : o.ToString();
            }
        }

        /// <summary>
        /// 銀行交易代號 10 碼 代號範例第4, 5, 6, 7碼：繳款方式代號(參考附註2) 
        ///                   TT 交易類型 00:臨櫃現金,01:ATM轉帳,02:本行自行轉帳,03:本行自行扣帳,04:第三類帳戶 7碼 轉入行98
        ///                   A 類別代號 1:來行使用, 2:外來行使用 3:來行＋外來行 4:列印/出冊資料 5:網路 轉帳沖銷, 6:網路 實體通路代收
        ///                   B 代號 1:外來行代收使用 0:來行來收
        ///                   C 付費方式 1:平台付費, 2：合庫付費
        /// </summary>
        public string BillPaymentItemCode
        {
            set
            {
                this.setExtendedValue("BillPaymentItemCode", value, EXT_PAYMENT);
            }
            get
            {
                object o = this.getExtendedValue("BillPaymentItemCode");
                return o == null ? "" : o.ToString();
            }
        }

        /// <summary>
        /// 行代號
        /// </summary>
        public string BillBankBranchCode
        {
            set
            {
                this.setExtendedValue("BillBankBranchCode", value, EXT_PAYMENT);
            }
            get
            {
                object o = this.getExtendedValue("BillBankBranchCode");
                return o == null ? "" : o.ToString();
            }
        }

        /// <summary>
        /// 超商代號
        /// </summary>
        public string BillStoreCode
        {
            set
            {
                this.setExtendedValue("BillStoreCode", value, EXT_PAYMENT);
            }
            get
            {
                object o = this.getExtendedValue("BillStoreCode");
                return o == null ? "" : o.ToString();
            }
        }

        /// <summary>
        /// 帳單條碼類型
        /// </summary>
        /// <remarks>
        /// 0:二段式
        /// 1:三段式
        /// </remarks>
        public int[] BillBarcodeType
        {
            set
            {
                this.setExtendedValue("BillBarcodeType", string.Join(",", value), EXT_PAYMENT);
            }
            get
            {
                // Stored as comma-separated integers. Missing gives {0}, but a stored empty string
                // gives an empty array, so a cleared list differs from one never set. "0,1" parses
                // to [0,1]; a blank entry as in "0,,1" throws FormatException.
                object o = this.getExtendedValue("BillBarcodeType");
                if (o == null)
                {
                    return new int[] { 0 };
                }
                else
                {
                    string s = o.ToString();
                    if (s == "")
                    {
                        return new int[] {  };
                    }
                    else
                    {
                        return s.Split(',').Select(T=>Convert.ToInt32(T)).ToArray();
                    }
                }
            }
        }
        /// <summary>
        /// 繳款方式
        /// </summary>
        public string BillPaywayText
        {
            set
            {
                this.setExtendedValue("BillPaywayText", value, EXT_PAYMENT);
            }
            get
            {
                object o = this.getExtendedValue("BillPaywayText");
                return o == null ? "" : o.ToString();
            }
        }

        public bool NeedWithHoldingSetting
        {
            set
            {
                this.setExtendedValue("NeedWithHoldingSetting", value.ToString(), EXT_PAYMENT);
            }
            get
            {
                object o = this.getExtendedValue("NeedWithHoldingSetting");
                // Missing value means true.
                return o == null || Convert.ToBoolean(o);
            }
        }
        /// <summary>
        /// 帳單是否併收歷史
        /// </summary>
        public bool IsBillIncludePast
        {
            set
            {
                this.setExtendedValue("IsBillIncludePast", value.ToString(), EXT_PAYMENT);
            }
            get
            {
                object o = this.getExtendedValue("IsBillIncludePast");
                // Missing value means true.
                return (o == null) || Convert.ToBoolean(o);
            }
        }
        /// <summary>
        /// 代扣Ftp Config
        /// </summary>
        public string BillBankFTP
        {
            set
            {
                // Kept encrypted through setExtendedValueDES; the getter decrypts on every read
                // and returns empty text when nothing is stored.
                this.setExtendedValueDES("BillBankFTP", value, EXT_PAYMENT);
            }
            get
            {
                object o = this.getExtendedValueDES("BillBankFTP");
                return o == null ? "" : o.ToString();
            }
        }

        /// <summary>
        /// 簽核人設定(主任、副、監察、財務、職司、管理)
        /// </summary>
        public string[] SignNames
        {
            set
            {
                // Joined with commas, so a name that contains a comma comes back split in two.
                // Missing gives six built-in labels.
                this.setExtendedValue("SignNames", string.Join(",", value), EXT_SIGN);
            }
            get
            {
                object o = this.getExtendedValue("SignNames");
                return o == null ? new string[] { "主任_委員", "副主任_委員", "監察_委員", "財務_委員", "職司_委員", "管理_經手人" } : o.ToString().Split(',');
            }
        }
        /// <summary>
        /// 簽核設置(報修)
        /// </summary>
        /// <remarks>
        /// Absent = 0
        /// 管理人 = 1
        /// 副管理人 = 2
        /// 監察小組 = 3
        /// 財務委員 = 4
        /// 具備職司 = 5
        /// 總幹事 = 6
        /// </remarks>
        public int[] SignApplicationList
        {
            set
            {
                this.setExtendedValue("SignApplicationList", string.Join(",", value), EXT_SIGN);
            }
            get
            {
                // Missing and empty text both give an empty array; "1,3,6" gives [1,3,6], and a
                // non-numeric entry throws FormatException.
                object o = this.getExtendedValue("SignApplicationList");
                if (o == null)
                {
                    return new int[] { };
                }
                else
                {
                    string s = o.ToString();
                    if (s == "")
                    {
                        return new int[] {  };
                    }
                    else
                    {
                        return s.Split(',').Select(T => Convert.ToInt32(T)).ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// 簽核設置(違規)
        /// </summary>
        /// <remarks>
        /// Absent = 0
        /// 管理人 = 1
        /// 副管理人 = 2
        /// 監察小組 = 3
        /// 財務委員 = 4
        /// 具備職司 = 5
        /// 總幹事 = 6
        /// </remarks>
        public int[] SignCiationList
        {
            set
            {
                this.setExtendedValue("SignCiationList", string.Join(",", value), EXT_SIGN);
            }
            get
            {
                // Same comma-separated storage as SignApplicationList.
                object o = this.getExtendedValue("SignCiationList");
                if (o == null)
                {
                    return new int[] { };
                }
                else
                {
                    string s = o.ToString();
                    if (s == "")
                    {
                        return new int[] { };
                    }
                    else
                    {
                        return s.Split(',').Select(T => Convert.ToInt32(T)).ToArray();
                    }
                }
            }
        }
        /// <summary>
        /// 簽核設置(檢舉)
        /// </summary>
        /// <remarks>
        /// Absent = 0
        /// 管理人 = 1
        /// 副管理人 = 2
        /// 監察小組 = 3
        /// 財務委員 = 4
        /// 具備職司 = 5
        /// 總幹事 = 6
        /// </remarks>
        public int[] SignReportList
        {
            set
            {
                this.setExtendedValue("SignReportList", string.Join(",", value), EXT_SIGN);
            }
            get
            {
                // Same comma-separated storage as SignApplicationList.
                object o = this.getExtendedValue("SignReportList");
                if (o == null)
                {
                    return new int[] { };
                }
                else
                {
                    string s = o.ToString();
                    if (s == "")
                    {
                        return new int[] { };
                    }
                    else
                    {
                        return s.Split(',').Select(T => Convert.ToInt32(T)).ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// 簽核設置(公共基金收入)
        /// </summary>
        /// <remarks>
        /// Absent = 0
        /// 管理人 = 1
        /// 副管理人 = 2
        /// 監察小組 = 3
        /// 財務委員 = 4
        /// 具備職司 = 5
        /// 總幹事 = 6
        /// </remarks>
        public int[] SignMovableIncomeList
        {
            set
            {
                this.setExtendedValue("SignMovableIncomeList", string.Join(",", value), EXT_SIGN);
            }
            get
            {
                // Same comma-separated storage as SignApplicationList.
                object o = this.getExtendedValue("SignMovableIncomeList");
                if (o == null)
                {
                    return new int[] { };
                }
                else
                {
                    string s = o.ToString();
                    if (s == "")
                    {
                        return new int[] { };
                    }
                    else
                    {
                        return s.Split(',').Select(T => Convert.ToInt32(T)).ToArray();
                    }
                }
            }
        }
        #endregion

        #endregion

        /// <summary>
        /// Label table keyed by the PROFILE_ constants; initProfile replaces it on every load and
        /// GetProfile reads it.
        /// </summary>
        Dictionary<string, string> _profile = new Dictionary<string, string>();
        #region override Method

        public override void SetDR(DataRow dr)
        {
            Type type = this.GetType();
            // Private fields declared on base classes are not returned by this call, so only this
            // class's own instance fields take part.
            System.Reflection.FieldInfo[] fields = type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            // Each field whose name starts with "_db_" is filled from the column named by the
            // rest: _db_LatitudeE6 reads "LatitudeE6" and _db_UpdateTime reads "UpdateTime".
            // Renaming such a field changes its column, a missing column throws ArgumentException,
            // and a DBNull cell makes ChangeType throw. Every private instance field name needs at
            // least four characters, or Substring throws.
            foreach (var FI in fields.Where(FI => FI.Name.Substring(0, 4) == "_db_").Select(FI => new { FI = FI, columnName = FI.Name.Substring(4) }))
            {
                FI.FI.SetValue(this, Convert.ChangeType(dr[FI.columnName], FI.FI.FieldType));
            }

            System.Reflection.FieldInfo[] publicFields;
            // GetFields() also returns the public constants, which IsLiteral skips; any public
            // instance field would need a column of the same name.
            publicFields = type.GetFields();
            foreach (System.Reflection.FieldInfo FI in publicFields)
            {
                if (FI.IsLiteral) continue;
                FI.SetValue(this, Convert.ChangeType(dr[FI.Name], FI.FieldType));
            }
            // If the text does not parse, TryParse leaves _applications at the enum's default
            // value 0.
            Enum.TryParse(dr[COL_R_APPLICATIONS].ToString(), out _applications);

            this.IsLive = Convert.ToBoolean(dr[COL_X_ISLIVE]);
            // Keeps the encrypted text as loaded; RemoteConnString decrypts it on demand.
            _RemoteConnString = this._db_ConnString;
            this.AddToPool();
            // Runs last because the office-building check needs the GUID just loaded.
            this.initProfile();
        }
        /// <summary>
        /// 少做一次解密
        /// </summary>
        /// <param name="ie"></param>
        public override void SetDR(IElement ie)
        {
            Community dt = (Community)ie;

            // Copies every private instance field of the other Community by reference, including
            // the cached structure lists, lock objects, CommunityData and the change set, so both
            // instances then share those objects. The cast throws InvalidCastException when ie is
            // not a Community.
            System.Reflection.FieldInfo[] fields = dt.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            foreach (System.Reflection.FieldInfo FI in fields)
            {

                FI.SetValue(this, FI.GetValue(dt));
            }
            System.Reflection.FieldInfo[] publicFields;

            publicFields = dt.GetType().GetFields();
            foreach (System.Reflection.FieldInfo FI in publicFields)
                FI.SetValue(this, FI.GetValue(dt));

            this._RemoteConnString = dt.RemoteConnString;
            // The profile is rebuilt from the copied GUID.
            this.initProfile();
        }

        /// <summary>
        /// Reads 34 positional strings starting at offset. Indexes 0 to 32 follow the _ColumnNames
        /// order, with 3 and 4 holding connection strings already encrypted, but index 33 is a JSON
        /// list of ValueObj for CommunityData rather than IsLive; IsLive is set to true regardless.
        /// </summary>
        public void SetValues(List<String> values, int offset)
        {
            CommunityGUID = values[offset + 0];
            Name = values[offset + 1];
            Description = values[offset + 2];
            _db_ConnString = values[offset + 3];
            _RemoteConnString = values[offset + 3];
            _db_LocalConnString = values[offset + 4];
            AdministrativeRegion = values[offset + 5];
            Address = values[offset + 6];
            Telephone = values[offset + 7];
            Fax = values[offset + 8];
            SectorNumber = values[offset + 9];

            // Numbers and dates are parsed with Convert under the current culture; text that does
            // not parse throws before the later fields are set.
            BaseArea = Convert.ToDouble(values[offset + 10]);
            BuildingCount = Convert.ToInt32(values[offset + 11]);
            OngroundFloorCount = Convert.ToInt32(values[offset + 12]);
            UndergroundFloorCount = Convert.ToInt32(values[offset + 13]);
            ResidentCount = Convert.ToInt32(values[offset + 14]);
            CommonBasedArea = values[offset + 15];
            AgreeCommonBasedArea = values[offset + 16];
            AgreeSpecialBasedArea = values[offset + 17];

            ParkingLotCount = Convert.ToInt32(values[offset + 18]);
            MachineParkingLotCount = Convert.ToInt32(values[offset + 19]);
            BikeParkingLotCount = Convert.ToInt32(values[offset + 20]);
            ZipCode = values[offset + 21];
            Area = values[offset + 22];
            SerialNum = Convert.ToInt32(values[offset + 23]);
            UrlStr = values[offset + 24];
            UpdateTime = Convert.ToDateTime(values[offset + 25]);
            CreateTime = Convert.ToDateTime(values[offset + 26]);

            Applications = (ApplicationType)Convert.ToInt32(values[offset + 27]);
            Builder = values[offset + 28];

            _db_LatitudeE6 = Convert.ToInt32(values[offset + 29]);
            _db_LongitudeE6 = Convert.ToInt32(values[offset + 30]);
            _db_Direction360 = Convert.ToInt32(values[offset + 31]);
            _db_PrefWeb = values[offset + 32];

            try
            {
                // The central executor is optional here: if it cannot be created DBexe becomes
                // null and loading goes on.
                this.DBexe = Sytetro.Database.DbProvider.CentralDB.NewDbExe();
            }
            catch (Exception)
            {
                this.DBexe = null;
            }

            // Replaces any existing CommunityData with one wrapping the deserialized list.
            List<ValueObj> list = JsonConvert.DeserializeObject<List<ValueObj>>(values[offset + 33]);
            _communityData = new ExtendedData(this, list);
            IsLive = true;
            this.initProfile();
        }
        /// <summary>
        /// Builds a one-row table with one object column per entry in ColumnNames. Columns whose
        /// lower-cased name contains "time", i.e. UpdateTime and CreateTime, get the formatted text
        /// from Values parsed back into DateTime; the rest keep the Values entries as they are,
        /// including the encrypted connection strings.
        /// </summary>
        public DataTable GetDR()
        {
            DataTable dt = new DataTable();
            DataRow dr = dt.NewRow();
            for (int i = 0; i < ColumnNames.Length; i++)
            {
                dt.Columns.Add(new DataColumn(ColumnNames[i], typeof(object)));
                if (ColumnNames[i].ToLower().IndexOf("time") > -1)
                {
                    dr[ColumnNames[i]] = Convert.ToDateTime(Values[i]);
                }
                else
                {
                    dr[ColumnNames[i]] = Values[i];
                }
            }
            dt.Rows.Add(dr);

            return dt;
        }

        /// <summary>
        /// 元件名稱
        /// </summary>
        public override string ElementTitle
        {
            // Uses Name, so a community that is not live carries the suffix in its title.
            get { return this.Name; }
        }
        /// <summary>
        /// 元件類型
        /// </summary>
        public override string ElementType
        {
            get { return this.ToString(); }
        }
        /// <summary>
        /// 資料庫資料表名稱
        /// </summary>
        public override string TableName
        {
            get { return Community.TABLE_NAME; }
        }
        public const string TABLE_NAME = "Community";
        public string[] GetColumnNames
        {
            get { return ColumnNames; }
        }
        /// <summary>
        /// The 34 columns in the order that Values produces and GetDateRow expects; the arrays are
        /// matched by index, so entries are added or moved in both together.
        /// </summary>
        private static String[] _ColumnNames
        {
            get
            {
                String[] names;
                names = new String[]{ 
                    COL_0_COMMUNITY_GUID,
                    COL_1_NAME,
                    COL_2_DESCRIPTION,
                    COL_3_CONNSTRING,
                    COL_4_LOCAL_CONNSTRING,
                    COL_5_ADMINISTRATIVE_REGION,
                    COL_6_ADDRESS,
                    COL_7_TELEPHONE,
                    COL_8_FAX,
                    COL_9_SECTOR_NUMBER,
                    COL_A_BASEAREA,
                    COL_B_BUILDIN_GCOUNT,
                    COL_C_ONGROUND_FLOOR_COUNT,
                    COL_D_UNDERGROUND_FLOOR_COUNT,
                    COL_E_RESIDENT_COUNT,
                    COL_F_COMMON_BASED_AREA,
                    COL_G_AGREE_COMMON_BASED_AREA,
                    COL_H_AGREE_SPECIAL_BASED_AREA,
                    COL_I_PARKINGLOT_COUNT,
                    COL_J_MACHINE_PARKINGLOT_COUNT,
                    COL_K_BIKE_PARKINGLOT_COUNT,
                    COL_L_ZIP_CODE,
                    COL_M_AREA,
                    COL_N_SERIAL_NUM,
                    COL_O_URL_STR,
                    COL_P_UPDATE_TIME,
                    COL_Q_CREATE_TIME,
                    COL_R_APPLICATIONS,
                    COL_S_BUILDER,
                    COL_T_LATITUDE_E6,
                    COL_U_LONGITUDE_E6,
                    COL_V_DIRECTION_360,
                    COL_W_PREF_WEB,
                    COL_X_ISLIVE
                };
                return names;
            }
        }
        protected override String[] ColumnNames
        {
            get { return _ColumnNames; }
        }
        public object[] GetValues
        {
            get { return Values; }
        }
        protected override object[] Values
        {
            get
            {
                // Uses _db_Name rather than Name to keep the suffix out, the ciphertext of both
                // connection strings, times as "yyyy/MM/dd HH:mm:ss" text and IsLive as "True" or
                // "False".
                object[] objects = {
                    CommunityGUID,
                    _db_Name,
                    Description,
                    _db_ConnString,
                    _db_LocalConnString,
                    AdministrativeRegion,
                    Address,
                    Telephone,
                    Fax,
                    SectorNumber,
                    BaseArea,
                    BuildingCount,
                    OngroundFloorCount,
                    UndergroundFloorCount,
                    ResidentCount,
                    CommonBasedArea,
                    AgreeCommonBasedArea,
                    AgreeSpecialBasedArea,
                    ParkingLotCount,
                    MachineParkingLotCount,
                    BikeParkingLotCount,
                    ZipCode,
                    Area,
                    SerialNum,
                    UrlStr,
                    UpdateTime.ToString("yyyy/MM/dd HH:mm:ss"),
                    CreateTime.ToString("yyyy/MM/dd HH:mm:ss"),
                    Applications,
                    Builder,
                    _db_LatitudeE6,
                    _db_LongitudeE6,
                    _db_Direction360,
                    _db_PrefWeb,
                    IsLive.ToString()
                };
                return objects;
            }
        }

        /// <summary>
        /// Extended data is written before the row; if that step throws, the row is not inserted.
        /// </summary>
        public override void AddToDB()
        {
            this.CommunityData.AddToDB();
            base.AddToDB();
        }
        public override void DeleteToDB()
        {
            // Extended data is deleted before the row; if that step throws, the row stays.
            this.CommunityData.DeleteToDB();
            base.DeleteToDB();
        }
        #endregion

        #region Connect string codec
        private string encode(string EnString)
        {
            // Keys encryption on ElementGUID while decode uses CommunityGUID; both give the same
            // value.
            return EecodeConnString(this.ElementGUID, EnString);
        }
        public string decode(string DeString)
        {
            string b = DecodeConnString(CommunityGUID, DeString);
            return b;
        }
        /// <summary>
        /// The DES key is the first 8 characters of the GUID and the IV the last 8, taken as ASCII
        /// so each is 8 bytes: for "0123abcd-0000-0000-0000-0123456789ab" the key is "0123abcd" and
        /// the IV "456789ab". A GUID shorter than 8 characters uses fixed fallback strings. The
        /// provider's default CBC mode with PKCS7 padding applies, and the ciphertext is returned
        /// as base64.
        /// </summary>
        public static string EecodeConnString(string guid, string src)
        {
            string keyStr = guid.Length >= 8 ? guid.Substring(0, 8) : "KEYPH__K";
            string ivStr = guid.Length >= 8 ? guid.Substring(guid.Length - 8) : "KEYPH__I";
            byte[] key = System.Text.Encoding.ASCII.GetBytes(keyStr);
            byte[] IV = System.Text.Encoding.ASCII.GetBytes(ivStr);
            byte[] inputByteArray = System.Text.Encoding.UTF8.GetBytes(src);
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            ICryptoTransform transform = des.CreateEncryptor(key, IV);
            byte[] result = transform.TransformFinalBlock(inputByteArray, 0, inputByteArray.Length);
            return Convert.ToBase64String(result);
        }
        public static string DecodeConnString(string guid, string src)
        {
            // Null or empty input gives an empty string without touching the key. Otherwise the
            // text must be base64 produced with the same GUID; ciphertext from another GUID
            // typically fails in TransformFinalBlock.
            if (!string.IsNullOrEmpty(src))
            {
                string keyStr = guid.Length >= 8 ? guid.Substring(0, 8) : "KEYPH__K";
                string ivStr = guid.Length >= 8 ? guid.Substring(guid.Length - 8) : "KEYPH__I";
                byte[] key = System.Text.Encoding.ASCII.GetBytes(keyStr);
                byte[] IV = System.Text.Encoding.ASCII.GetBytes(ivStr);
                byte[] inputByteArray = Convert.FromBase64String(src);
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                ICryptoTransform transform = des.CreateDecryptor(key, IV);
                byte[] result = transform.TransformFinalBlock(inputByteArray, 0, inputByteArray.Length);
                return System.Text.Encoding.UTF8.GetString(result);
            }
            else
                return "";
        }
        #endregion

        #region Static query
        public static int GetNextSerialNum(Community community, IDBExe dbexe)
        {
            return GetNextSerialNum(community.ZipCode, dbexe);
        }
        /// <summary>
        /// Loads every community row with this zip code, live or not, and returns the highest
        /// SerialNum plus one: serials 0, 1 and 4 give 5. With no rows Max throws, and that
        /// exception and any database error are swallowed, so the result is 0. Each row becomes a
        /// full Community through the DataRow constructor.
        /// </summary>
        public static int GetNextSerialNum(string ZipCode, IDBExe dbexe)
        {
            int serialNum = 0;
            try
            {
                DataTable dt = dbexe.GetDataTable(TABLE_NAME, new string[] { COL_L_ZIP_CODE }, new string[] { ZipCode });
                List<Community> list = new List<Community>();
                foreach (DataRow dr in dt.Rows)
                {
                    list.Add(new Community(dr, dbexe));
                }
                serialNum = list.Max(x => x.SerialNum);
                serialNum++;
            }
            catch
            {
            }
            return serialNum;
        }
        public static Community GetCommunityByCode(string Code, IDBExe dbexe)
        {
            return GetCommunityByApartmentCode(Code, dbexe);
        }
        public static Community GetCommunityByApartmentCode(string ApartmentCode, IDBExe dbexe)
        {
            // Area is the shortest run of word characters that still leaves three zip digits and
            // three serial digits after it, and the remainder is ignored: "TPE100007A12" gives
            // area "TPE", zip "100" and sn "007".
            Regex regex = new Regex("(?<area>\\w+?)(?<zip>\\d{3})(?<sn>\\d{3}).*");
            Match match = regex.Match(ApartmentCode);
            string area = match.Groups["area"].Value;
            string zip = match.Groups["zip"].Value;
            string sn = match.Groups["sn"].Value;
            // Leading zeros are stripped so sn matches the integer SerialNum as text: "007" gives
            // "7" and "000" gives "0". A code that does not match leaves all groups empty, so the
            // query runs with empty area and zip and sn "0".
            sn = sn.TrimStart('0');
            if (string.IsNullOrEmpty(sn))
                sn = "0";
            // Only live communities match, and when several rows match the first one is used.
            DataTable dt = dbexe.GetDataTable(TABLE_NAME,
                new string[] { COL_M_AREA, COL_L_ZIP_CODE, COL_N_SERIAL_NUM, COL_X_ISLIVE },
                new string[] { area, zip, sn, "1" });
            if (dt.Rows.Count > 0)
            {
                return new Community(dt.Rows[0], dbexe);
            }
            else
                return null;
        }
        /// <summary>
        /// Filters live communities by area and zip code. Without an area both filters are dropped
        /// even when a zip is given; with an area but no zip only the area filters.
        /// </summary>
        public static Community[] QueryCommunitys(string areaCode, string zipCode, IDBExe dbexe)
        {
            DataTable dt;
            if (string.IsNullOrEmpty(areaCode))
            {
                dt = dbexe.GetDataTable(TABLE_NAME, new string[] { COL_X_ISLIVE }, new string[] { "1" }, new string[] { COL_L_ZIP_CODE });
            }
            else if (string.IsNullOrEmpty(zipCode))
            {
                dt = dbexe.GetDataTable(TABLE_NAME, new string[] { COL_M_AREA, COL_X_ISLIVE }, new string[] { areaCode, "1" }, new string[] { COL_L_ZIP_CODE });
            }
            else
            {
                dt = dbexe.GetDataTable(TABLE_NAME, new string[] { COL_M_AREA, COL_L_ZIP_CODE, COL_X_ISLIVE }, new string[] { areaCode, zipCode, "1" }, new string[] { COL_L_ZIP_CODE });
            }
            List<Community> list = new List<Community>();
            foreach (DataRow dr in dt.Rows)
            {
                list.Add(new Community(dr, dbexe));
            }
            return list.ToArray();
        }
        /// <summary>
        /// Requires exactly one value per entry in _ColumnNames and throws otherwise. Columns get
        /// the default string type, so values are stored as text, and the row comes from NewRow
        /// without being added to its table.
        /// </summary>
        public static DataRow GetDateRow(object[] Values)
        {
            try
            {
                if (!(Values.Length == _ColumnNames.Length))
                {
                    throw new Exception("Values have error.");
                }
                DataTable dt = new DataTable();
                DataRow dr = dt.NewRow();
                for (int i = 0; i < _ColumnNames.Length; i++)
                {
                    dt.Columns.Add(new DataColumn(_ColumnNames[i]));
                    dr[_ColumnNames[i]] = Values[i];
                }
                return dr;
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region Request key
        public static string GetRequestKey(IDBExe dbexe, string CommunityGUID)
        {
            // Returns the first key of kind 40 for this community whose DeadLine is still ahead on
            // the database clock; otherwise it creates one with no end date, which yields null if
            // creation fails.
            DataTable dt = dbexe.GetDataTable("SELECT top 1 RequestKey FROM UserRequestKey where Param = 40 and DeadLine > getDate() and CommunityGUID='" + SqlText(CommunityGUID) + "'");
            if (dt.Rows.Count > 0)
            {
                return dt.Rows[0][0].ToString();
            }
            else
            {
                return AddCommunityRequestKey(dbexe, CommunityGUID);
            }
        }
        /// <summary>
        /// Without a deadline the key gets DateTime.MaxValue, stored as its yyyy/MM/dd text. The
        /// row has an empty UserGUID and Value, and any failure returns null instead of throwing.
        /// </summary>
        public static string AddCommunityRequestKey(IDBExe dbexe, string CommunityGUID, DateTime? Deadline = null)
        {
            try
            {
                DateTime deadline = DateTime.MaxValue;
                if (Deadline.HasValue)
                {
                    deadline = Deadline.Value;
                }
                string requestKey = GenerateRequestKey(dbexe);
                dbexe.Insert("UserRequestKey",
                    new string[] { "RequestKey", "UserGUID", COL_Q_CREATE_TIME, "Param", "Value", COL_0_COMMUNITY_GUID, "DeadLine" },
                    new object[] { requestKey, "", DateTime.Now.ToString("yyyy/MM/dd"), 40, "", CommunityGUID, deadline.ToString("yyyy/MM/dd") });
                return requestKey;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Joins two random numbers, each padded to six digits, into a 12-character key: 42 and
        /// 123456 give "000042123456". If that key already exists in UserRequestKey it draws again
        /// through recursion.
        /// </summary>
        private static string GenerateRequestKey(IDBExe dbexe)
        {
            string requestKey = NextSecureNumber(999999).ToString("D6") + NextSecureNumber(999999).ToString("D6");
            DataRow dr = dbexe.QuerySingleDataRow("UserRequestKey", new string[] { "RequestKey" }, new object[] { requestKey });
            if (dr != null)
            {
                return GenerateRequestKey(dbexe);
            }
            else
            {
                return requestKey;
            }
        }
        /// <summary>
        /// Reads four bytes from the system cryptographic generator as an unsigned integer and
        /// reduces it modulo maxValue, so the result lies in 0 to maxValue − 1; with 999999 the
        /// largest result is 999998. maxValue must be positive, since 0 makes the modulo divide by
        /// zero.
        /// </summary>
        private static int NextSecureNumber(int maxValue)
        {
            byte[] buffer = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer);
            }
            return (int)(BitConverter.ToUInt32(buffer, 0) % (uint)maxValue);
        }
        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal; null stays
        /// null.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        #endregion

        #region Profile
        /// <summary>
        /// Looks up a label by one of the PROFILE_ keys; before initProfile has run, or for any
        /// other key, the default is returned.
        /// </summary>
        public string GetProfile(string key, string defaultValue = null)
        {
            if (_profile.ContainsKey(key))
            {
                return _profile[key];
            }
            else
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// Rebuilds the label table and sets Mode from ModeUtility's office-building check on the
        /// current GUID. Both branches add the same eleven keys, so GetProfile finds each key in
        /// either mode.
        /// </summary>
        private void initProfile()
        {
            _profile = new Dictionary<string, string>();
            if (this.isOfficeBuilding())
            {
                this.Mode = MODE_BUSINESS;
                _profile.Add(PROFILE_ORG, "商辦");
                _profile.Add(PROFILE_BUILDING, "大樓");
                _profile.Add(PROFILE_FLOOR, "樓");
                _profile.Add(PROFILE_NUMBER, "單位");
                _profile.Add(PROFILE_GUARD, "秘書");
                _profile.Add(PROFILE_MANAGER, "秘書");
                _profile.Add(PROFILE_COMMISSAR, "秘書");
                _profile.Add(PROFILE_APART, "單位");
                _profile.Add(PROFILE_RESIDENT, "成員");
                _profile.Add(PROFILE_CARD_RESIDENT, "識別卡");
                _profile.Add(PROFILE_CARD_GUARD, "值勤卡");
            }
            else
            {
                this.Mode = MODE_LIVING;
                _profile.Add(PROFILE_ORG, "社區");
                _profile.Add(PROFILE_BUILDING, "棟");
                _profile.Add(PROFILE_FLOOR, "樓");
                _profile.Add(PROFILE_NUMBER, "號");
                _profile.Add(PROFILE_GUARD, "警衛");
                _profile.Add(PROFILE_MANAGER, "總幹事");
                _profile.Add(PROFILE_COMMISSAR, "管委會");
                _profile.Add(PROFILE_APART, "戶");
                _profile.Add(PROFILE_RESIDENT, "住戶");
                _profile.Add(PROFILE_CARD_RESIDENT, "住戶卡");
                _profile.Add(PROFILE_CARD_GUARD, "警衛卡");
            }
        }
        /// <summary>
        /// Static form for callers that only have a GUID; both forms delegate to ModeUtility.
        /// </summary>
        public static bool isOfficeBuilding(string communityGuid)
        {
            return ModeUtility.isOfficeBuilding(communityGuid);
        }
        public bool isOfficeBuilding()
        {
            return ModeUtility.isOfficeBuilding(CommunityGUID);
        }

        /// <summary>
        /// Keys of the label table; initProfile supplies the label text for each mode.
        /// </summary>
        public const string PROFILE_ORG = "org";
        public const string PROFILE_BUILDING = "building";
        public const string PROFILE_FLOOR = "floor";
        public const string PROFILE_NUMBER = "number";
        public const string PROFILE_GUARD = "guard";
        public const string PROFILE_MANAGER = "manager";
        public const string PROFILE_COMMISSAR = "commissar";
        public const string PROFILE_APART = "apart";
        public const string PROFILE_RESIDENT = "resident";
        public const string PROFILE_CARD_RESIDENT = "card.resident";
        public const string PROFILE_CARD_GUARD = "card.guard";
        #endregion

        #region ColumnName
        /// <summary>
        /// Column names of the Community table; SetDR(DataRow) relies on each _db_ field's name
        /// suffix matching one of these.
        /// </summary>
        public const string COL_0_COMMUNITY_GUID = "CommunityGUID";
        public const string COL_1_NAME = "Name";
        public const string COL_2_DESCRIPTION = "Description";
        public const string COL_3_CONNSTRING = "ConnString";
        public const string COL_4_LOCAL_CONNSTRING = "LocalConnString";
        public const string COL_5_ADMINISTRATIVE_REGION = "AdministrativeRegion";
        public const string COL_6_ADDRESS = "Address";
        public const string COL_7_TELEPHONE = "Telephone";
        public const string COL_8_FAX = "Fax";
        public const string COL_9_SECTOR_NUMBER = "SectorNumber";
        public const string COL_A_BASEAREA = "BaseArea";
        public const string COL_B_BUILDIN_GCOUNT = "BuildingCount";
        public const string COL_C_ONGROUND_FLOOR_COUNT = "OngroundFloorCount";
        public const string COL_D_UNDERGROUND_FLOOR_COUNT = "UndergroundFloorCount";
        public const string COL_E_RESIDENT_COUNT = "ResidentCount";
        public const string COL_F_COMMON_BASED_AREA = "CommonBasedArea";
        public const string COL_G_AGREE_COMMON_BASED_AREA = "AgreeCommonBasedArea";
        public const string COL_H_AGREE_SPECIAL_BASED_AREA = "AgreeSpecialBasedArea";
        public const string COL_I_PARKINGLOT_COUNT = "ParkingLotCount";
        public const string COL_J_MACHINE_PARKINGLOT_COUNT = "MachineParkingLotCount";
        public const string COL_K_BIKE_PARKINGLOT_COUNT = "BikeParkingLotCount";
        public const string COL_L_ZIP_CODE = "ZipCode";
        public const string COL_M_AREA = "Area";
        public const string COL_N_SERIAL_NUM = "SerialNum";
        public const string COL_O_URL_STR = "UrlStr";
        public const string COL_P_UPDATE_TIME = "UpdateTime";
        public const string COL_Q_CREATE_TIME = "CreateTime";
        /// <summary>
        /// 功能選項
        /// </summary>
        public const string COL_R_APPLICATIONS = "Applications";
        public const string COL_S_BUILDER = "Builder";
        public const string COL_T_LATITUDE_E6 = "LatitudeE6";
        public const string COL_U_LONGITUDE_E6 = "LongitudeE6";
        public const string COL_V_DIRECTION_360 = "Direction360";
        public const string COL_W_PREF_WEB = "PrefWeb";
        public const string COL_Y_Agents = "Agents";
        /// <summary>
        /// Read directly by SetDR(DataRow) and used with "1" as a filter in the static queries.
        /// </summary>
        public const string COL_X_ISLIVE = "IsLive";

        #endregion

        #region Extend info


        /// <summary>
        /// ExtendedData category names: setters stage values under one of these and the Update
        /// methods write one category each; EXT_PARKING and EXT2_PARKING double as value type
        /// names.
        /// </summary>
        const string EXT_CHARGE = "Charge";
        const string EXT_CENTER = "CenterSetting";
        const string EXT_COMMISSAR = "Commissar";
        const string EXT_COPARTNER = "Copartner";
        const string EXT_PARKING = "ParkingAreaCategory";
        const string EXT2_PARKING = "ParkingAreaFeature";
        const string EXT_PAYMENT = "PayingNoticeBarcodeInfo";
        const string EXT_SIGN = "SignList";
        const string EXT_DOCUMENTMANAGEMENT = "DocumentManagement";
        const string EXT_IDTYPE = "IDType";
        const string EXT_PACKAGETYPE = "PackageType";
        const string EXT_GUESTTYPE = "GuestType";
        const string EXT_MAILTYPE = "MailType";
        const string EXT_SocialLink = "SocialLink";
        const string EXT_SuspensionNotice = "SuspensionNotice";


        #endregion
        private double _db_BaseArea;
        private ApplicationType _applications;

        /// <summary>
        /// Lazy caches for the structure lists, filled on the first read of each property;
        /// SetDR(IElement) replaces them with another instance's caches.
        /// </summary>
        private Space[] _Spaces;
        private Structure[] _Structures;
        private Building[] _Buildings;
        private Floor[] _Floors;
        private Apartment[] _Apartments;
        /// <summary>
        /// Lazy enum caches built against the community database.
        /// </summary>
        private MailType _MailType;
        private MailSource _MailSource;
        private GuestTypeEnumer _GuestType;
        private IDTypeEnumer _IDType;

        private string _db_Name = "";
        private string _db_Description = "";
        private string _db_ConnString = "";
        private string _db_LocalConnString = "";
        /// <summary>
        /// Encrypted connection string as loaded by SetDR or SetValues; the ConnString setter does
        /// not change it.
        /// </summary>
        private string _RemoteConnString = "";
        private string _db_UrlStr = "";
        private string _db_AdministrativeRegion = "";
        private string _db_Address = "";
        private string _db_Telephone = "";
        private string _db_Fax = "";
        private string _db_PrefWeb = "";
        private int _db_BuildingCount = 0;

        private int _db_OngroundFloorCount = 0;
        private int _db_UndergroundFloorCount = 0;
        private int _db_ResidentCount = 0;
        private string _db_CommonBasedArea = "";
        private string _db_AgreeCommonBasedArea = "";
        private string _db_AgreeSpecialBasedArea = "";

        private int _db_ParkingLotCount = 0;
        private int _db_MachineParkingLotCount = 0;
        private int _db_BikeParkingLotCount = 0;

        private string _db_Builder = "";
        private int _db_LatitudeE6 = 0;
        private int _db_LongitudeE6 = 0;
        private int _db_Direction360 = 0;

        private string _db_ZipCode = "";
        private string _db_Area = "";
        private int _db_SerialNum = 0;
        private string _db_SectorNumber = "";

        /// <summary>
        /// Cached cycle objects, null until first read or set.
        /// </summary>
        private Sytetro.welneTiaCore.PeriodCycleUtility.MonthCycle _billCycle = null;
        private Sytetro.welneTiaCore.PeriodCycleUtility.MonthCycle _tokenCycle = null;
        /// <summary>
        /// -1 marks the deadline pair as not yet loaded; initialBillDeadline fills both fields on
        /// first use.
        /// </summary>
        private int _billDeadlineMonth = -1;
        private int _billDeadlineDay = 0;


        /// <summary>
        /// Shared by Apartments and CacheApartment so the list and _apartmentMap are built
        /// together.
        /// </summary>
        private object _ApartmentsLock = new object();


        /// <summary>
        /// New instances start with their construction time; SetDR(DataRow) overwrites it from the
        /// UpdateTime column.
        /// </summary>
        private DateTime _db_UpdateTime = DateTime.Now;

        public class TimedCycle
        {
            public TimedCycle()
            {
            }

            private class TimedNode
            {
                public TimedNode prev;
                public TimedNode next;

                public TimedNode()
                {
                }
            }
        }
    }
}
