/*
 * Models visitor records in the Guest table, plus a parking-fee record stored next to each
 * visitor. Guest loads from a DataRow through reflection and a few explicit column mappings. It
 * resolves the related apartment, resident, staff user, card and images from stored GUIDs only
 * when they are first read, and it writes back through the ColumnNames/Values pair, whose entries
 * match by position. StartVisit opens a visit by saving an optional photo, inserting the row and
 * logging registration; FinishVisit closes it by setting LeaveTime, updating the row and logging
 * the unregistration. Static helpers build SQL that lists or counts guests still visiting
 * (LeaveTime NULL) or entered in a time window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Data;
using System.IO;

using CALLANO.DBStructure;
using CALLANO.Data.ElementStructure;
using CALLANO.Data.ImmovableCore;
using CALLANO.Data.UserCore;
using CALLANO.Data.CardCore;
using CALLANO.Data.ImageDataCore;
using Sytetro.Data.LogCore;

namespace CALLANO.Data.GuestCore
{
    /// <summary>
    /// Parking data packed into the base Vals field as a JSON string array [fee, annotation,
    /// handler GUID]. Each getter reads one position, and each setter rebuilds the whole array from
    /// the new value plus the other two current values.
    /// </summary>
    public class ParkingExtendedData:GuestExtendedData
    {
        public ParkingExtendedData(IDBExe DBExe, string GUID,string Handler)
            : base(DBExe, GUID)
        {
            // The type is part of the key that UpdateToDB and DeleteToDB match on, so it must be
            // ParkingFee before the record is saved.
            this.DataType = GuestExtendedDataType.ParkingFee;
            // This setter writes Vals for the first time. While Vals is still not a three-element
            // array, Fee reads -1 and Annotation reads "", so Vals becomes ["-1", "", Handler].
            this.HandlerGUID = Handler;
        }
        /// <summary>
        /// The base constructor loads GuestGUID, Type, Vals and UpdateTime from the row, and the
        /// type is then forced to ParkingFee whatever the stored value was.
        /// </summary>
        public ParkingExtendedData(DataRow DR, IDBExe DBExe)
            : base(DR, DBExe)
        {
            this.DataType = GuestExtendedDataType.ParkingFee;
        }

        public double Fee
        {
            get
            {
                // Anything other than a three-element array, including an empty or unset Vals,
                // reads as the sentinel -1.
                if (ValArray != null && ValArray.Length == 3) return double.Parse(ValArray[0]);
                else return -1;
            }
            set
            {
                // Setting Fee on a record without a three-element array stores an empty annotation
                // and an empty handler alongside the new fee.
                string[] tmp = new string[] { value.ToString(), this.Annotation, HandlerGUID };
                Vals = Newtonsoft.Json.JsonConvert.SerializeObject(tmp);
            }
        }
        public string Annotation
        {
            get
            {
                if (ValArray != null && ValArray.Length == 3) return ValArray[1];
                    else return "";
            }
            set
            {
                // Fee is read back as text here, so an unset record stores "-1" in the fee
                // position when only the annotation is assigned.
                string[] tmp = new string[] { this.Fee.ToString(), value, HandlerGUID };
                Vals = Newtonsoft.Json.JsonConvert.SerializeObject(tmp);
            }
        }
        public string HandlerGUID
        {
            get
            {
                if (ValArray != null && ValArray.Length == 3) return ValArray[2];
                else return "";
            }
            set
            {
                // Uses the same rebuild order as the other setters: fee, annotation, then the new
                // handler.
                string[] tmp = new string[] { this.Fee.ToString(), this.Annotation, value };
                Vals = Newtonsoft.Json.JsonConvert.SerializeObject(tmp);
            }
        }

        /// <summary>
        /// Wraps a generic extended-data row as a parking record and returns null for null input.
        /// Callers get a new object, so edits to the result do not touch the source.
        /// </summary>
        public static ParkingExtendedData TransFromGuestExtendedData(GuestExtendedData GuestData, IDBExe DBExe)
        {
            if (GuestData == null) return null;
            // With an empty handler, the constructor writes a placeholder Vals of ["-1", "", ""],
            // which the copied Vals below replaces.
            ParkingExtendedData newdata = new ParkingExtendedData(DBExe, GuestData.GuestGUID, "");
            newdata.GuestGUID = GuestData.GuestGUID;
            newdata.Vals = GuestData.Vals;
            newdata.UpdateTime = GuestData.UpdateTime;
            // Copying the source's type replaces the ParkingFee tag that the constructor set.
            newdata.DataType = GuestData.DataType;
            return newdata;
        }
    }

    /// <summary>
    /// One visit. It holds the visitor's identity, the apartment and resident visited, the card
    /// issued, the entry and exit times, the photos, and the staff user who registered it.
    /// </summary>
    public class Guest : AElement
    {
        /// <summary>
        /// File extension for photos written to disk by StartVisit and FinishVisit.
        /// </summary>
        private static readonly string PicExName = ".jpg";
        /// <summary>
        /// Each public field here is filled by SetDR(DataRow) from a column of the same name, so
        /// adding or renaming a public field needs a matching column in every row passed to SetDR.
        /// </summary>
        public int GuestNum = 0;

        public string GuestName = "";
        public string GuestPhone = "";
        public DateTime EnterTime = DateTime.Now;
        public string VisitApartmentGUID = "";
        public string GuestMemo = "";

        public string RegisterUserGUID = "";
        private string _guestIDNumber;
        public string CarNumber = "";
        private User _visitResident = null;
        private int _guestType = 0;
        /// <summary>
        /// 0:不知道，1：身份证，3：学生证，4：教师证，5:工作证
        /// </summary>
        private int _GuestIDType;
        private Card _Card = null;
        public string RegisterImageGUID = "";
        public string UnregisterImageGUID = "";

        private Apartment _visitApartment = null;


        //访问住户可以为GUID为空，因此尝试使用User(GUID)时其GUID会抛出异常
        private User _registerUser = null;
        /// <summary>
        /// Persisted as VisitResidentGUID. VisitResident treats "" and "other" as placeholders
        /// rather than database keys.
        /// </summary>
        private string _visitResidentGUID = "";
        /// <summary>
        /// A null value means the guest is still on site. The visiting queries test for LeaveTime
        /// IS NULL.
        /// </summary>
        private DateTime? _LeaveTime = null;
        /// <summary>
        /// Null until SetDR or the GuestCard setter runs. An empty string means no card, and
        /// GuestCard only loads a non-empty value.
        /// </summary>
        private string _CardGUID = null;
        private ImageData _registerImage;
        private ImageData _unregisterImage;
        /// <summary>
        /// The extended-data cache is created in the constructor body, after the base constructor
        /// has run, so every instance starts with an empty cache.
        /// </summary>
        public Guest(IDBExe dbexe) : base(dbexe){this._extendedData = new Dictionary<GuestExtendedDataType, GuestExtendedData>();}
        public Guest(string GuestGUID, IDBExe dbexe) : base(GuestGUID, dbexe) { this._extendedData = new Dictionary<GuestExtendedDataType, GuestExtendedData>(); }
        public Guest(DataRow dr, IDBExe dbexe) : base(dr, dbexe) { this._extendedData = new Dictionary<GuestExtendedDataType, GuestExtendedData>(); }

        public string GuestGUID
        {
            get { return this.ElementGUID; }
            set { this.ElementGUID = value; }
        }
        public string GuestIDNumber
        {
            get { return this._guestIDNumber; }
            set { this._guestIDNumber = value; }
        }

        /// <summary>
        /// Loads the apartment from VisitApartmentGUID on first read and caches it. An empty GUID
        /// gives null and is checked again on the next read. The setter keeps VisitApartmentGUID in
        /// step, and null clears it to "".
        /// </summary>
        public Apartment VisitApartment
        {
            get
            {
                if (_visitApartment == null)
                {
                    if (string.IsNullOrEmpty(this.VisitApartmentGUID))
                    {
                        _visitApartment = null;
                    }
                    else
                    {
                        _visitApartment = new Apartment(this.VisitApartmentGUID, this.DBexe);
                    }
                }
                // Changing VisitApartmentGUID directly after a load does not refresh this cached
                // object.
                return _visitApartment;
            }
            set
            {
                this._visitApartment = value;
                if (_visitApartment != null)
                {
                    VisitApartmentGUID = _visitApartment.ApartmentGUID;
                }
                else
                {
                    VisitApartmentGUID = "";
                }
            }
        }
        /// <summary>
        /// Resolves the visited resident from _visitResidentGUID. "" gives an empty placeholder
        /// User, "other" gives a placeholder with a fixed LastName, and any other value is loaded
        /// from the database. Even after the setter stores null, a later read falls to the "" case,
        /// so this getter always returns a User object.
        /// </summary>
        public User VisitResident
        {
            get
            {
                if (this._visitResident == null)
                {
                    switch (this._visitResidentGUID)
                    {
                        case "":
                            this._visitResident = new User("");
                            break;
                        case "other":
                            this._visitResident = new User("other");
                            this._visitResident.LastName = "其他";
                            break;
                        default:
                            // A GUID that cannot be loaded falls back to an empty placeholder
                            // instead of throwing out of the getter.
                            try
                            {
                                this._visitResident = new User(this._visitResidentGUID, this.DBexe);
                            }
                            catch
                            {
                                this._visitResident = new User("");
                            }
                            break;
                    }
                }
                return this._visitResident;
            }
            set
            {
                this._visitResident = value;
                if (this._visitResident != null)
                {
                    // The persisted VisitResidentGUID comes from the assigned user, so assigning a
                    // user also changes what Values writes.
                    this._visitResidentGUID = this._visitResident.UserGUID;
                }
                else
                {
                    this._visitResidentGUID = "";
                }
            }
        }
        /// <summary>
        /// Loaded from RegisterUserGUID on first read only when that GUID is non-empty; otherwise
        /// the cached value, null at first, is returned.
        /// </summary>
        public User RegisterUser
        {
            get
            {
                if (!String.IsNullOrEmpty(this.RegisterUserGUID))
                {
                    if (this._registerUser == null)
                    {
                        this._registerUser = new User(this.RegisterUserGUID, this.DBexe);
                    }
                }
                return _registerUser;
            }
            // The setter only replaces the cached object and leaves RegisterUserGUID, and so the
            // stored column, unchanged.
            set { this._registerUser = value; }
        }

        public User UnRegisterUser
        {
            get
            {
                // A guest still on site has no checkout user.
                if (!LeaveTime.HasValue) return null;

                // The user is taken from the GusetUnregister log entries for this guest, which
                // FinishVisit writes. The log is queried on every read, and the first entry
                // returned is used.
                Log[] CheckOutLog = Log.GetTargetEvents(this, LogEvent.GusetUnregister, this.DBexe);
                if (CheckOutLog.Length > 0)
                    return new User(CheckOutLog[0].UserGUID, this.DBexe);
                return null;
            }
        }

        public DateTime? LeaveTime
        {
            get { return _LeaveTime; }
            set { _LeaveTime = value; }
        }
        public Card GuestCard
        {
            get
            {
                if (_CardGUID != null)
                {
                    if (this._Card == null)
                    {
                        // The Card is loaded from the stored GUID and cached only when that GUID
                        // is non-empty.
                        this._Card = String.IsNullOrEmpty(this._CardGUID) ? null : getElement<Card>(this._CardGUID, this.DBexe);
                    }
                }
                return this._Card;
            }
            set
            {
                this._Card = value;
                // Storing the card's GUID here is what Values persists as CardGUID.
                this._CardGUID = this._Card.CardGUID;

            }
        }
        /// <summary>
        /// Raw stored card GUID: null before loading, "" when the row had no card.
        /// </summary>
        public string GetCardGUID
        {
            get { return this._CardGUID; }
        }

        /// <summary>
        /// 0:不知道，1：身份证，3：学生证，4：教师证，5:工作证
        /// </summary>
        public int GuestIDType
        {
            get { return _GuestIDType; }
            set { _GuestIDType = value; }
        }
        /// <summary>
        /// 0:外来访客  1:IC卡
        /// </summary>
        public int GuestType
        {
            get { return _guestType; }
            set { _guestType = value; }
        }

        public ImageData RegisterImage
        {
            get
            {
                // No image GUID means no registration photo, so null is returned without a query.
                if (string.IsNullOrEmpty(RegisterImageGUID)) return null;
                else
                {
                    if (this._registerImage == null)
                    {
                        // Loaded once and reused on later reads.
                        this._registerImage = new ImageData(RegisterImageGUID, this.DBexe);
                    }
                    return this._registerImage;
                }
            }
        }

        public ImageData UnregisterImage
        {
            get
            {
                // Same lazy pattern as RegisterImage, for the photo taken at checkout.
                if (string.IsNullOrEmpty(UnregisterImageGUID)) return null;
                else
                {
                    if (this._unregisterImage == null)
                    {
                        this._unregisterImage = new ImageData(UnregisterImageGUID, this.DBexe);
                    }
                    return this._unregisterImage;
                }
            }
        }
        /// <summary>
        /// Cache of extended data keyed by type. A key with a null value records that the database
        /// lookup found no row.
        /// </summary>
        private Dictionary<GuestExtendedDataType, GuestExtendedData> _extendedData;
        /// <summary>
        /// The first read queries the ParkingFee row for this guest and caches the result, even a
        /// null one. Each read returns a new ParkingExtendedData built from the cached entry, so
        /// changes to it are only saved by assigning it back through the setter.
        /// </summary>
        public ParkingExtendedData ParkingFeeRecord
        {
            get
            {
                if (_extendedData.ContainsKey(GuestExtendedDataType.ParkingFee))
                {
                    return ParkingExtendedData.TransFromGuestExtendedData(_extendedData[GuestExtendedDataType.ParkingFee], this.DBexe);
                }
                else
                {
                    GuestExtendedData parkingFee = GuestExtendedData.GetGuestExtendedDataByType(this.GuestGUID, GuestExtendedDataType.ParkingFee, this.DBexe);
                    _extendedData.Add(GuestExtendedDataType.ParkingFee, parkingFee);
                    return ParkingExtendedData.TransFromGuestExtendedData(parkingFee, this.DBexe);
                }
            }
            // Chooses insert or update for the assigned record, then caches it. The record is
            // inserted when the cache holds null or the database has no row; otherwise it is
            // updated by guest GUID and type.
            set
            {
                if (_extendedData.ContainsKey(GuestExtendedDataType.ParkingFee))
                {
                    // A cached null means an earlier lookup found no row, so the record is
                    // inserted.
                    if (_extendedData[GuestExtendedDataType.ParkingFee] == null)
                    {
                        value.AddToDB(this.DBexe);
                    }
                    else
                    {
                        value.UpdateToDB(this.DBexe);
                    }
                    _extendedData[GuestExtendedDataType.ParkingFee] = value;
                    
                }
                else
                {
                    // Without a cache entry, the database is checked directly to decide between
                    // insert and update.
                    GuestExtendedData GD = GuestExtendedData.GetGuestExtendedDataByType(this.GuestGUID, GuestExtendedDataType.ParkingFee, this.DBexe);
                    if (GD == null)
                    {
                        value.AddToDB(this.DBexe);
                    }
                    else
                    {
                        value.UpdateToDB(this.DBexe);
                    }
                    _extendedData.Add(GuestExtendedDataType.ParkingFee, value);
                }
            }
        }

        /// <summary>
        /// Fills the guest from a row in two passes. First, every public field returned by
        /// GetFields is set from the column of the same name. Then the private and nullable members
        /// are handled, including IDType mapping to GuestIDType. Finally AddToPool is called.
        /// </summary>
        public override void SetDR(DataRow dr)
        {
            FieldInfo[] fis = typeof(Guest).GetFields();
            // The DataRow indexer throws if a column named after a public field is missing, and
            // SetValue throws if the column value cannot be assigned to the field's type.
            foreach (FieldInfo f in fis) f.SetValue(this, dr[f.Name]);

            // When LeaveTime is NULL, the field is left as it was, which is null on a new
            // instance.
            if (!dr.IsNull("LeaveTime"))
                this._LeaveTime = Convert.ToDateTime(dr["LeaveTime"]);
            if (!dr.IsNull("IDType")) this.GuestIDType = Convert.ToInt32(dr["IDType"].ToString());
            if (!dr.IsNull("GuestType")) this.GuestType = Convert.ToInt32(dr["GuestType"].ToString());
            // ToString turns a NULL column into "", which VisitResident and GuestCard treat as no
            // resident and no card.
            this._visitResidentGUID = dr["VisitResidentGUID"].ToString();
            this.GuestIDNumber = dr["GuestIDNumber"].ToString();
            this._CardGUID = dr["CardGUID"].ToString();
            this.IsLive =  Convert.ToBoolean(dr["IsLive"].ToString());
            AddToPool();
        }
        /// <summary>
        /// Copies another Guest's state: public fields by reflection, then the private backing
        /// fields that reflection skips. Cached related objects such as the apartment, users and
        /// images are not copied and are loaded again when read. Passing an element that is not a
        /// Guest throws on the cast.
        /// </summary>
        public override void SetDR(IElement ie)
        {
            Guest g = (Guest)ie;
            FieldInfo[] ifs = g.GetType().GetFields();
            foreach (FieldInfo i in ifs) { i.SetValue(this, i.GetValue(g)); }
            this._Card = g._Card; this._CardGUID = g._CardGUID;
            this._LeaveTime = g._LeaveTime;
            this.GuestIDType = g.GuestIDType; this.GuestType = g.GuestType;
            this._visitResidentGUID = g._visitResidentGUID;
            this.GuestIDNumber = g.GuestIDNumber;
        }

        public override string ElementTitle {get{ return GuestName; }}
        public override string ElementType {get{return this.GetType().ToString();}}

        public override string TableName{get { return "Guest"; }}

        /// <summary>
        /// The column order must match Values exactly, because position i of Values is written to
        /// column i. IDType stores GuestIDType, and VisitResidentGUID comes from the private field.
        /// </summary>
        protected override string[] ColumnNames{
            get{
                return new string[]{
                    "GuestGUID",
                    "GuestName",
                    "GuestPhone",
                    "GuestIDNumber",
                    "VisitApartmentGUID",
                    "VisitResidentGUID",                  
                    "GuestNum",
                    "CardGUID",
                    "GuestType",
                    "IDType",
                    "CarNumber",
                    "GuestMemo",
                    "RegisterImageGUID",
                    "UnregisterImageGUID",
                    "RegisterUserGUID",
                    "EnterTime",
                    "LeaveTime",
                    "CreateTime",
                    "IsLive"
            }; }}
        protected override Object[] Values
        {
            get
            {
                // Numbers and the flag are written as text, and dates use the yyyy/MM/dd HH:mm:ss
                // format. A null LeaveTime stays null so the column stays NULL, which the visiting
                // queries rely on.
                return new Object[] { 
                    this.ElementGUID,
                    this.GuestName,
                    this.GuestPhone, 
                    this.GuestIDNumber,
                    this.VisitApartmentGUID,                    
                    this._visitResidentGUID,
                    this.GuestNum.ToString(), 
                    this._CardGUID, 
                    this.GuestType.ToString(), 
                    this.GuestIDType.ToString(),
                    this.CarNumber,
                    this.GuestMemo,
                    this.RegisterImageGUID, 
                    this.UnregisterImageGUID, 
                    this.RegisterUserGUID,
                    this.EnterTime.ToString("yyyy/MM/dd HH:mm:ss"), 
                    this.LeaveTime == null? null : this.LeaveTime.Value.ToString("yyyy/MM/dd HH:mm:ss"),
                    this.CreateTime.ToString("yyyy/MM/dd HH:mm:ss"),
                    this.IsLive.ToString()
                }; 
            }
        }

        /// <summary>
        /// Registers a visit. It returns null when the card already belongs to a guest still on
        /// site. A supplied photo needs a path; it is written as &lt;GuestGUID&gt;.jpg and also
        /// stored through ImageData.SaveImage, whose GUID becomes RegisterImageGUID. The row is
        /// then inserted and a GusetRegister log is written.
        /// </summary>
        public static Guest StartVisit(Card card, byte[] picture, string path, Guest guest, IDBExe dbexe)
        {
            try
            {
                if (card != null && GetGuestByCard(card, dbexe) != null) return null;
                if (picture != null)
                {
                    if (string.IsNullOrEmpty(path))
                    {
                        throw new Exception("path can't be null or empty");
                    }
                    string guestguid = guest.GuestGUID;
                    // Adds a trailing backslash if missing, so "pics" becomes "pics\" while
                    // "pics\" is kept.
                    path = path.Substring(path.Length - 1) == "\\" ? path : path + "\\";
                    string filename = guestguid + PicExName;
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    File.WriteAllBytes(path + filename, picture);
                    guest.RegisterImageGUID = ImageDataCore.ImageData.SaveImage(dbexe.ToSession(), picture, "image/jpg", null);
                }
                // The insert comes after the image is saved so that RegisterImageGUID is stored
                // with the row.
                guest.AddToDB();
                // The log's user is RegisterUser, which is null when RegisterUserGUID is empty.
                Log.AddLog(guest.RegisterUser, guest, LogEvent.GusetRegister, null, "", "", "", guest.DBexe);
            }
            catch (Exception ex)
            {
                // Any failure, including the file write, is rethrown as a plain Exception whose
                // message is the full text of the original.
                throw new Exception(ex.ToString());
            }
            return guest;
        }

        /// <summary>
        /// Closes the active visit found for a card, or returns null if none is found. An optional
        /// photo is saved as &lt;GuestGUID&gt;_Finish.jpg and through ImageData. LeaveTime is then
        /// set to now, the row is updated, and a GusetUnregister log naming actionUser is written,
        /// which UnRegisterUser later reads.
        /// </summary>
        public static Guest FinishVisit(Card card, byte[] picture, string path, IDBExe dbexe, User actionUser)
        {
            Guest temp = GetGuestByCard(card, dbexe);
            if (temp == null) return null;
            if (picture != null)
            {
                if (string.IsNullOrEmpty(path))
                {
                    throw new Exception("path can't be null or empty");
                }
                string tempguid = temp.GuestGUID;
                path = path.Substring(path.Length - 1) == "\\" ? path : path + "\\";
                string filename = tempguid + "_Finish" + PicExName;
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                File.WriteAllBytes(path + filename, picture);
                temp.UnregisterImageGUID = ImageDataCore.ImageData.SaveImage(dbexe.ToSession(), picture, "image/jpg", null);
            }
            temp.LeaveTime = DateTime.Now;
            temp.UpdateToDB();
            Log.AddLog(actionUser, temp, LogEvent.GusetUnregister, null, "", "", "", temp.DBexe);
            return temp;
        }

        /// <summary>
        /// Same checkout steps as the card overload, applied to the given guest without looking it
        /// up, so no check is made that the guest is still on site.
        /// </summary>
        public static Guest FinishVisit(Guest Guest, byte[] picture, string path, IDBExe dbexe, User actionUser)
        {
            Guest temp = Guest;
            if (picture != null)
            {
                if (string.IsNullOrEmpty(path))
                {
                    throw new Exception("path can't be null or empty");
                }
                string tempguid = temp.GuestGUID;
                path = path.Substring(path.Length - 1) == "\\" ? path : path + "\\";
                string filename = tempguid + "_Finish" + PicExName;
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                File.WriteAllBytes(path + filename, picture);
                temp.UnregisterImageGUID = ImageDataCore.ImageData.SaveImage(dbexe.ToSession(), picture, "image/jpg", null);
            }
            // LeaveTime is set before the update, so the saved row drops out of the still-visiting
            // queries.
            temp.LeaveTime = DateTime.Now;
            temp.UpdateToDB();
            Log.AddLog(actionUser, temp, LogEvent.GusetUnregister, null, "", "", "", temp.DBexe);
            return temp;
        }

        public static Guest GetGuestByCard(Card card, IDBExe dbexe)
        {
            // Matches only live guests without a LeaveTime holding this card, with single quotes
            // doubled inside the GUID. If several rows match, the first one returned is used.
            string sql = "SELECT * FROM Guest WHERE (CardGUID = '" + card.CardGUID.Replace("'", "''") + @"') AND (LeaveTime IS NULL) AND (IsLive = '1')";

            DataTable dt = dbexe.GetDataTable(sql);
            if (dt != null && dt.Rows.Count > 0)
            {
                return new Guest(dt.Rows[0], dbexe); ;
            }
            return null;
        }

        public static Guest[] GetAllVisiting(IDBExe dbexe)
        {
            List<Guest> dl = new List<Guest>();
            // Lists every live guest who has not left.
            DataTable dt3 = dbexe.GetDataTable(@"SELECT * FROM Guest WHERE (LeaveTime IS NULL) AND (IsLive = '1')");
            if (dt3 != null)
            {
                foreach (DataRow r in dt3.Rows)
                {
                    // Each row's first column is taken as a GUID, and the Guest is built through
                    // the GUID constructor rather than from the row itself.
                    dl.Add(new Guest(r[0].ToString(), dbexe));
                }
            }
            // Sorted by EnterTime with the earliest first; see CompareEnterTime.
            dl.Sort(CompareEnterTime);
            return dl.ToArray();
        }

        public static int GetAllVisitingCount(IDBExe dbexe)
        {
            // COUNT(*) always yields one row, so Rows[0] exists. If the text cannot be parsed,
            // TryParse leaves the result at 0.
            DataTable dt3 = dbexe.GetDataTable(@"SELECT COUNT(*) FROM Guest WHERE (LeaveTime IS NULL) AND (IsLive = '1')");
            string tmp = dt3.Rows[0][0].ToString();
            int result = 0;
            int.TryParse(tmp, out result);
            return result;
        }

        /// <summary>
        /// 获得目前正面访的访客数量
        /// </summary>
        /// <param name="resident_guid"></param>
        /// <param name="dbexe"></param>
        /// <returns></returns>
        public static int GetAllVisiting(string resident_guid, IDBExe dbexe)
        {
            // A null resident GUID is treated as "", so it counts guests stored with no resident.
            DataTable dt3 = dbexe.GetDataTable(@"SELECT COUNT(*) FROM Guest WHERE (LeaveTime IS NULL) AND (IsLive = '1') AND (VisitResidentGUID = '" + (resident_guid ?? "").Replace("'", "''") + "')");
            string tmp = dt3.Rows[0][0].ToString();
            int result = 0;
            int.TryParse(tmp, out result);
            return result;
        }
        public static int GetAllVisiting(Apartment apartment, IDBExe dbexe)
        {
            // Counts live guests still on site for the given apartment's GUID; a null GUID becomes
            // "".
            DataTable dt3 = dbexe.GetDataTable(@"SELECT COUNT(*) FROM Guest WHERE (LeaveTime IS NULL) AND (IsLive = '1') AND (VisitApartmentGUID = '" + (apartment.ApartmentGUID ?? "").Replace("'", "''") + "')");
            string tmp = dt3.Rows[0][0].ToString();
            int result = 0;
            int.TryParse(tmp, out result);
            return result;
        }

        public static Guest[] GetGuest(DateTime begin, DateTime end, IDBExe dbexe)
        {
            // Structured query: EnterTime >= begin, EnterTime < end (so end is excluded) and
            // IsLive = 1, newest CreateTime first.
            DataTable dt = dbexe.GetDataTable("Guest", null,
                new string[] { "EnterTime", "EnterTime", "IsLive" },
                new IDBExe.WhereOp[] { IDBExe.WhereOp.GE, IDBExe.WhereOp.LT, IDBExe.WhereOp.EQ },
                new object[] { begin, end, 1 },
                new string[] { "CreateTime DESC" });
            List<Guest> gl = new List<Guest>();
            foreach (DataRow dr in dt.Rows)
            {
                gl.Add(new Guest(dr, dbexe));
            }
            return gl.ToArray();
        }

        public static Guest[] GetTodayGuest(IDBExe dbexe)
        {
            // Today's guests plus every guest still on site, whatever day they entered.
            return GetSpecifiedDateGuest(dbexe, DateTime.Today, true);
        }

        public static Guest[] GetSpecifiedDateGuest(IDBExe dbexe, DateTime date,bool contain_unleave=false)
        {
            // One calendar day: from date up to date plus one day.
            return GetSpecifiedDateRangeGuest(dbexe, date, date.AddDays(1),contain_unleave);
        }

        public static Guest[] GetSpecifiedDateRangeGuest(IDBExe dbexe, DateTime start_date, DateTime end_date, bool contain_unleave = false)
        {
            // BETWEEN includes both ends, so a guest entering exactly at end_date is returned. The
            // parenthesis opened before EnterTime is closed only when the query runs.
            string sql = "SELECT * FROM Guest WHERE (IsLive = 1) AND ((EnterTime BETWEEN '" +
                        start_date.ToString("yyyy/MM/dd HH:mm:ss") + "' AND '" + 
                        end_date.ToString("yyyy/MM/dd HH:mm:ss") + "')";
            if (contain_unleave)
                sql += " OR (LeaveTime IS NULL)";
            // The closing parenthesis goes after the optional OR so that the OR stays inside the
            // IsLive condition.
            DataTable dt = dbexe.GetDataTable(sql + ")");

            List<Guest> gl = new List<Guest>();

            foreach (DataRow dr in dt.Rows)
            {
                gl.Add(new Guest(dr, dbexe));
            }
            return gl.ToArray();
        }



        /// <summary>
        /// 获取一段时间内的访客数量
        /// </summary>
        /// <param name="dbexe"></param>
        public static int GetGuestCount(IDBExe dbexe, DateTime begin, DateTime end)
        {
            // Both bounds are inclusive here, unlike GetGuest, whose end is exclusive.
            DataTable dt = dbexe.GetDataTable("SELECT COUNT(*) FROM Guest WHERE (EnterTime >= '" + begin.ToString("yyyy/MM/dd HH:mm:ss") + "') AND (EnterTime <= '" + end.ToString("yyyy/MM/dd HH:mm:ss") + "') AND (IsLive = '1')");
            string tmp = dt.Rows[0][0].ToString();
            int result = 0;
            int.TryParse(tmp, out result);
            return result;
        }
        /// <summary>
        /// 获取一段时间内的所有住户来访记录
        /// </summary>
        /// <param name="dbexe"></param>
        /// <param name="begin"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public static Guest[] GetGuests(IDBExe dbexe, DateTime begin, DateTime end)
        {
            // Uses the same inclusive bounds as GetGuestCount and builds each Guest directly from
            // its row.
            DataTable dt = dbexe.GetDataTable("SELECT * FROM Guest WHERE (EnterTime >= '" + begin.ToString("yyyy/MM/dd HH:mm:ss") + "') AND (EnterTime <= '" + end.ToString("yyyy/MM/dd HH:mm:ss") + "') AND (IsLive = '1')");
            List<Guest> gl = new List<Guest>();
            foreach (DataRow dr in dt.Rows)
            {
                gl.Add(new Guest(dr, dbexe));
            }
            return gl.ToArray();
        }

        public static DateTime GetFirstGuestEnterTime(IDBExe dbexe)
        {
            // The earliest live guest is chosen by CreateTime, but its EnterTime is what is
            // returned.
            string sql = "SELECT TOP(1) * FROM Guest WHERE (IsLive = '1') ORDER BY CreateTime";
            DataTable dt2 = dbexe.GetDataTable(sql);
            // DateTime.MaxValue signals that there are no live guests.
            if (dt2.Rows.Count == 0) return DateTime.MaxValue;
            Guest gst = new Guest(dt2.Rows[0], dbexe);
            return gst.EnterTime;
        }

        public static int[] GetHasGuestDate(IDBExe dbexe, int year, int month)
        {
            // The window runs from day 1 of the month up to day 1 of the next month, excluding
            // that day. An invalid month throws here.
            DateTime begin = new DateTime(year, month, 1);
            DateTime end = begin.AddMonths(1);
            Guest[] tmp = GetGuest(begin, end, dbexe);
            List<int> days = new List<int>();
            foreach (Guest dqp in tmp)
            {
                // Keeps each day of the month once; the list is sorted before returning.
                if (days.IndexOf(dqp.EnterTime.Day) == -1) { days.Add(dqp.EnterTime.Day); }
            }
            days.Sort();
            return days.ToArray();
        }

        /// <summary>
        /// Comparison for sorting. Nulls sort before any guest, and otherwise guests are ordered by
        /// EnterTime with the earliest first.
        /// </summary>
        public static int CompareEnterTime(Guest x,Guest y)
        {
            if (x == null){
                if (y == null) return 0;
                else return -1;
            }else{
                if (y == null) return 1;
                else{
                    return x.EnterTime.CompareTo(y.EnterTime);
                }
            }
        }

        public static Guest[] GetTodayGuestByUser(string user_guid, IDBExe dbexe) {
            User user=new User(user_guid,dbexe);
            if (user == null) return null;
            // Covers every apartment linked to the user; if there are none, the result is an empty
            // array.
            Apartment[] apartments=Apartment.GetApartmentByUser(user,dbexe);

            return GetSpecifiedDateGuestByApartment(apartments, dbexe, DateTime.Today);
               
        }
        public static Guest[] GetPassGuestByUser(string user_guid, TimeSpan duration, IDBExe dbexe)
        {
            User user = new User(user_guid, dbexe);
            DateTime end=DateTime.Now.Date;
            // The window ends at today's midnight, so today is excluded. With a 7-day duration it
            // runs from midnight seven days ago up to midnight today.
            DateTime start = DateTime.Now.Date.Subtract(duration);
            if (user == null) return null;
            Apartment[] apartments = Apartment.GetApartmentByUser(user, dbexe);

            // Uses the same half-open EnterTime window as the other per-apartment queries.
            return GetSpecifiedDurationGuestByApartment(apartments, start, end, dbexe);

        }


        public static Guest[] GetTodayGuestByApartment(string apartment_guid, IDBExe dbexe) {
            // Any failure, including loading the apartment, returns null instead of throwing.
            try
            {
                Apartment apartment = new Apartment(apartment_guid, dbexe);
                Apartment[] apartments = new Apartment[] { apartment };
                return GetSpecifiedDateGuestByApartment(apartments, dbexe, DateTime.Today);
            }
            catch {
                return null;
            }
        }
        public static Guest[] GetPassGuestByApartment(string apartment_guid, TimeSpan duration, IDBExe dbexe)
        {
            try
            {
                // The window runs from today's midnight minus the duration up to today's midnight,
                // as in GetPassGuestByUser.
                DateTime end = DateTime.Now.Date;
                DateTime start = DateTime.Now.Date.Subtract(duration);
                Apartment apartment = new Apartment(apartment_guid, dbexe);
                Apartment[] apartments = new Apartment[] { apartment };

                return GetSpecifiedDurationGuestByApartment(apartments, start, end, dbexe);
            }
            catch
            {
                return null;
            }
        }

        public static Guest[] GetSpecifiedDateGuestByApartment(Apartment[] apartments, IDBExe dbexe, DateTime date) {
            DateTime datenext = date.AddDays(1);
            // The day runs from date up to the next day, excluding the next day.
            return GetSpecifiedDurationGuestByApartment(apartments, date, datenext, dbexe);
        }

        public static Guest[] GetSpecifiedDurationGuestByApartment(Apartment[] apartments, DateTime start_time, DateTime end_time, IDBExe dbexe)
        {
            string sql_temp = "";
            // An empty apartment list returns an empty array without running a query.
            if (apartments.Length == 0) return new Guest[0];
            if (apartments.Length > 0)
            {
                List<string> guidtemp = new List<string>();
                foreach (Apartment aa in apartments)
                {
                    guidtemp.Add("VisitApartmentGUID='" + (aa.ApartmentGUID ?? "").Replace("'", "''") + "'");
                }
                // Builds the apartment filter as one OR list, such as (VisitApartmentGUID='a' OR
                // VisitApartmentGUID='b'), with quotes doubled.
                sql_temp += @" AND (" + String.Join(" OR ", guidtemp) + ")";
            }

            // The EnterTime range includes start_time and excludes end_time.
            string sql = "SELECT * FROM Guest WHERE (IsLive = 1)" + sql_temp + @" AND (EnterTime >= '" + start_time.ToString("yyyy/MM/dd HH:mm:ss") + "' AND EnterTime < '" + end_time.ToString("yyyy/MM/dd HH:mm:ss") + "')";

            DataTable dt = dbexe.GetDataTable(sql);

            List<Guest> gl = new List<Guest>();

            foreach (DataRow dr in dt.Rows)
            {
                gl.Add(new Guest(dr, dbexe));
            }
            return gl.ToArray();
        }
    }
}
