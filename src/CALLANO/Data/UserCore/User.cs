/*
 * Models a user row in the "User" table, plus the expiring request keys kept in the
 * "UserRequestKey" table. Phone numbers live in a dictionary keyed by the decimal code of a
 * PhoneType, built lazily from JSON. Each single-number property reads or prepends the first entry
 * of one list. Loading from a DataRow copies public fields by reflection, then private state, then
 * folds the separate phone columns into that dictionary. ColumnNames and Values are parallel
 * arrays, and the static helpers look up users and create, query and expire request keys by their
 * DeadLine.
 */
using System;
using System.Web.Script.Serialization;
using CALLANO.Data.ElementStructure;
using CALLANO.DBStructure;
using Sytetro.Database;
using Sytetro.GuidUtility;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Security.Cryptography;

namespace CALLANO.Data.UserCore
{
    /// <summary>
    /// Public fields are filled by name through reflection in SetDR and compared in
    /// IsDifferentUser; password, gender, state, phone JSON and social info are private and handled
    /// explicitly in each of those paths.
    /// </summary>
    public class User : AElement
    {
        /// <summary>
        /// Account name; GetUserByUserID matches it in lower case, IsIDExist matches it as given.
        /// </summary>
        public string UserID = "";
        /// <summary>
        /// Holds the hashed password, written by SetPassword or stored verbatim by SetHashPassword,
        /// and saved to the Password column as is.
        /// </summary>
        protected string _password = "";
        public string FirstName = "";
        public string LastName = "";
        public string NickName = "";
        public string MailingAddress = "";
        public string Address = "";
        public string EMail = "";
        public string Description = "";
        /// <summary>
        /// Defaults to false; only the GUID-only constructor sets it to true.
        /// </summary>
        public bool IsVerified = false;

        /// <summary>
        /// Set at construction and refreshed by UpdateToDB just before saving, so a loaded user
        /// keeps the row's value until it is saved.
        /// </summary>
        public DateTime UpdateTime = DateTime.Now;

        private string _PhoneJson = null;
        /// <summary>
        /// Raw JSON of the phone dictionary. It is not updated when PhoneHT changes, so after edits
        /// it can be stale; Values and GetValues serialize PhoneHT instead.
        /// </summary>
        public string PhoneJson 
        {
            get
            {
                return _PhoneJson;
            }
            set
            {
                _PhoneJson = value;
                // Dropping the parsed dictionary makes the next PhoneHT read parse the newly
                // assigned JSON.
                _PhoneHT = null;
            }
        }
        private UserGender _Gender;
        private ExtensionState _State;

        /// <summary>
        /// Private, so the reflection in SetDR skips it; it stays null unless assigned through
        /// PageAuthorityHT, and is neither saved nor copied by SetDR(IElement).
        /// </summary>
        Dictionary<string, int> _PageAuthorityHT = null;

        /// <summary>
        /// 社群資訊
        /// </summary>
        private string _SocialNetworkInfo = "";

        public User(IDBExe dbexe)
            : base(dbexe)
        {
        }
        ///<summary>userGUID</summary>
        public User(string UserGUID, IDBExe Dbexe)
            : base(UserGUID, Dbexe)
        {
        }
        public User(DataRow DR, IDBExe dbexe)
            : base(DR, dbexe)
        {
        }
        /// <summary>
        /// Builds a user with only its GUID, marked verified, and with no database handle passed
        /// on.
        /// </summary>
        public User(string UserGUID)
        {
            ElementGUID = UserGUID;
            IsVerified = true;
        }

        public string UserGUID
        {
            get
            {
                return this.ElementGUID;
            }
            set
            {
                this.ElementGUID = value;
            }
        }

        /// <summary>
        /// Write-only: assigning hashes the value through SetPassword, and there is no getter for
        /// the stored hash.
        /// </summary>
        public string Password
        {
            set
            {
                SetPassword(value);
            }
        }

        private Dictionary<string, List<string>> _PhoneHT = null;
        /// <summary>
        /// Lazily parsed view of the phone JSON; null or empty JSON gives an empty dictionary, and
        /// the setter ignores null assignments.
        /// </summary>
        public Dictionary<string, List<string>> PhoneHT
        {
            get
            {
                if (_PhoneHT == null)
                {
                    _PhoneHT = new Dictionary<string, List<string>>();
                    if (!string.IsNullOrEmpty(_PhoneJson))
                    {
                        // Keys are the decimal strings of PhoneType values, and each list is
                        // ordered newest first by the setters below.
                        _PhoneHT = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(_PhoneJson);
                    }
                }
                return _PhoneHT;
            }
            set
            {
                if (value != null)
                {
                    _PhoneHT = value;
                }
            }
        }

