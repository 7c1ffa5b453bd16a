/*
 * Stores binary content in a database table keyed by a content ID, loading size and type when an
 * instance is built and the bytes only when they are read. CreateResourceContent picks an ID (the
 * given one, or the SHA-1 hex of the data), writes the row inside a transaction, then builds an
 * instance. GetResourceContent checks existence first, so a missing ID gives null instead of the
 * constructor's exception. UnlinkContent deletes a row only when FileResource reports no links to
 * it.
 */
using System;
using Sytetro.Database;
using System.Data;
using CALLANO.DBStructure;
using System.Security.Cryptography;

namespace CALLANO.Data.FileResourceCore
{
	public class FileResourceContent
	{
		private DbSession _dbSession;
		public const string TABLE_NAME = "FileResourceContent";
		public const string COL_0_CONTENTID = "ContentID";
		public const string COL_1_SIZE = "ContentSize";
		public const string COL_2_TYPE = "ContentType";
		public const string COL_3_DATA = "ContentData";

		public FileResourceContent(DbSession dbSession, string contentId)
		{
			_dbSession = dbSession;
			this.ContentID = contentId;
			// Only size and type are loaded here; the bytes are fetched separately by Data.
			DataRow dr = dbSession.QuerySingleDataRow(TABLE_NAME, new string[] { COL_1_SIZE, COL_2_TYPE }, new string[] { COL_0_CONTENTID }, new object[] { this.ContentID });
			if (dr != null)
			{
				this.Size = Convert.ToInt32(dr[COL_1_SIZE]);
				this.Type = dr[COL_2_TYPE].ToString();
			}
			else
			{
				throw new Exception("Content ID : " + contentId + " not found.");
			}
		}

		public string ContentID { get; private set; }
		public string Type { get; private set; }
		public int Size { get; private set; }
		public byte[] Data
		{
			get
			{
				// Each read runs a new query, and gives null if the row is gone by then.
				DataRow dr = _dbSession.QuerySingleDataRow(TABLE_NAME, new string[] { COL_3_DATA }, new string[] { COL_0_CONTENTID }, new object[] { ContentID });
				if (dr != null)
				{
					return (byte[])dr[COL_3_DATA];
				}
				else
				{
					return null;
				}
			}
		}

		public static FileResourceContent CreateResourceContent(DbSession dbSession, string type, byte[] data, string specId)
		{
            string contentId;
            if (!string.IsNullOrEmpty(specId))
                contentId = specId;
            else
            {
                SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
                byte[] sha1Buffer = sha1.ComputeHash(data);
                // A 20-byte hash becomes 40 uppercase hex characters, so identical data always
                // maps to the same ID.
                contentId = BitConverter.ToString(sha1Buffer).Replace("-", "");
            }

			try
			{
				dbSession.TransactionBegin();
				if (!IsContentIdExists(dbSession, contentId))
				{
					dbSession.Insert(TABLE_NAME, new string[] { COL_0_CONTENTID, COL_1_SIZE, COL_2_TYPE, COL_3_DATA }, new object[] { contentId, data.Length, type, data });
				}
				else if (string.IsNullOrEmpty(specId))
				{
					dbSession.Update(TABLE_NAME, new string[] { COL_1_SIZE, COL_2_TYPE, COL_3_DATA }, new object[] { data.Length, type, data }, new string[] { COL_0_CONTENTID }, new object[] { contentId });
				}
				dbSession.TransactionCommit();
			}
			catch(Exception)
			{
				dbSession.TransactionRollback();
				// Any failure, including in the existence check, is reported only as null.
				return null;
			}
			
			return new FileResourceContent(dbSession, contentId);
		}

		public static FileResourceContent GetResourceContent(DbSession dbSession, string contentId)
		{
			if (string.IsNullOrEmpty(contentId))
				return null;

			FileResourceContent result = null;
			dbSession.TransactionBegin();
			if (IsContentIdExists(dbSession, contentId))
				result = new FileResourceContent(dbSession, contentId);
			dbSession.TransactionCommit();

			return result;
		}

		public static void UnlinkContent(DbSession dbSession, string contentId)
		{
			dbSession.TransactionBegin();
			try
			{
				// The row is kept while any FileResource still links to this content.
				if (FileResource.GetContentLinkCount(dbSession, contentId) == 0)
				{
					dbSession.Delete(TABLE_NAME, new string[] { COL_0_CONTENTID }, new object[] { contentId });
				}
				dbSession.TransactionCommit();
			}
			catch (Exception)
			{
				// Errors are swallowed, so the caller cannot tell whether the delete happened.
				dbSession.TransactionRollback();
			}
		}

		public static bool IsContentIdExists(DbSession dbSession, string contentId)
		{
			int c = dbSession.QueryScaleData(TABLE_NAME, new string[] { COL_0_CONTENTID }, new object[] { contentId });
			return c > 0;
		}
	}
}
