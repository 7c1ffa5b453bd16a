/*
 * Builds an in-memory catalogue of stored files, each with the record it is attached to.
 * GetAllFileManagement reads every content row and every FileResource row and joins them on
 * ContentID. For each file whose reference type is outside a fixed list, it builds a FileParent,
 * which looks up the referenced record's display name and an IsPass flag according to that type.
 * Files whose parent yields no name are left out unless the type contains "UserDefine".
 * QueryKeyWordInDocument is a separate search by file name that returns content ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using CALLANO.DBStructure;
using System.Text.RegularExpressions;

/// <summary>
/// Plain holder for one resource's name, content type and id; FileResource.GetResources and
/// GetResourceHT fill it from a join of FileResource and FileResourceContent.
/// </summary>
public class ResContentType
{
    public string ResName;
    public string ContentType;
    public string ResID;
}

namespace CALLANO.Data.FileResourceCore
{
    public class FileManagement
    {
        #region Static Methods

        #region Static Col Name
        /// <summary>
        /// Column aliases used to read the rows of both queries in GetAllFileManagement; most point
        /// at FileResource column names, while ContentType and ContentSize are columns of
        /// FileResourceContent.
        /// </summary>
        public static readonly string COL_0_FILENAME = FileResource.COL_5_RESNAME;
        public static readonly string COL_1_FILETYPE = "ContentType";
        public static readonly string COL_2_RESDESCRIPT = FileResource.COL_6_RESDESCRIPT;
        public static readonly string COL_3_CONTENTID = "ContentID";
        public static readonly string COL_4_PARENTTYPE = FileResource.COL_8_RESREFERENCETYPE;
        public static readonly string COL_5_PARENTGUID = FileResource.COL_7_RESREFERENCE;
        public static readonly string COL_6_PARENTTIME = FileResource.COL_3_CREATETIME;
        public static readonly string COL_7_FileRESID = FileResource.COL_0_RESID;
        public static readonly string COL_8_CONTENTSIZE = "ContentSize";
        #endregion
        /// <summary>
        /// 取得系統使用檔案須整理的相關欄位
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, FileManagement> GetAllFileManagement(IDBExe dbExe)
        {
            // Keyed by ResID, so each resource appears at most once in the result.
            Dictionary<string, FileManagement> rtnArr = new Dictionary<string, FileManagement>();
            Dictionary<string, string> ContentTypeArr = new Dictionary<string, string>();
            Dictionary<string, int> ContentSizeArr = new Dictionary<string, int>();
            // Both lookup dictionaries below are keyed by ContentID, and later lookups for type
            // and size come only from these rows.
            DataTable ContentDt = dbExe.GetDataTable("SELECT ContentID,ContentType,ContentSize FROM FileResourceContent order by ContentID ");
            // Rows come newest first, which is the order in which entries are added to the result.
            DataTable ResDt = dbExe.GetDataTable("Select ResID,ContentID,ResName,ResReference,ResReferenceType,CreateTime from FileResource order by CreateTime desc ");
            foreach (DataRow row in ContentDt.Rows)
            {
                // Add throws if a ContentID appears twice, and Convert.ToInt32 throws on an empty
                // or non-numeric ContentSize; neither is caught here, so the whole call fails.
                ContentTypeArr.Add(row[COL_3_CONTENTID].ToString(), row[COL_1_FILETYPE].ToString());
                ContentSizeArr.Add(row[COL_3_CONTENTID].ToString(), Convert.ToInt32(row[COL_8_CONTENTSIZE].ToString()));
            }

            foreach (DataRow row in ResDt.Rows)
            {
                // Resources whose ContentID has no content row are skipped.
                if (ContentTypeArr.ContainsKey(row[COL_3_CONTENTID].ToString()))
                {
                    FileManagement tmp = new FileManagement();
                    tmp.FileContentID = row[COL_3_CONTENTID].ToString();
                    tmp.FileType = ContentTypeArr[row[COL_3_CONTENTID].ToString()];
                    tmp.FileResourceID = row[COL_7_FileRESID].ToString();
                    tmp.FileName = row[COL_0_FILENAME].ToString();
                    tmp.FileContentSize = ContentSizeArr[row[COL_3_CONTENTID].ToString()];
                    // The listed types are dropped from the result entirely; only other types,
                    // such as Movable, Topic, Pages, Contract or names containing "UserDefine",
                    // reach FileParent.
                    switch (row[COL_4_PARENTTYPE].ToString())
                    {
                        case "Other":
                        case "Assistant":
                        case "Lobby":
                        case "Copartner":
                        case "Users":
                        case "System":
                        case "Vote":
                        case "ConsumptiveMovable":
                        case "Goods":
                        case "PublicFacility":
                        case "Floor":
                        case ""://2014-01-22 修圖功能產生的圖，沒有設定ResReferenceType

                            break;
                        default:
                            // Any exception from FileParent, or from Add on a duplicate ResID, is
                            // caught, and that file is simply left out of the result.
                            try
                            {
                                FileParent parent = new FileParent(row, dbExe);
                                // A parent with an empty name is kept only when its type contains
                                // "UserDefine"; for example, a Topic whose GUID matches no row
                                // gives ParentName "" and the file is left out.
                                if (parent.ParentName != "" || parent.ParentType.IndexOf("UserDefine") > -1)
                                {
                                    tmp.ParentList.Add(parent);
                                    rtnArr.Add(tmp.FileResourceID, tmp);
                                }
                            }
                            catch { }
                            break;
                    }
                }
            }
            return rtnArr;
        }

        public static List<string> QueryKeyWordInDocument(string KValue, IDBExe dbExe)
        {
           // Matches ResName containing KValue anywhere; single quotes are doubled for the SQL
           // literal, and a null KValue becomes "", which matches every name. Grouping returns
           // each ContentID once, even when several resources share it.
           DataTable dt= dbExe.QuerySQL("SELECT ContentID FROM FileResource where ResName like '%" + (KValue ?? "").Replace("'", "''") + "%' Group by ContentID ");
           List<string> rtnArr = new List<string>();
           foreach (DataRow row in dt.Rows)
           {
               rtnArr.Add(row[COL_3_CONTENTID].ToString());
           }
           return rtnArr;
        }

        #endregion

        #region Public Properties
        /// <summary>
        /// 檔案名稱
        /// </summary>
        public String FileName = "";
        /// <summary>
        /// 檔案所屬類別(ContentTyp)
        /// </summary>
        public String FileType = "";
        /// <summary>
        /// 檔案ContentID
        /// </summary>
        public String FileContentID = "";
        /// <summary>
        /// 檔案資源編號(ResourceID)
        /// </summary>
        public String FileResourceID = "";
        /// <summary>
        /// 檔案內容大小(ContentSize)
        /// </summary>
        public int FileContentSize = 0;
        /// <summary>
        /// 檔案關聯性列表
        /// </summary>
        public List<FileParent> ParentList = new List<FileParent>();
        #endregion
        /// <summary>
        /// One record that a file is attached to, built from a FileResource row: its type, GUID and
        /// creation time, a display name looked up from the referenced table, and IsPass, which is
        /// true when the looked-up end time has passed or, for a Topic, when it is not live.
        /// </summary>
        public class FileParent
        {
            private IDBExe dbExe;
            /// <summary>
            /// 關聯檔案種類
            /// </summary>
            public string ParentType = Enum.GetName(typeof(FileResource.ReferenceType), FileResource.ReferenceType.Other);
            /// <summary>
            /// 關聯檔案GUID
            /// </summary>
            public string ParentGUID = "";
            /// <summary>
            /// 關聯檔案名稱
            /// </summary>
            public string ParentName = "";
            /// <summary>
            /// Comes from the FileResource row's CreateTime, not from the referenced record.
            /// </summary>
            public System.DateTime ParentTime;
            public bool IsPass = false;
            public FileParent(DataRow Row, IDBExe dbExe)
            {
                // An empty ResReferenceType falls back to the name "Other".
                ParentType = (string.IsNullOrEmpty(Row[COL_4_PARENTTYPE].ToString()) ? Enum.GetName(typeof(FileResource.ReferenceType), FileResource.ReferenceType.Other) : Row[COL_4_PARENTTYPE].ToString());
                ParentGUID = Row[COL_5_PARENTGUID].ToString();
                // Convert.ToDateTime throws when CreateTime is DBNull, so such a row never yields
                // a FileParent.
                ParentTime = Convert.ToDateTime(Row[COL_6_PARENTTIME]);
                this.dbExe = dbExe;
                if (ParentGUID != "")
                {
                    string strSQLTypeCheck = "";
                    // Every query returns ParentName and IsPass, and only Topic also returns
                    // IsPass2. Movable and Pages always report IsPass "false", and Contract's
                    // IsPass is its end date, BeginDate plus Period days. Pages and Contract rows
                    // must also be live to match.
                    switch (ParentType)
                    {
                        case "Movable":
                            strSQLTypeCheck = "SELECT  Name + ' (' + ID + ')' as ParentName,'false' AS IsPass From Movable where MovableGUID = '"+ParentGUID.Replace("'", "''")+"'";
                            break;
                        case "Topic":
                            strSQLTypeCheck = "SELECT Title as ParentName,EndTime as IsPass,IsLive as IsPass2 From Topic where TopicGUID = '"+ParentGUID.Replace("'", "''")+"'";
                            break;
                        case "Pages":
                            strSQLTypeCheck = "Select Title as ParentName,'false' AS IsPass From Pages where PageGUID ='" + ParentGUID.Replace("'", "''") + "' and IsLive='true'";
                            break;
                        case "Contract":
                            strSQLTypeCheck = "SELECT A1.Name + ' (' + A2.Name + ')' AS ParentName, DATEADD(DAY, A1.Period, A1.BeginDate) AS IsPass FROM Contract AS A1 INNER JOIN Copartner AS A2 ON A1._CopartnerGUID = A2.CopartnerGUID WHERE (A1.ContractGUID = '" + ParentGUID.Replace("'", "''") + "') and A1.IsLive='true' ";
                            break;
                    }
                    DataTable dt = dbExe.QuerySQL(strSQLTypeCheck);
                    if (dt.Rows.Count != 0)
                    {
                        ParentName = dt.Rows[0]["ParentName"].ToString();
                        // A leading "*" is replaced by the "[草稿]" prefix; for example, "*Plan"
                        // becomes "[草稿]Plan".
                        ParentName = ParentName.StartsWith("*") ? "[草稿]" + ParentName.Substring(1) : ParentName;
                        try
                        {
                            // Only the Topic query has an IsPass2 column, so for a Topic IsPass is
                            // true when EndTime has passed or IsLive is not true. For every other
                            // type, reading IsPass2 throws and the catch falls back to IsPass
                            // alone.
                            IsPass = IsPassCheck(dt.Rows[0]["IsPass"].ToString()) || !IsPassCheck(dt.Rows[0]["IsPass2"].ToString());
                        }
                        catch (Exception)
                        {
                            IsPass = IsPassCheck(dt.Rows[0]["IsPass"].ToString());
                        }

                    }
                    else
                    {
                        //特別檢查合約簽核資料
                        if (ParentType.Equals(Enum.GetName(typeof(FileResource.ReferenceType), FileResource.ReferenceType.Contract)))
                        {
                            // When no live contract matched, the contract is read again without
                            // the IsLive filter. If its _CopartnerGUID starts with "*", the rest
                            // of that value becomes ParentName ("*abc" gives "abc"), and the
                            // end-date check still sets IsPass.
                            DataRow rowContract = dbExe.QuerySingleDataRow("Contract",
                                                new string[] { "_CopartnerGUID", "DATEADD(DAY, Period, BeginDate) AS IsPass" },
                                                new string[] { "ContractGUID" },
                                                new object[] { ParentGUID }
                                            );
                            if (rowContract != null && rowContract["_CopartnerGUID"].ToString().StartsWith("*"))
                            {
                                ParentName = rowContract["_CopartnerGUID"].ToString().Substring(1);
                                IsPass = IsPassCheck(rowContract["IsPass"].ToString());
                                // Returning here skips the FileResource load below.
                                return;
                            }
                        }
                        FileResource resource = new FileResource(dbExe.ToSession(), Convert.ToString(Row[COL_7_FileRESID]));
                    }
                }
            }
            /// <summary>
            /// Interprets a value from the lookup queries. A parseable date counts as passed when
            /// it is earlier than DateTime.Now, and any other non-empty text goes through
            /// Convert.ToBoolean, so "true" and "false" work and anything else throws. An empty
            /// string gives false.
            /// </summary>
            private bool IsPassCheck(string checkString)
            {
                bool IsPassedCheck = false;
                DateTime EndTime;
                if (DateTime.TryParse(checkString, out EndTime))
                {
                    if (EndTime < DateTime.Now)
                        IsPassedCheck = true;
                }
                else if (!string.IsNullOrEmpty(checkString))
                {
                    IsPassedCheck = Convert.ToBoolean(checkString);
                }
                return IsPassedCheck;
            }
        }
    }
}
