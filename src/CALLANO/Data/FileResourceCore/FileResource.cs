/*
 * Manages FileResource rows, each of which names a stored content record (FileResourceContent) and
 * holds an owner, times, a description, a location and a reference to the record it belongs to.
 * CreateResource strips an optional "##spec#" name prefix, creates the content, then calls a
 * constructor that inserts the row at once. The id and row constructors load existing rows and
 * fetch the content lazily. Description and location share one column, joined by '^'. Static
 * helpers list, touch, delete and group resources by owner or reference, and deletion also removes
 * FileRelevance links.
 */
using System;
using System.IO;
using System.Data;
using Sytetro.GuidUtility;
using Sytetro.Database;
using System.Collections.Generic;
using System.Linq;

namespace CALLANO.Data.FileResourceCore
{
    public class FileResource
    {
        /// <summary>
        /// Stored as the member's name via Enum.GetName, not as its number, so renaming a member
        /// changes what new rows hold; the explicit values 200, 300 and 301 matter only to code
        /// that uses the number.
        /// </summary>
        public enum ReferenceType
        {
            Movable, ConsumptiveMovable, Topic, Goods, System,
            Floor, Lobby, Assistant, PublicFacility, Pages,
            Vote, Contract, Users, Copartner, Other, Monitor = 200, TodoThreadStartImage = 300, TodoThreadEndImage = 301
        }

        public const string TABLE_NAME = "FileResource";
        public const string COL_0_RESID = "ResID";
        public const string COL_1_RESOWNER = "ResOwner";
        public const string COL_2_CONETNTID = "ContentID";
        public const string COL_3_CREATETIME = "CreateTime";
        public const string COL_4_ACCESSTIME = "AccessTime";
        public const string COL_5_RESNAME = "ResName";
        public const string COL_6_RESDESCRIPT = "ResDescript";
        public const string COL_7_RESREFERENCE = "ResReference";
        public const string COL_8_RESREFERENCETYPE = "ResReferenceType";

        /// <summary>
        /// Set only by the two loading constructors; the lazy Content getter needs it.
        /// </summary>
        private DbSession _dbSession = null;

        /// <summary>
        /// Inserts a new row immediately, with a fresh ResID and both times set to now; the
        /// description is the name and the reference is the literal "none". content must not be
        /// null, because its ContentID is written.
        /// </summary>
        public FileResource(DbSession dbSession, string ownerId, string name, FileResourceContent content, ReferenceType type)
        {
            ResID = GuidString.New();
            ResOwnerID = ownerId; Content = content;
            ResCreateTime = ResAccessTime = DateTime.Now;
            ResName = name;
            ResDescript = name;
            ResReference = "none";
            ResReferenceType = Enum.GetName(typeof(ReferenceType), type);
            dbSession.Insert(TABLE_NAME,
                    new string[] { COL_0_RESID, COL_1_RESOWNER, COL_2_CONETNTID, COL_3_CREATETIME, COL_4_ACCESSTIME, COL_5_RESNAME, COL_6_RESDESCRIPT, COL_7_RESREFERENCE, COL_8_RESREFERENCETYPE },
                    new object[] { ResID, ResOwnerID, Content.ContentID, ResCreateTime, ResAccessTime, ResName, ResDescript, ResReference, ResReferenceType });
        }

        /// <summary>
        /// Same immediate insert as above, but with a description and reference from the caller;
        /// ContentId stays unset because Content is already held.
        /// </summary>
        public FileResource(DbSession dbSession, string ownerId, string name, FileResourceContent content,
                        string descript, string reference, ReferenceType type)
        {
            ResID = GuidString.New();
            ResOwnerID = ownerId; Content = content;
            ResCreateTime = ResAccessTime = DateTime.Now;
            ResName = name;
            ResDescript = descript;
            ResReference = reference;
            ResReferenceType = Enum.GetName(typeof(ReferenceType), type);
            dbSession.Insert(TABLE_NAME,
                    new string[] { COL_0_RESID, COL_1_RESOWNER, COL_2_CONETNTID, COL_3_CREATETIME, COL_4_ACCESSTIME, COL_5_RESNAME, COL_6_RESDESCRIPT, COL_7_RESREFERENCE, COL_8_RESREFERENCETYPE },
                    new object[] { ResID, ResOwnerID, Content.ContentID, ResCreateTime, ResAccessTime, ResName, ResDescript, ResReference, ResReferenceType });

        }

