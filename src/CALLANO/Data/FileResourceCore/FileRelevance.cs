/*
 * Stores links in the FileRelevance table between a FileResource and an element identified by a
 * GUID, an element type and a key. An instance is either built new, with a fresh RelevanceID, and
 * written by AddToDB, or loaded from a row; UpdateToDB and DeleteToDB both act on that
 * RelevanceID. The static helpers create a resource and its link together, delete links with or
 * without their resources, and list the links or resources for one element and key. The create and
 * delete helpers run inside a transaction, roll back on any exception and do not rethrow.
 */
using System;
using System.Data;
using Sytetro.GuidUtility;
using Sytetro.Database;

namespace CALLANO.Data.FileResourceCore
{
    public class FileRelevance
    {
        public static readonly string TABLE_NAME = "FileRelevance";

        public static readonly string COL_0_GUID = "RelevanceID";
        public static readonly string COL_1_ELEMENTID = "ElementGUID";
        public static readonly string COL_2_ELEMENTTYPE = "ElementType";
        public static readonly string COL_3_RESID = "ResID";
        public static readonly string COL_4_RESKEY = "ResKey";

        /// <summary>
        /// Primary key; set once in each constructor and read-only afterwards.
        /// </summary>
        private String _relevanceId = "";

        /// <summary>
        /// Only builds the object; nothing is written until AddToDB. ResID is copied from resource,
        /// so resource must not be null.
        /// </summary>
        public FileRelevance(DbSession dbSession, string elementGUID, string elementType, string key, FileResource resource)
        {
            _relevanceId = GuidString.New();
            ElementGUID = elementGUID;
            ElementType = elementType;
            ResID = resource.ResID;
            ResKey = key;
        }