        /// <summary>
        /// Getter returns the first Home number or "". The setter ignores null or empty input, puts
        /// a new number at the front, and leaves the list unchanged for one already present. From
        /// ["A","B"], setting "B" keeps PhoneNum as "A", while setting "C" gives ["C","A","B"].
        /// </summary>
        public string PhoneNum
        {
            get
            {
                string ret = "";
                string codePhone = ((int)PhoneType.Home).ToString();
                if (PhoneHT.ContainsKey(codePhone))
                {
                    if (PhoneHT[codePhone].Count > 0)
                    {
                        ret = PhoneHT[codePhone][0];
                    }
                }
                return ret;
            }
            set
            {
                string codePhone = ((int)PhoneType.Home).ToString();
                if (!string.IsNullOrEmpty(value))
                {
                    if (PhoneHT.ContainsKey(codePhone))
                    {
                        if (!PhoneHT[codePhone].Contains(value))
                        {
                            PhoneHT[codePhone].Insert(0, value);
                        }
                    }
                    else
                    {
                        var list = new List<string>();
                        list.Add(value);
                        PhoneHT.Add(codePhone, list);
                    }
                }
            }
        }
        /// <summary>
        /// Same first-entry and prepend rules as PhoneNum, applied to the Office list.
        /// </summary>
        public string OfficePhone
        {
            get
            {
                string ret = "";
                string codePhone = ((int)PhoneType.Office).ToString();
                if (PhoneHT.ContainsKey(codePhone))
                {
                    if (PhoneHT[codePhone].Count > 0)
                    {
                        ret = PhoneHT[codePhone][0];
                    }
                }
                return ret;
            }
            set
            {
                string codePhone = ((int)PhoneType.Office).ToString();
                if (!string.IsNullOrEmpty(value))
                {
                    if (PhoneHT.ContainsKey(codePhone))
                    {
                        if (!PhoneHT[codePhone].Contains(value))
                        {
                            PhoneHT[codePhone].Insert(0, value);
                        }
                    }
                    else
                    {
                        var list = new List<string>();
                        list.Add(value);
                        PhoneHT.Add(codePhone, list);
                    }
                }
            }
        }
        /// <summary>
        /// Same rules for the Mobile list; SetDR also routes numbers starting with "09" here.
        /// </summary>
        public string CellNum
        {
            get
            {
                string ret = "";
                string codePhone = ((int)PhoneType.Mobile).ToString();
                if (PhoneHT.ContainsKey(codePhone))
                {
                    if (PhoneHT[codePhone].Count > 0)
                    {
                        ret = PhoneHT[codePhone][0];
                    }
                }
                return ret;
            }
            set
            {
                string codePhone = ((int)PhoneType.Mobile).ToString();
                if (!string.IsNullOrEmpty(value))
                {
                    if (PhoneHT.ContainsKey(codePhone))
                    {
                        if (!PhoneHT[codePhone].Contains(value))
                        {
                            PhoneHT[codePhone].Insert(0, value);
                        }
                    }
                    else
                    {
                        var list = new List<string>();
                        list.Add(value);
                        PhoneHT.Add(codePhone, list);
                    }
                }
            }
        }
        /// <summary>
        /// Same rules for the HomeFax list.
        /// </summary>
        public string Fax
        {
            get
            {
                string ret = "";
                string codePhone = ((int)PhoneType.HomeFax).ToString();
                if (PhoneHT.ContainsKey(codePhone))
                {
                    if (PhoneHT[codePhone].Count > 0)
                        ret = PhoneHT[codePhone][0];
                }
                return ret;
            }
            set
            {
                string codePhone = ((int)PhoneType.HomeFax).ToString();
                if (!string.IsNullOrEmpty(value))
                {
                    if (PhoneHT.ContainsKey(codePhone))
                    {
                        if (!PhoneHT[codePhone].Contains(value))
                        {
                            PhoneHT[codePhone].Insert(0, value);
                        }
                    }
                    else
                    {
                        var list = new List<string>();
                        list.Add(value);
                        PhoneHT.Add(codePhone, list);
                    }
                }
            }
        }

        public UserGender Gender
        {
            get
            {
                return _Gender;
            }
            set
            {
                _Gender = value;
            }
        }

        public ExtensionState State
        {
            get
            {
                return _State;
            }
            set
            {
                _State = value;
            }
        }

        /// <summary>
        /// Sets or clears only the DoesNotProvide bit of State, so any other flags are kept.
        /// </summary>
        public bool IsDoesNotProvide
        {
            get
            {
                return State.HasFlag(ExtensionState.DoesNotProvide);
            }
            set
            {
                if (value)
                    State |= ExtensionState.DoesNotProvide;
                else
                    State &= ~ExtensionState.DoesNotProvide;
            }
        }

        /// <summary>
        /// False for GUIDs starting with "@", when either name is empty, or when any character of
        /// either name is in the OtherLetter category, as CJK ideographs are. "John" and "Smith"
        /// give true; a one-ideograph last name gives false.
        /// </summary>
        public bool IsEnglishName
        {
            get
            {
                if (UserGUID.StartsWith("@"))
                {
                    return false;
                }
                bool blnen = true;
                if (!string.IsNullOrEmpty(FirstName))
                {
                    foreach (char c in FirstName)
                    {
                        if (
                            System.Char.GetUnicodeCategory(c) ==
                            System.Globalization.UnicodeCategory.OtherLetter)
                        {
                            blnen = false;
                            break;
                        }
                    }
                }
                else
                {
                    blnen = false;
                }

                if (!string.IsNullOrEmpty(LastName))
                {
                    foreach (char c in LastName)
                    {
                        if (
                            System.Char.GetUnicodeCategory(c) ==
                            System.Globalization.UnicodeCategory.OtherLetter)
                        {
                            blnen = false;
                            break;
                        }
                    }
                }
                else
                {
                    blnen = false;
                }
                return blnen;
            }
        }