        /// <summary>
        /// Variant that takes the reference type as text and stores it exactly as given, without
        /// checking it against ReferenceType.
        /// </summary>
        public FileResource(DbSession dbSession, string ownerId, string name, FileResourceContent content,
                        string descript, string reference, string type)
        {
            ResID = GuidString.New();
            ResOwnerID = ownerId; Content = content;
            ResCreateTime = ResAccessTime = DateTime.Now;
            ResName = name;
            ResDescript = descript;
            ResReference = reference;
            ResReferenceType = type;
            dbSession.Insert(TABLE_NAME,
                    new string[] { COL_0_RESID, COL_1_RESOWNER, COL_2_CONETNTID, COL_3_CREATETIME, COL_4_ACCESSTIME, COL_5_RESNAME, COL_6_RESDESCRIPT, COL_7_RESREFERENCE, COL_8_RESREFERENCETYPE },
                    new object[] { ResID, ResOwnerID, Content.ContentID, ResCreateTime, ResAccessTime, ResName, ResDescript, ResReference, ResReferenceType });
        }

        /// <summary>
        /// Only for SaveToDB() can be used .
        /// </summary>
        public FileResource(DbSession dbSession, string resId)
        {
            ResID = resId;
            // Loads by id and throws "Unknown ResourceID" when no row exists; Content itself is
            // not read here.
            DataRow row = dbSession.QuerySingleDataRow(TABLE_NAME, new string[] { COL_0_RESID }, new object[] { resId });
            if (row != null)
            {
                ResOwnerID = row[COL_1_RESOWNER].ToString();
                ResCreateTime = Convert.ToDateTime(row[COL_3_CREATETIME]);
                ResAccessTime = Convert.ToDateTime(row[COL_4_ACCESSTIME]);
                ResName = row[COL_5_RESNAME].ToString();
                // ResDescript holds the description and location joined by '^', as SaveToDB writes
                // them: "Photo^Room 3" gives "Photo" and "Room 3". Text with no '^' gives an empty
                // location, and text with more than one '^' keeps only the first part, also with
                // an empty location.
                string[] ss = row[COL_6_RESDESCRIPT].ToString().Split('^');
                ResDescript = ss[0];
                ResLocation = (ss.Length == 2 ? ss[1] : "");
                ResReference = row[COL_7_RESREFERENCE].ToString();
                ResReferenceType = row[COL_8_RESREFERENCETYPE].ToString();
                ContentId = row[COL_2_CONETNTID].ToString();
                _dbSession = dbSession;
            }
            else
            {
                throw new Exception("Unknown ResourceID");
            }
        }

        /// <summary>
        /// Builds from a row already fetched, with the same '^' split; the row must contain every
        /// FileResource column.
        /// </summary>
        public FileResource(DbSession dbSession, DataRow row)
        {
            ResID = row[COL_0_RESID].ToString();
            ResOwnerID = row[COL_1_RESOWNER].ToString();
            ResCreateTime = Convert.ToDateTime(row[COL_3_CREATETIME]);
            ResAccessTime = Convert.ToDateTime(row[COL_4_ACCESSTIME]);
            ResName = row[COL_5_RESNAME].ToString();
            string[] ss = row[COL_6_RESDESCRIPT].ToString().Split('^');
            ResDescript = ss[0]; ResLocation = (ss.Length == 2 ? ss[1] : "");
            ResReference = row[COL_7_RESREFERENCE].ToString();
            ResReferenceType = row[COL_8_RESREFERENCETYPE].ToString();
            ContentId = row[COL_2_CONETNTID].ToString(); _dbSession = dbSession;
        }

        /// <summary>
        /// Writes back only the name, the description joined with the location, and the reference;
        /// owner, content, times and type are not updated. An empty ResID returns without opening a
        /// transaction, and an id with no row commits an empty transaction.
        /// </summary>
        public void SaveToDB(DbSession dbSession)
        {
            if (string.IsNullOrEmpty(ResID))
                return;
            dbSession.TransactionBegin();
            if (IsResIdExists(dbSession, ResID))
            {
                dbSession.Update(TABLE_NAME,
                            new string[] { COL_5_RESNAME, COL_6_RESDESCRIPT, COL_7_RESREFERENCE },
                            new object[] { ResName, ResDescript + "^" + ResLocation, ResReference },
                            new string[] { COL_0_RESID },
                            new object[] { ResID });
            }
            dbSession.TransactionCommit();
        }

        public string ResID { get; set; }

        public string ResOwnerID { get; set; }

        public DateTime ResCreateTime { get; private set; }

        public DateTime ResAccessTime { get; private set; }