        /// <summary>
        /// Loads a link by RelevanceID. A missing row throws, and every exception, including that
        /// one, is rethrown as a new Exception whose message is the original's full ToString text.
        /// </summary>
        public FileRelevance(DbSession dbSession, string relevanceId)
        {
            _relevanceId = relevanceId;
            try
            {
                DataRow row = dbSession.QuerySingleDataRow(TABLE_NAME, new string[] { COL_0_GUID }, new string[] { relevanceId });
                if (row != null)
                {
                    ElementGUID = row[COL_1_ELEMENTID].ToString();
                    ElementType = row[COL_2_ELEMENTTYPE].ToString();
                    ResID = row[COL_3_RESID].ToString();
                    ResKey = row[COL_4_RESKEY].ToString();
                }
                else
                {
                    throw new Exception("unknow revelanceId");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Reads all five columns from an already fetched row, as the lookups below need; a row
        /// missing any of them throws.
        /// </summary>
        public FileRelevance(DataRow row)
        {
            _relevanceId = row[COL_0_GUID].ToString();
            ElementGUID = row[COL_1_ELEMENTID].ToString();
            ElementType = row[COL_2_ELEMENTTYPE].ToString();
            ResID = row[COL_3_RESID].ToString();
            ResKey = row[COL_4_RESKEY].ToString();
        }

        public string RelevanceID { get { return _relevanceId; } }

        public String ResKey { get; set; }

        public String ElementGUID { get; set; }

        public String ElementType { get; set; }

        public String ResID { get; set; }

        public void AddToDB(DbSession dbSession)
        {
            dbSession.Insert(TABLE_NAME,
                     new string[] { COL_0_GUID, COL_1_ELEMENTID, COL_2_ELEMENTTYPE, COL_3_RESID, COL_4_RESKEY },
                     new object[] { _relevanceId, ElementGUID, ElementType, ResID, ResKey });
        }

        /// <summary>
        /// Rewrites every column except the key, matched on RelevanceID.
        /// </summary>
        public void UpdateToDB(DbSession dbSession)
        {
            dbSession.Update(TABLE_NAME,
                    new string[] { COL_1_ELEMENTID, COL_2_ELEMENTTYPE, COL_3_RESID, COL_4_RESKEY },
                    new object[] { ElementGUID, ElementType, ResID, ResKey },
                    new string[] { COL_0_GUID },
                    new object[] { _relevanceId });
        }

        public virtual void DeleteToDB(DbSession dbSession)
        {
            dbSession.Delete(TABLE_NAME,
                    new string[] { COL_0_GUID },
                    new object[] { _relevanceId });
        }

        /// <summary>
        /// Creates the content, the FileResource row and the link in one transaction. The file name
        /// also serves as the resource's description, and elementGUID as its reference. Any
        /// failure, including CreateResource throwing when no content is made, rolls everything
        /// back and returns null instead of throwing.
        /// </summary>
        public static FileResource AddElementRelevance(DbSession dbSession, string elementGUID, string elementType,
                                          string ownerId, string key, string name, string type, byte[] data,FileResource.ReferenceType Rtype)
        {
            try
            {
                dbSession.TransactionBegin();
                FileResource resource = FileResource.CreateResource(dbSession, ownerId, name, type, data,name,elementGUID,Rtype);
                FileRelevance relevance = new FileRelevance(dbSession, elementGUID, elementType, key, resource);
                relevance.AddToDB(dbSession);
                dbSession.TransactionCommit();
                return resource;
            }
            catch (Exception)
            {
                dbSession.TransactionRollback();
                return null;

            }
        }

        /// <summary>
        /// Deletes every link that points at resId. With recurive true, the resource itself is then
        /// removed through FileResource.DeleteResource, which deletes links again with recurive
        /// false, so the two calls do not loop.
        /// </summary>
        public static void DeleteResourceRelevance(DbSession dbSession, string resId, bool recurive = true)
        {
            try
            {
                dbSession.TransactionBegin();
                dbSession.Delete(TABLE_NAME,
                    new string[] { COL_3_RESID },
                    new object[] { resId }
                );
                if (recurive)
                {
                    FileResource.DeleteResource(dbSession, resId);
                }
                dbSession.TransactionCommit();
            }
            catch (Exception)
            {
                dbSession.TransactionRollback();
            }
        }

        public static void DeleteElementRelevances(DbSession dbSession, string elementGUID, string key)
        {
            try
            {
                dbSession.TransactionBegin();
                // ResIDs are collected before anything is deleted, because deleting each resource
                // also removes its links, including links from other elements to the same
                // resource.
                DataTable relations = dbSession.QueryDataTable(TABLE_NAME,
                                                        new string[] { COL_3_RESID },
                                                        new string[] { COL_1_ELEMENTID, COL_4_RESKEY },
                                                        new object[] { elementGUID, key });
                foreach (DataRow row in relations.Rows)
                {
                    FileResource.DeleteResource(dbSession, row[COL_3_RESID].ToString());
                }
                // Removes any rows for this element and key left after the per-resource deletes.
                dbSession.Delete(TABLE_NAME,
                    new string[] { COL_1_ELEMENTID, COL_4_RESKEY },
                    new object[] { elementGUID, key });
                dbSession.TransactionCommit();
            }
            catch (Exception)
            {
                dbSession.TransactionRollback();
            }
        }

        /// <summary>
        /// Returns one link for the resource, or null when none exists; if several elements link
        /// the same resource, only the row that QuerySingleDataRow returns is used.
        /// </summary>
        public static FileRelevance GetResourceRelevance(DbSession dbSession, string resId)
        {
            DataRow row = dbSession.QuerySingleDataRow(TABLE_NAME, new string[] { COL_3_RESID }, new object[] { resId });
            if (row != null)
            {
                return new FileRelevance(row);
            }
            return null;
        }

        public static FileRelevance[] GetElementRelevances(DbSession dbSession, string elementGUID, string key)
        {
            DataTable table = dbSession.QueryDataTable(TABLE_NAME, new string[] { COL_1_ELEMENTID, COL_4_RESKEY }, new object[] { elementGUID, key });
            System.Collections.Generic.List<FileRelevance> revances = new System.Collections.Generic.List<FileRelevance>();
            foreach (DataRow row in table.Rows)
            {
                revances.Add(new FileRelevance(row));
            }
            return revances.ToArray();
        }

        /// <summary>
        /// Resolves each linked ResID through FileResource.GetResource and skips ids whose resource
        /// row no longer exists.
        /// </summary>
        public static FileResource[] GetElementResources(DbSession dbSession, string elementGUID, string key)
        {
            DataTable table = dbSession.QueryDataTable(TABLE_NAME,
                                            new string[] { COL_3_RESID },
                                            new string[] { COL_1_ELEMENTID, COL_4_RESKEY },
                                            new object[] { elementGUID, key });
            System.Collections.Generic.List<FileResource> resourceList = new System.Collections.Generic.List<FileResource>();
            foreach (DataRow row in table.Rows)
            {
                FileResource resource = FileResource.GetResource(dbSession, row[COL_3_RESID].ToString());
                if (resource != null)
                {
                    resourceList.Add(resource);
                }
            }
            return resourceList.ToArray();
        }
    }
}