        /// <summary>
        /// English names give "First Last". Otherwise: only LastName when FirstName is empty; Last,
        /// a full-width space and First when the two names total two characters; else Last then
        /// First run together. An empty result becomes the placeholder "(無姓名)".
        /// </summary>
        public string FullName
        {
            get
            {
                string strname = "";
                if (IsEnglishName)
                {
                    strname = FirstName + " " + LastName;
                }
                else
                {
                    if (string.IsNullOrEmpty(FirstName))
                    {
                        strname = LastName;
                    }
                    else if (FirstName.Length + LastName.Length == 2)
                    {
                        strname = LastName + "　" + FirstName;
                    }
                    else
                    {
                        strname = LastName + FirstName;
                    }
                }
                if (strname == "")
                    strname = "(無姓名)";
                return strname;
            }
        }

        /// <summary>
        /// Masks the name for display. English "John Smith" becomes "J***n Smith", keeping the
        /// first and last letters of the first name. A non-English two-character total becomes the
        /// last name, a full-width space and "○"; a longer name becomes the last name, "○" and the
        /// first name minus its first character, so "王" and "小明" give "王○明".
        /// </summary>
        public string HiddenName
        {
            get
            {
                string strhname = "";
                if (this.IsEnglishName)
                {
                    strhname = FirstName[0].ToString() + "***" + FirstName[FirstName.Length - 1] + " " + LastName;
                }
                else
                {
                    if (string.IsNullOrEmpty(FirstName))
                    {
                        strhname = LastName;
                    }
                    else if (FirstName.Length + LastName.Length == 2)
                    {
                        strhname = LastName + "　○";
                    }
                    else
                    {
                        strhname = LastName + (string.IsNullOrEmpty(FirstName) ? "" : "○" + FirstName.Substring(1));
                    }
                }
                if (strhname == "")
                    strhname = "(無姓名)";
                return strhname;
            }
        }

        /// <summary>
        /// Truncates HiddenName, recomputing it on each read. English names longer than 11
        /// characters keep 9 plus "...", so "J***n Smithson" (14) becomes "J***n Smi...". Other
        /// names longer than 6 keep 5 plus "...".
        /// </summary>
        public string SubHiddenName
        {
            get
            {
                string hname = HiddenName;
                if (HiddenName.Length > 5)
                {
                    if (IsEnglishName)
                    {
                        if (HiddenName.Length > 11)
                        {
                            hname = HiddenName.Substring(0, 9) + "...";
                        }
                    }
                    else
                    {
                        if (HiddenName.Length > 6)
                        {
                            hname = HiddenName.Substring(0, 5) + "...";
                        }
                    }
                }
                return hname;
            }
        }

        /// <summary>
        /// "@" GUIDs get no title, male and female get their own honorific, and any other Gender
        /// value gets the combined form.
        /// </summary>
        public string GenderTitle
        {
            get
            {
                if (UserGUID.StartsWith("@"))
                {
                    return "";
                }
                switch (this.Gender)
                {
                    case UserGender.male:
                        return "先生";
                    case UserGender.female:
                        return "女士";
                    default:
                        return "先生/女士";
                }
            }
        }

        /// <summary>
        /// Starts from the resident title; a guard record for this GUID takes precedence, and a
        /// property manager's position is used only when no guard is found. Both lookups use the
        /// base DBexe handle.
        /// </summary>
        public string GetWorkTitle(DbSession dbSession)
        {
            string UserWorkTitle = "住戶";
            Guard guard = Guard.GetGuard(this.UserGUID, DBexe);
            if (guard != null)
            {
                UserWorkTitle = guard.Position;
            }
            else
            {
                PropertyManager manager = PropertyManager.GetPropertyManagerByUser(UserGUID, DBexe);
                if (manager != null)
                {
                    UserWorkTitle = manager.Position;
                }
            }
            return UserWorkTitle;
        }

        /// <summary>
        /// The getter parses a fresh dictionary on every read, so edits to the returned dictionary
        /// are lost unless it is assigned back through the setter. Malformed JSON is swallowed and
        /// yields an empty dictionary.
        /// </summary>
        public Dictionary<string, string> SocialNetworkInfoDict
        {
            get
            {
                if (_SocialNetworkInfo == "")
                    return new Dictionary<string, string>();
                else
                {
                    var jss = new JavaScriptSerializer();
                    var dict = new Dictionary<string, string>();
                    try
                    {
                        dict = jss.Deserialize<Dictionary<string, string>>(_SocialNetworkInfo);
                    }
                    catch
                    { 
                    }
                    return dict;
                }
            }
            set
            {
                var jss = new JavaScriptSerializer();
                _SocialNetworkInfo = jss.Serialize(value);
            }
        }

        public Dictionary<string, int> PageAuthorityHT
        {
            get
            {
                return _PageAuthorityHT;
            }
            set
            {
                _PageAuthorityHT = value;
            }
        }


        #region AElement Abstract Implement
        public override string ElementTitle
        {
            get
            {
                return this.ElementGUID;
            }
        }

        public override string ElementType
        {
            get
            {
                // Uses the runtime type, so a subclass instance reports its own type name.
                return this.GetType().ToString();
            }
        }