        /// <summary>
        /// Filled only when a resource is loaded from the database; the creating constructors leave
        /// it null and hold Content directly.
        /// </summary>
        public String ContentId { get; private set; }

        private FileResourceContent _Content = null;

        public FileResourceContent Content
        {
            get
            {
                // Loads on first read through _dbSession, which only the loading constructors set;
                // returns null when there is neither a content object nor a ContentId.
                if (_Content == null && !string.IsNullOrEmpty(ContentId))
                {
                    Content = FileResourceContent.GetResourceContent(_dbSession, ContentId);
                }
                return _Content;
            }
            private set
            {
                _Content = value;
            }
        }

        public String ResName { get; set; }
        public String ResDescript { get; set; }
        public String ResLocation { get; set; }
        public String ResReference { get; set; }
        public String ResReferenceType { get; set; }

        /// <summary>
        /// Creates the content first and then the row, whose description is the name and whose
        /// reference is "none"; a null content result throws before any FileResource row is
        /// written.
        /// </summary>
        public static FileResource CreateResource(DbSession dbSession,
            string ownerId, string name, string type, byte[] data, ReferenceType Rtype)
        {
            string SpecialArg = null;
            // A name starting with "##spec#" carries an extra argument: "##spec#photo#thumb.jpg"
            // becomes the name "photo.jpg" with SpecialArg "thumb". If the part before the
            // extension does not split into exactly two pieces on '#', only the prefix is removed
            // and SpecialArg stays null. A null name throws here.
            if (name.StartsWith("##spec#"))
            {
                name = name.Substring(7);
                string head = System.IO.Path.GetFileNameWithoutExtension(name);
                string tail = System.IO.Path.GetExtension(name);
                string[] args = head.Split('#');
                if (args.Length == 2)
                {
                    name = args[0] + tail;
                    SpecialArg = args[1];
                }
            }

            FileResourceContent content = FileResourceContent.CreateResourceContent(dbSession, type, data, SpecialArg);
            if (content == null)
            {
                throw new Exception("Can't create content data");
            }
            return new FileResource(dbSession, ownerId, name, content, Rtype);
        }

        /// <summary>
        /// Same name parsing and content creation; the description and reference come from the
        /// caller.
        /// </summary>
        public static FileResource CreateResource(DbSession dbSession,
            string ownerId, string name, string type, byte[] data, string descript, string reference, ReferenceType Rtype)
        {
            string SpecialArg = null;
            if (name.StartsWith("##spec#"))
            {
                name = name.Substring(7);
                string head = System.IO.Path.GetFileNameWithoutExtension(name);
                string tail = System.IO.Path.GetExtension(name);
                string[] args = head.Split('#');
                if (args.Length == 2)
                {
                    name = args[0] + tail;
                    SpecialArg = args[1];
                }
            }

            FileResourceContent content = FileResourceContent.CreateResourceContent(dbSession, type, data, SpecialArg);
            if (content == null)
            {
                throw new Exception("Can't create content data");
            }
            return new FileResource(dbSession, ownerId, name, content, descript, reference, Rtype);
        }

        /// <summary>
        /// Same again, with the reference type stored as the given text.
        /// </summary>
        public static FileResource CreateResource(DbSession dbSession,
            string ownerId, string name, string type, byte[] data, string descript, string reference, string Rtype)
        {
            string SpecialArg = null;
            if (name.StartsWith("##spec#"))
            {
                name = name.Substring(7);
                string head = System.IO.Path.GetFileNameWithoutExtension(name);
                string tail = System.IO.Path.GetExtension(name);
                string[] args = head.Split('#');
                if (args.Length == 2)
                {
                    name = args[0] + tail;
                    SpecialArg = args[1];
                }
            }

            FileResourceContent content = FileResourceContent.CreateResourceContent(dbSession, type, data, SpecialArg);
            if (content == null)
            {
                throw new Exception("Can't create content data");
            }
            return new FileResource(dbSession, ownerId, name, content, descript, reference, Rtype);
        }

        /// <summary>
        /// Returns null when the id is unknown, whereas the id constructor throws.
        /// </summary>
        public static FileResource GetResource(DbSession dbSession, string resourceId)
        {
            var row = dbSession.QuerySingleDataRow(TABLE_NAME, new string[] { COL_0_RESID }, new object[] { resourceId });
            if (row != null)
            {
                return new FileResource(dbSession, row);
            }
            return null;
        }

        /// <summary>
        /// Returns the ids of every resource owned by ownerId, or an empty list when there are
        /// none.
        /// </summary>
        public static List<string> GetResourceIds(DbSession dbSession, string ownerId)
        {
            DataTable table = dbSession.QueryDataTable(TABLE_NAME,
                        new string[] { COL_0_RESID }, new string[] { COL_1_RESOWNER }, new object[] { ownerId }, new string[] { COL_5_RESNAME });
            List<string> resourceIds = new List<string>();
            foreach (DataRow row in table.Rows)
            {
                resourceIds.Add(row[COL_0_RESID].ToString());
            }
            return resourceIds;
        }

        /// <summary>
        /// Sets AccessTime to now without loading the row; an unknown id matches no row, so nothing
        /// changes.
        /// </summary>
        public static void UpdateResourceAccessTime(DbSession dbSession, string resourceId)
        {
            dbSession.Update(TABLE_NAME,
                    new string[] { COL_4_ACCESSTIME },
                    new object[] { DateTime.Now },
                    new string[] { COL_0_RESID },
                    new object[] { resourceId });
        }

        /// <summary>
        /// Order matters: links are removed first, then the ContentID is read, the row is deleted
        /// and UnlinkContent is called with that id. When the row does not exist, only the link
        /// delete runs. Any exception rolls back and is not rethrown.
        /// </summary>
        public static void DeleteResource(DbSession dbSession, string resourceId)
        {
            dbSession.TransactionBegin();
            try
            {
                //刪除關聯資料，如果關聯資料刪除後，需再檢查檔案是否仍有其他關聯。2014-03-07
                FileRelevance.DeleteResourceRelevance(dbSession, resourceId, false);
                DataRow row = dbSession.QuerySingleDataRow(TABLE_NAME,
                                        new string[] { COL_2_CONETNTID },
                                        new string[] { COL_0_RESID },
                                        new object[] { resourceId });
                if (row != null)
                {
                    string contentId = row[COL_2_CONETNTID].ToString();
                    dbSession.Delete(TABLE_NAME,
                            new string[] { COL_0_RESID },
                            new object[] { resourceId });
                    FileResourceContent.UnlinkContent(dbSession, contentId);
                    //直接刪除不關聯資料 2014-03-11
                }
                dbSession.TransactionCommit();
            }
            catch (Exception)
            {
                dbSession.TransactionRollback();
            }
        }

        /// <summary>
        /// Deletes each resource owned by ownerGuid through DeleteResource, which opens its own
        /// transaction inside this one and catches its own exceptions.
        /// </summary>
        public static void DeleteResourceByOwner(DbSession dbSession, string ownerGuid)
        {
            dbSession.TransactionBegin();
            try
            {
                //刪除關聯資料，如果關聯資料刪除後，需再檢查檔案是否仍有其他關聯。2014-03-07
                DataTable resourceList = dbSession.QueryDataTable(TABLE_NAME,
                                          new string[] { COL_0_RESID },
                                          new string[] { COL_1_RESOWNER },
                                          new object[] { ownerGuid });
                foreach (DataRow row in resourceList.Rows)
                {
                    DeleteResource(dbSession, row[COL_0_RESID].ToString());
                }

                dbSession.TransactionCommit();
            }
            catch (Exception)
            {
                dbSession.TransactionRollback();
            }
        }

        /// <summary>
        /// True when at least one row has this ResID.
        /// </summary>
        public static bool IsResIdExists(DbSession dbSession, string resourceId)
        {
            int count = dbSession.QueryScaleData(TABLE_NAME,
                            new string[] { COL_0_RESID },
                            new object[] { resourceId });
            return count > 0;
        }

        /// <summary>
        /// Counts the resources that point at the same content id, since several resources can
        /// share one content row.
        /// </summary>
        public static int GetContentLinkCount(DbSession dbSession, string contentId)
        {
            int count = dbSession.QueryScaleData(TABLE_NAME, new string[] { COL_2_CONETNTID }, new object[] { contentId });
            return count;
        }

        //**** Migrate From FILES, Ver 1.3 ****\\
        public static string GetResourceList(DbSession dbSession, string topicId)
        {
            // Matches references that start with topicId, so a topic id that is a prefix of
            // another also picks up that one's rows. The ids are joined with ';', as in "a;b", or
            // give "" when nothing matches.
            DataTable resourceList = dbSession.QueryDataTable(TABLE_NAME,
                                          new string[] { COL_7_RESREFERENCE },
                                          new DbSession.WhereOp[] { DbSession.WhereOp.LIKE },
                                          new object[] { topicId + "%" },
                                          new string[] { COL_5_RESNAME });
            List<string> resourceIds = new List<string>();
            foreach (DataRow row in resourceList.Rows)
            {
                resourceIds.Add(row[COL_0_RESID].ToString());
            }
            return String.Join(";", resourceIds);
        }