        public override string TableName
        {
            get
            {
                return "User";
            }
        }
        /// <summary>
        /// Twenty-two names that pair index by index with Values; an entry added here needs a
        /// matching entry at the same position there.
        /// </summary>
        protected override string[] ColumnNames
        {
            get
            {
                return new string[]{
                    "UserGUID",                    
                    "UserID",                   
                    "Password",
                    "FirstName",
                    "LastName",
                    "NickName",
                    "MailingAddress",                 
                    "Address",
                    "PhoneNum",
                    "OfficePhone",
                    "CellNum",
                    "Fax",       
                    "EMail",                       
                    "Description",
                    "CreateTime",
                    "UpdateTime",
                    "ExtensionState",
                    "IsVerified",
                    "Gender",
                    "PhoneJson",
                    "SocialNetworkInfo",
                    "IsLive",
                };
            }
        }
        /// <summary>
        /// The PhoneNum, OfficePhone, CellNum and Fax columns get only the first number of each
        /// type, while PhoneJson carries the full dictionary serialized from PhoneHT. Times are
        /// formatted as "yyyy/MM/dd HH:mm:ss", and State and Gender are passed as enum values.
        /// </summary>
        protected override object[] Values
        {
            get
            {
                string phoneJson = "";
                if (PhoneHT != null)
                {
                    phoneJson = JsonConvert.SerializeObject(PhoneHT);
                }
                return new object[]{
                    UserGUID,
                    UserID,
                    this._password,
                    FirstName,
                    LastName,
                    NickName,
                    MailingAddress,
                    Address,
                    PhoneNum,
                    OfficePhone,
                    CellNum,
                    Fax,
                    EMail,
                    Description,
                    CreateTime.ToString("yyyy/MM/dd HH:mm:ss"),
                    UpdateTime.ToString("yyyy/MM/dd HH:mm:ss"),
                    State,
                    IsVerified.ToString(),
                    Gender,
                    phoneJson,
                    this._SocialNetworkInfo,
                    this.IsLive.ToString(),
                };
            }
        }
        /// <summary>
        /// Expects the 21 strings in GetValues order, with the enums at 16 and 18 as integer codes.
        /// IsLive is not in the list and is forced to true.
        /// </summary>
        public void SetValues(List<string> values)
        {
            ForceSetElementGUID(values[0]);
            UserID = values[1];
            this._password = values[2];
            FirstName = values[3];
            LastName = values[4];
            NickName = values[5];
            MailingAddress = values[6];
            Address = values[7];
            // These setters add to the current PhoneHT, but the assignment at 623 or 629 then
            // replaces that dictionary, so phone data ends up coming from index 19.
            PhoneNum = values[8];
            OfficePhone = values[9];
            CellNum = values[10];
            Fax = values[11];
            EMail = values[12];
            Description = values[13];
            CreateTime = Convert.ToDateTime(values[14]);
            UpdateTime = Convert.ToDateTime(values[15]);
            this.State = (ExtensionState)Convert.ToInt32(values[16]);
            IsVerified = Convert.ToBoolean(values[17]);
            this.Gender = (UserGender)Convert.ToInt32(values[18]);

            if (string.IsNullOrEmpty(values[19]))
            {
                PhoneHT = new Dictionary<string, List<string>>();
            }
            else
            {
                PhoneHT = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(values[19]);
            }

            this._SocialNetworkInfo = values[20];
            IsLive = true;
        }
        /// <summary>
        /// Same order as ColumnNames without IsLive, 21 entries. Unlike Values, the enums are
        /// written as integer strings so SetValues can parse them back.
        /// </summary>
        public string[] GetValues()
        {
            string[] values = new string[21];

            values[0] = UserGUID;
            values[1] = UserID;
            values[2] = this._password;
            values[3] = FirstName;
            values[4] = LastName;
            values[5] = NickName;
            values[6] = MailingAddress;
            values[7] = Address;
            values[8] = PhoneNum;
            values[9] = OfficePhone;
            values[10] = CellNum;
            values[11] = Fax;
            values[12] = EMail;
            values[13] = Description;
            values[14] = CreateTime.ToString("yyyy/MM/dd HH:mm:ss");
            values[15] = UpdateTime.ToString("yyyy/MM/dd HH:mm:ss");
            values[16] = ((int)State).ToString();
            values[17] = IsVerified.ToString();
            values[18] = ((int)Gender).ToString();
            

            if (PhoneHT != null)
            {
                values[19] = JsonConvert.SerializeObject(PhoneHT);
            }
            else
            {
                values[19] = "";
            }            

            values[20] = this._SocialNetworkInfo;
            return values;
        }
        /// <summary>
        /// Every public field reachable from typeof(User), including public inherited ones, must
        /// have a same-named column whose value fits the field type. A missing column or a DBNull
        /// in a string or bool field makes SetValue throw.
        /// </summary>
        public override void SetDR(DataRow dr)
        {
            FieldInfo[] fs = typeof(User).GetFields();
            foreach (FieldInfo f in fs)
                f.SetValue(this, dr[f.Name]);

            this._password = dr["Password"].ToString();
            // Enum.Parse accepts either the stored name or the stored number.
            this._Gender = (UserGender)Enum.Parse(typeof(UserGender), dr["Gender"].ToString());
            this._State = (ExtensionState)Enum.Parse(typeof(ExtensionState), dr["ExtensionState"].ToString());            
            IsLive = Convert.ToBoolean(dr["IsLive"]);
            // Assigned to the backing field, not through PhoneJson, so the setter does not reset
            // _PhoneHT. The phone setters below then trigger the lazy parse of this JSON and merge
            // the separate columns into it.
            _PhoneJson = dr["PhoneJson"].ToString();
            _SocialNetworkInfo = dr["SocialNetworkInfo"].ToString();

            // 原table的PhoneNum欄位整理成到PhoneHT
            var tempPhoneNum = dr["PhoneNum"].ToString();
            var tempOfficePhone = dr["OfficePhone"].ToString();
            var tempCellNum = dr["CellNum"].ToString();
            var tempFax = dr["Fax"].ToString();
            // A non-empty home number is prepended to Home, and also to Mobile if it starts with
            // "09". Office numbers get the same "09" rule.
            if (tempPhoneNum != "")
            {
                PhoneNum = tempPhoneNum;
                if (tempPhoneNum.IndexOf("09") == 0)
                    CellNum = tempPhoneNum;
            }
            if (tempOfficePhone != "")
            {
                OfficePhone = tempOfficePhone;
                if (tempOfficePhone.IndexOf("09") == 0)
                    CellNum = tempOfficePhone;
            }
            if (tempFax != "")
                Fax = tempFax;
            // Applied last, so an explicit cell number not already in the Mobile list ends up
            // first, ahead of any "09" number copied above.
            if (tempCellNum != "")
                CellNum = tempCellNum;
        }
        public override void SetDR(IElement ie)
        {
            // A non-User argument throws InvalidCastException.
            User u = (User)ie;
            FieldInfo[] fs = u.GetType().GetFields();
            foreach (FieldInfo f in fs)
            {
                f.SetValue(this, f.GetValue(u));
            }

            this._password = u._password;
            this._Gender = u._Gender;
            this._State = u._State;
            this._PhoneJson = u._PhoneJson;
            // Shares the same dictionary and lists, not copies, so later phone edits on either
            // user show in both.
            this._PhoneHT = u._PhoneHT;
            this._SocialNetworkInfo = u._SocialNetworkInfo;
        }
        public override void UpdateToDB()
        {
            // Stamped before the base save so the persisted values carry the new time.
            UpdateTime = DateTime.Now;
            base.UpdateToDB();
        }
        #endregion
        #region Password Methods
        public void SetPassword(string input)
        {
            // VerifyPassword hashes its input with this same call, so the two must stay in step.
            _password = HashString.ToMD5String(input, false);
        }