        public static ResContentType[] GetResources(DbSession dbSession, string topicId)
        {
            // Exact match on ResReference, joined to the content table for ContentType, so
            // resources without a content row are left out; a null topicId is treated as "".
            string SqlStr = "SELECT FileResource.ResName , FileResourceContent.ContentType, FileResource.ResID"
                            + " FROM FileResource INNER JOIN  FileResourceContent ON FileResource.ContentID = FileResourceContent.ContentID"
                            + " WHERE(FileResource.ResReference = '" + (topicId ?? "").Replace("'", "''") + "')";

            var table = dbSession.QueryDataTable(SqlStr);
            var resTypeList = new List<ResContentType>();
            foreach (DataRow row in table.Rows)
            {
                var restype = new ResContentType();
                restype.ResName = row[COL_5_RESNAME].ToString();
                restype.ContentType = row["ContentType"].ToString();
                restype.ResID = row[COL_0_RESID].ToString();
                resTypeList.Add(restype);
            }

            // Sorted by ResName in memory with the default string comparer.
            var restypeArray = resTypeList.OrderBy(o => o.ResName).ToArray();
            return restypeArray;
        }
        //**** Migrate From FILES, Ver 1.3 End ****\\

        //*語音留言批次抓取
        public static System.Collections.Generic.Dictionary<string, string> GetResourceList(DbSession dbSession, string[] ResrefernceGUIDArr)
        {
            // Selects rows whose ResReference is in the array and gathers each reference's ResIDs
            // into one ';'-joined string; for example, two rows for reference X with ids r1 then
            // r2 give X mapped to "r1;r2". References with no rows are absent from the result.
            DataTable table = dbSession.QueryDataTable(TABLE_NAME,
                                          new string[] { COL_7_RESREFERENCE },
                                          new DbSession.WhereOp[] { DbSession.WhereOp.IN },
                                          new object[] { ResrefernceGUIDArr },
                                          new string[] { COL_3_CREATETIME });
            System.Collections.Generic.Dictionary<string, string> Rtn = new System.Collections.Generic.Dictionary<string, string>();
            foreach (DataRow row in table.Rows)
            {
                string Key = row[COL_7_RESREFERENCE].ToString();
                if (Rtn.ContainsKey(Key))
                {
                    Rtn[Key] += ";" + row[COL_0_RESID].ToString();
                }
                else
                {
                    Rtn.Add(Key, row[COL_0_RESID].ToString());
                }
            }
            return Rtn;
        }

        //*批次抓取多項型態建立預設集合Hashtable
        public static System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ResContentType>> GetResourceHT(DbSession dbSession, string[] ResrefernceGUIDArr)
        {
            // Quotes each id and doubles embedded quotes, so {"a", "b'c"} gives 'a','b''c'. A null
            // entry becomes '', and an empty array gives '' alone, which matches only empty
            // references. A null array throws.
            string SqlStrTmp = "'" + string.Join("','", ResrefernceGUIDArr.Select(s => s == null ? s : s.Replace("'", "''"))) + "'";
            string SqlStr = "SELECT FileResource.ResName , FileResourceContent.ContentType,FileResource.ResReference, FileResource.ResID"
                            + " FROM FileResource INNER JOIN  FileResourceContent ON FileResource.ContentID = FileResourceContent.ContentID"
                            + " WHERE(FileResource.ResReference in  (" + SqlStrTmp + "))";
            var table = dbSession.QueryDataTable(SqlStr);

            System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ResContentType>> Rtn = new System.Collections.Generic.Dictionary<string, List<ResContentType>>();
            // Each reference gets its list when its first row arrives; order within a list follows
            // the rows as returned, since the query has no ORDER BY.
            foreach (DataRow row in table.Rows)
            {
                string Key = row[COL_7_RESREFERENCE].ToString();
                ResContentType item = new ResContentType();
                item.ResName = row[COL_5_RESNAME].ToString();
                item.ContentType = row["ContentType"].ToString();
                item.ResID = row[COL_0_RESID].ToString();
                if (!Rtn.ContainsKey(Key))
                {
                    List<ResContentType> list = new List<ResContentType>();
                    Rtn.Add(Key, list);
                }
                Rtn[Key].Add(item);
            }
            return Rtn;
        }
    }
}