        public void SetHashPassword(string HashPassword)
        {
            // Stored verbatim; it must already be in the form SetPassword produces for
            // VerifyPassword to match.
            this._password = HashPassword;
        }

        public bool VerifyPassword(string input)
        {
            String HashInput = HashString.ToMD5String(input, false);
            // Ordinal ignore-case comparison, so hashes differing only in letter case match.
            if (StringComparer.OrdinalIgnoreCase.Compare(HashInput, _password) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 帳號表示有密碼
        /// </summary>
        public bool IsHavePassword
        {
            get
            {
                return !String.IsNullOrEmpty(this._password);
            }
        }

        /// <summary>
        /// Challenge form: the expected value is the hash of reduce followed by the stored hash,
        /// and the caller must send the hash of that same concatenation.
        /// </summary>
        public bool VerifyPassword(string hashInput, string reduce)
        {
            String CompareField = HashString.ToMD5String(reduce + _password, false);
            if(StringComparer.OrdinalIgnoreCase.Compare(hashInput,CompareField) == 0)
                return true;
            return false;
        }
        #endregion

        /// <summary>
        /// 比對兩個使用者 ， 回傳是否有不同值(排除時戳) 
        /// </summary>
        public bool IsDifferentUser(User user)
        {
            Type t = this.GetType();

            var exception = new string[]{"CreateTime","UpdateTime"};
            
            FieldInfo[] fs1 = t.GetFields();
            
            bool result = false;
            foreach (var info in fs1)
            {
                if (Array.IndexOf(exception, info.Name) < 0)
                {
                    if (!info.GetValue(this).Equals(info.GetValue(user)))
                    {
                        result = true;
                        break;
                    }
                }
            }

            if (this.Gender != user.Gender) 
                result = true;

            return result;
        }

        /// <summary>
        /// 根據帳號來唯一指定使用者
        /// </summary>
        /// <returns>若找不到資料則回傳Null</returns>
        public static User GetUserByUserID(string UserID, IDBExe dbexe)
        {
            // Only live users match. The column is lower-cased and compared with the argument
            // wrapped in the LOWER database function, so "Bob" finds "bob".
            var row = dbexe.ToSession().QuerySingleDataRow("User", new string[] { "LOWER(UserID)", "IsLive" }, new object[] { new DbFunction("LOWER", UserID), true });
            if (row != null)
            {
                User user = new User(row, dbexe);
                return user;
            }
            return null;
        }
        /// <summary>
        /// 根據帳號和密碼來唯一指定使用者
        /// </summary>
        /// <returns>若找不到資料則回傳Null</returns>
        public static User GetUserByUserID(string UserID, string pwd, IDBExe dbexe)
        {
            // Returns null both for an unknown account and for a wrong password, so callers cannot
            // tell the two apart.
            User user = GetUserByUserID(UserID, dbexe);
            if (user != null)
            {
                if (user.VerifyPassword(pwd))
                {
                    return user;
                }
            }
            return null;
        }

        /// <summary>
        /// 根據Email來唯一指定使用者
        /// </summary>
        /// <returns>若找不到資料則回傳Null</returns>
        public static User GetUserByEmail(string email, IDBExe dbexe)
        {
            // The email is lower-cased and its single quotes doubled for the SQL literal. A user
            // is returned only when exactly one live row matches; zero or several matches give
            // null.
            var sql = "select * from [User] where LOWER(EMail)='" + email.ToLower().Replace("'", "''") + "' and IsLive =1";
            DataTable user = dbexe.QuerySQL(sql);
            if (user.Rows.Count == 1)
            {
                User ret = new User(user.Rows[0], dbexe);
                ret.AddToPool();
                return ret;
            }
            return null;
        }

        /// <summary>
        /// 根據姓名(後端指定姓名為LastName+FirstName)，來尋找使用者
        /// </summary>
        /// <returns>Users(若找不到資料則回傳empty)</returns>
        public static User[] GetUsersByFullName(string FullName, IDBExe dbexe)
        {
            // Matches the database concatenation LastName+FirstName. That equals FullName for
            // non-English names longer than two characters, but not the "First Last" or
            // full-width-space forms.
            string sql = "SELECT * FROM [User] WHERE (LastName + FirstName = '" + FullName.ToString().Replace("'", "''") + "') and IsLive=1";
            DataTable user = dbexe.GetDataTable(sql);
            List<User> rt = new List<User>();
            foreach (DataRow row in user.Rows)
            {
                rt.Add(new User(row, dbexe));
            }
            return rt.ToArray();
        }

        /// <summary>
        /// 根據userGUID集合查找使用者集合
        /// </summary>
        public static User[] GetUsersByUserGUIDs(string[] GUIDs, IDBExe dbexe)
        {
            // Delegates to the base bulk loader with the given GUIDs.
            return AElement.GetAll<User>(dbexe, GUIDs);
        }

        //用戶GUID反查名稱(姓名)
        public static string GetUserFullNameByUserGUID(string userGUID, IDBExe dbexe)
        {
            // Not filtered on IsLive, and it returns the raw last-plus-first text without the
            // formatting of ConvertToFullName.
            DataRow row = dbexe.QuerySingleDataRow("User", new String[] { "UserGUID" }, new Object[] { userGUID });
            if (row != null)
                return row["LastName"].ToString() + row["FirstName"].ToString();
            return null;
        }

        public static string GetUserHiddenNameByUserGUID(string userGUID, IDBExe dbexe)
        {
            DataRow row = dbexe.QuerySingleDataRow("User", new string[] { "UserGUID" }, new object[] { userGUID });
            // Passes first name then last name, matching the parameter order of
            // ConvertToHiddenName.
            if (row != null)
                return ConvertToHiddenName(row["FirstName"].ToString(), row["LastName"].ToString());
            return null;
        }
        //用戶GUID反查名稱(姓名)
        public static string GetUserFullNameByUserGUID(DbSession dbSession, string userGuid)
        {
            // Selects only the two name columns, with no IsLive filter.
            DataRow row = dbSession.QuerySingleDataRow("User", new string[] { "FirstName", "LastName" }, new String[] { "UserGUID" }, new Object[] { userGuid });
            if (row != null)
            {
                return row["LastName"].ToString() + row["FirstName"].ToString();
            }
            return null;
        }

        /// <summary>
        /// 檢查Email是否已被使用
        /// </summary>
        public static bool IsEmailExist(string email, IDBExe dbexe)
        {
            // True when any live row has this email, ignoring case.
            var sql = "select * from [User] where LOWER(EMail)='" + email.ToLower().Replace("'", "''") + "' and IsLive =1";
            DataTable user = dbexe.QuerySQL(sql);
            return user.Rows.Count > 0;
        }
        public static bool IsUserExist(string userGUID, IDBExe dbexe)
        {
            // Not filtered on IsLive, so soft-deleted rows still count as existing.
            DataRow row = dbexe.QuerySingleDataRow("User", new String[] { "UserGUID" }, new Object[] { userGUID });
            return row != null;
        }

        public static bool IsIDExist(string id, IDBExe dbexe)
        {
            // Compares UserID without LOWER and without an IsLive filter, unlike GetUserByUserID.
            DataRow row = dbexe.QuerySingleDataRow("User", new String[] { "UserID" }, new Object[] { id });
            return row != null;
        }
        /// <summary>
        /// Builds OR-joined column=value pairs limited to live users, escaping "]" in names and
        /// single quotes in values. Columns {"EMail","UserID"} with Values {"a@x","bob"} give:
        /// where IsLive=1 and ([EMail]='a@x' or [UserID]='bob').
        /// </summary>
        public static User[] GetUsers(string[] Columns, string[] Values, IDBExe dbexe)
        {
            if (!(Columns != null && Values != null && Columns.Length == Values.Length))
            {
                throw new Exception("Parameter error");
            }

            System.Text.StringBuilder strbSql = new System.Text.StringBuilder();

            strbSql.Append("select * from [User] where IsLive=1 and (");
            for (int index = 0; index < Columns.Length; index++)
            {
                if (index != 0)
                {
                    strbSql.Append(" or ");
                }
                strbSql.Append("[" + Columns[index].Replace("]", "]]")
                + "]='" + Values[index].Replace("'", "''")
                + "'"
                );
            }
            strbSql.Append(")");
            DataTable dt = dbexe.GetDataTable(strbSql.ToString());
            List<User> result = new List<User>();
            foreach (DataRow dr in dt.Rows)
            {
                result.Add(new User(dr, dbexe));
            }
            return result.ToArray();
        }

        /// <summary>
        /// Like FullName, but only firstName is scanned and there is no "@" check. "John" with a
        /// CJK last name therefore still takes the "First Last" form.
        /// </summary>
        public static string ConvertToFullName(string firstName, string lastName)
        {
            string strname = "";
            bool blnen = true;
            if (string.IsNullOrEmpty(firstName))
            {
                blnen = false;
            }
            else
            {
                foreach (char c in firstName)
                {
                    if (
                        System.Char.GetUnicodeCategory(c) ==
                        System.Globalization.UnicodeCategory.OtherLetter)
                    {
                        blnen = false;
                        break;
                    }
                }
            }
            if (blnen)
            {
                strname = firstName + " " + lastName;
            }
            else
            {
                if (string.IsNullOrEmpty(firstName))
                {
                    strname = lastName;
                }
                else if (firstName.Length + lastName.Length == 2)
                {
                    strname = lastName + "　" + firstName;
                }
                else
                {
                    strname = lastName + firstName;
                }
            }
            if (strname == "")
                strname = "(無姓名)";
            return strname;
        }

        /// <summary>
        /// Static counterpart of HiddenName with the same single-name scan as ConvertToFullName; an
        /// English firstName of any length keeps its first and last letters around "***".
        /// </summary>
        public static string ConvertToHiddenName(string firstName, string lastName)
        {
            string strhname = "";
            bool blnen = true;
            if (string.IsNullOrEmpty(firstName))
            {
                blnen = false;
            }
            else
            {
                foreach (char c in firstName)
                {
                    if (
                        System.Char.GetUnicodeCategory(c) ==
                        System.Globalization.UnicodeCategory.OtherLetter)
                    {
                        blnen = false;
                        break;
                    }
                }
            }
            if (blnen)
            {
                strhname = firstName[0].ToString() + "***" + firstName[firstName.Length - 1] + " " + lastName;
            }
            else
            {
                if (string.IsNullOrEmpty(firstName))
                {
                    strhname = lastName;
                }
                else if (firstName.Length + lastName.Length == 2)
                {
                    strhname = lastName + "　○";
                }
                else
                {
                    strhname = lastName + (string.IsNullOrEmpty(firstName) ? "" : "○" + firstName.Substring(1));
                }
            }
            if (strhname == "")
                strhname = "(無姓名)";
            return strhname;
        }

        //個人需求碼存取、刪除
        public static string AddUserRequestKey(string userGUID, KeyParam param, string value, IDBExe dbexe,DateTime? deadLine = null)
        {
            DateTime createTime = DateTime.Now;
            if (deadLine == null)
            {
                deadLine = createTime.AddMonths(1);
            }
            DbSession dbsession = dbexe.ToSession();
            try
            {
                dbsession.TransactionBegin();
                // Runs inside the transaction, so a failed insert also undoes the purge.
                RemoveExpiredRequestKey(dbsession);
                string requestKey = GenerateRequestKey(dbsession);
                dbsession.Insert(
                    UserRequestKey.TABLE_NAME,
                    new string[]
                    {
                        UserRequestKey.COL_0_REQUESTKEY,
                        UserRequestKey.COL_1_USERGUID,
                        UserRequestKey.COL_2_CREATETIME,
                        UserRequestKey.COL_3_PARAM,
                        UserRequestKey.COL_4_VALUE,
                        UserRequestKey.COL_6_DEADLINE
                    },
                    new object[]
                    {
                        requestKey,
                        userGUID,
                        createTime,
                        param,
                        value,
                        deadLine
                    }
                    );
                dbsession.TransactionCommit();
                return requestKey;
            }
            catch (Exception)
            {
                dbsession.TransactionRollback();
                return null;
            }
        }

        /// <summary>
        /// Builds a 12-digit key from two six-digit parts and retries recursively while that key
        /// exists in the table, including rows that are expired but not yet purged.
        /// </summary>
        private static string GenerateRequestKey(DbSession dbSession)
        {
            string requestKey;
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                // D6 pads each part, so 42 becomes "000042" and the key is always 12 characters.
                requestKey = NextRequestKeyPart(rng).ToString("D6") + NextRequestKeyPart(rng).ToString("D6");  //12位數
            }
            DataRow row = dbSession.QuerySingleDataRow(UserRequestKey.TABLE_NAME, new string[] { UserRequestKey.COL_0_REQUESTKEY }, new object[] { requestKey });
            if (row != null)
            {
                //魔神仔踩到了~ 外面世界凶險為由"請"回家"再出來推"
                return GenerateRequestKey(dbSession);
            }
            else
            {
                return requestKey;
            }
        }
        private static int NextRequestKeyPart(RandomNumberGenerator rng)
        {
            byte[] buffer = new byte[4];
            rng.GetBytes(buffer);
            // The remainder modulo 999999 gives 0 to 999998, so "999999" never appears as a part;
            // for example 1000000 % 999999 = 1.
            return (int)(BitConverter.ToUInt32(buffer, 0) % 999999u);
        }
        /// <summary>
        /// Resets CreateTime and replaces Value but leaves DeadLine alone, so the expiry is not
        /// extended. The new CreateTime also makes this key the newest for the ordered lookups
        /// below.
        /// </summary>
        public static void UpdateUserRequestKey(IDBExe dbexe, string requsetKey, string value)
        {
            dbexe.Update(UserRequestKey.TABLE_NAME,
                new string[] { UserRequestKey.COL_2_CREATETIME, UserRequestKey.COL_4_VALUE },
                new object[] { DateTime.Now, value },
                new string[] { UserRequestKey.COL_0_REQUESTKEY },
                new object[] { requsetKey });
        }
        /// <summary>
        /// Deletes only keys whose deadline passed more than a year ago and returns the count the
        /// Delete reports.
        /// </summary>
        private static int RemoveExpiredRequestKey(DbSession dbsession)
        {
            var result = dbsession.Delete(UserRequestKey.TABLE_NAME,
                 new System.String[] { UserRequestKey.COL_6_DEADLINE },
                 new DbSession.WhereOp[] { DbSession.WhereOp.LT },
                 new object[] { DateTime.Now.AddYears(-1) }
                 );
            return result;
        }
        /// <summary>
        /// Expires the key by setting its deadline to now instead of removing the row. The row
        /// stays readable through the _IgnoreDeadLine queries until the purge removes it a year
        /// later.
        /// </summary>
        public static void DeleteUserRequestKey(IDBExe dbexe, string requestKey)
        {
            dbexe.Update(UserRequestKey.TABLE_NAME,
                new System.String[] { UserRequestKey.COL_6_DEADLINE },
                new Object[] { DateTime.Now },
                new string[] { UserRequestKey.COL_0_REQUESTKEY },
                new Object[] { requestKey });
        }
        /// <summary>
        /// Expires every key of this user with this param; the param is matched by its integer
        /// value.
        /// </summary>
        public static void DeleteUserRequestKey(IDBExe dbexe, string userGuid, KeyParam param)
        {
            dbexe.Update(UserRequestKey.TABLE_NAME,
                new System.String[] { UserRequestKey.COL_6_DEADLINE },
                new Object[] { DateTime.Now },
                new string[] { UserRequestKey.COL_1_USERGUID, UserRequestKey.COL_3_PARAM },
                new object[] { userGuid, (int)param });
        }
        /// <summary>
        /// Returns null for a missing key and for one whose deadline is at or before now, so a key
        /// just expired by DeleteUserRequestKey is rejected.
        /// </summary>
        public static System.Data.DataRow QueryRequestKeyRow(IDBExe dbexe, string requestKey)
        {
            DataRow resultRow = dbexe.QuerySingleDataRow(UserRequestKey.TABLE_NAME,
                new String[] { UserRequestKey.COL_0_REQUESTKEY },
                new Object[] { requestKey });
            if (resultRow != null)
            {
                if (Convert.ToDateTime(resultRow[UserRequestKey.COL_6_DEADLINE])
                    <= DateTime.Now)
                {
                    return null;
                }
            }
            return resultRow;

        }
        public static string QueryRequestKeyUserGUID(IDBExe dbexe, string requestKey)
        {
            var resultRow = QueryRequestKeyRow(dbexe, requestKey);
            if (resultRow != null)
            {
                return resultRow[UserRequestKey.COL_1_USERGUID].ToString();
            }
            else
            {
                return null;
            }
        }
        public static string QueryRequestKeyValue(IDBExe dbexe, string requestKey)
        {
            var resultRow = QueryRequestKeyRow(dbexe, requestKey);
            if (resultRow != null)
            {
                return resultRow[UserRequestKey.COL_4_VALUE].ToString();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Looks only at the newest key by CreateTime for this user and param; if that one has
        /// expired, null is returned even when an older key is still valid.
        /// </summary>
        public static string QueryReqeustKeyByUserGUID(IDBExe dbexe, string userGUID, KeyParam param)
        {
            DataRow resultRow = dbexe.QuerySingleDataRow(UserRequestKey.TABLE_NAME,
                new String[] { 
					UserRequestKey.COL_1_USERGUID,
                    UserRequestKey.COL_3_PARAM
				},
                new Object[] { 
					userGUID,
                    param
				},
                new string[] { 
					UserRequestKey.COL_2_CREATETIME +" DESC"
				});
            if (resultRow != null)
            {
                if (Convert.ToDateTime(resultRow[UserRequestKey.COL_6_DEADLINE])
                    <= DateTime.Now)
                {
                    return null;
                }
                return resultRow[UserRequestKey.COL_0_REQUESTKEY].ToString();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the row whatever its deadline, including keys expired by DeleteUserRequestKey.
        /// </summary>
        public static System.Data.DataRow QueryRequestKeyRow_IgnoreDeadLine(IDBExe dbexe, string requestKey)
        {
            DataRow resultRow = dbexe.QuerySingleDataRow(UserRequestKey.TABLE_NAME,
                new String[] { UserRequestKey.COL_0_REQUESTKEY },
                new Object[] { requestKey });
            return resultRow;
        }
        /// <summary>
        /// Value of the newest key by CreateTime for this user and param, whether or not it has
        /// expired.
        /// </summary>
        public static string QueryRequestKeyValue_IgnoreDeadLine(IDBExe dbexe, string userGuid, KeyParam param)
        {
            DataRow resultRow = dbexe.QuerySingleDataRow(UserRequestKey.TABLE_NAME,
                new String[] 
                { 
                    UserRequestKey.COL_1_USERGUID, 
                    UserRequestKey.COL_3_PARAM,
                }, 
                new object[] 
                { 
                    userGuid, 
                    param,
                }, 
                new string[] { UserRequestKey.COL_2_CREATETIME + " DESC" });
            if (resultRow == null)
            {
                return null;
            }
            return resultRow[UserRequestKey.COL_4_VALUE].ToString();
        }
    }

    /// <summary>
    /// Names of the request-key table and its columns; CommunityGUID is neither written nor read by
    /// the User methods here.
    /// </summary>
    public class UserRequestKey
    {
        public static readonly string TABLE_NAME = "UserRequestKey";
        public static readonly string COL_0_REQUESTKEY = "RequestKey";
        public static readonly string COL_1_USERGUID = "UserGUID";
        public static readonly string COL_2_CREATETIME = "CreateTime";
        public static readonly string COL_3_PARAM = "Param";
        public static readonly string COL_4_VALUE = "Value";
        public static readonly string COL_5_COMMUNITYGUID = "CommunityGUID";
        public static readonly string COL_6_DEADLINE = "DeadLine";
    }
}
