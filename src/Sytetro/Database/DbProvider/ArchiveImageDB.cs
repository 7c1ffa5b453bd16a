/*
 * Chooses a single SQL Server connection string for the archive image database the first time the
 * class is used, and every factory method reuses it. The static constructor reads three registry
 * values and compares one of them with a hash of the local baseboard ID, the storage ID and the
 * other two values. On a match it targets a local ArchiveImagePrivate database whose password is
 * derived from those values. On a mismatch or any error it uses the built-in remote server, and
 * that choice stays fixed while the process runs.
 */
using System;
using Microsoft.Win32;
using CALLANO.DBStructure;
using static Sytetro.CALDERIX.Device.LocalMachine;
using Sytetro.GuidUtility;
using System.Text;

namespace Sytetro.Database.DbProvider
{
    public class ArchiveImageDB {
        /// <summary>
        /// Set only once, in the static constructor; every public method reads it as is.
        /// </summary>
        private static readonly string MESSAGE_ARCHIVE_CONN;



        static ArchiveImageDB() {
            // 嘗試組隔離用的連線字串
            string isolatedConn = null;
            try {
                var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Sytetro\AgentAuth");
                if (key != null) {

                    // A missing value makes GetValue return null, and ToString on null throws; the
                    // catch below turns that into the remote fallback.
                    string value_key = key.GetValue("key", null).ToString();
                    if (!String.IsNullOrEmpty(value_key))
                    {
                        string value_code = key.GetValue("code", null).ToString();
                        string value_license = key.GetValue("license", null).ToString();
                        if (!String.IsNullOrEmpty(value_code) && !String.IsNullOrEmpty(value_license))
                        {

                            string MOTHERBOARD_ID = Baseboard.ID;
                            string HDD_ID = Sytetro.CALDERIX.Device.LocalMachine.Storage.ID;
                            //產生驗證碼：
                            string verifyData = HashString.ToSHAString(Encoding.UTF8.GetBytes(MOTHERBOARD_ID + ";" + HDD_ID + ";" + value_license + ";" + value_code + ";" + value_license + ";" + HDD_ID + ";" + MOTHERBOARD_ID), false);
                            // The stored key must equal the hash of the values joined in mirrored
                            // order: with baseboard M, storage H, license L and code C, the hashed
                            // text is "M;H;L;C;L;H;M", so values copied to other hardware fail
                            // here.
                            if (value_key.Equals(verifyData)) {

                                // The password is the hash of "code;license" (for example "C;L"),
                                // so it depends on the same registry values that passed the check.
                                isolatedConn = "server=localhost;uid=sa;pwd=" + HashString.ToSHAString(Encoding.UTF8.GetBytes(value_code + ";" + value_license), false) + ";database=ArchiveImagePrivate";
                            }
                        }
                    }
                }
            } catch (Exception) {
                // 任意錯誤都靜默處理，隔離連線不可用就走預設雲端
            }

            // Null covers a missing key, empty values, a hash mismatch, or any exception thrown
            // above, such as a failed hardware ID read.
            if (isolatedConn == null) {
                // 沒有啟用隔離，或者沒有設定：走包內建的雲端連線
                MESSAGE_ARCHIVE_CONN = "server=archivedb.example,85;uid=sa;pwd=YOUR_ARCHIVE_PASSWORD;database=ArchiveImage";
            } else {
                // 啟用了隔離，而且有設定隔離連線：使用本機 SQL Server 上的 ArchiveImagePrivate
                MESSAGE_ARCHIVE_CONN = isolatedConn;
            }
        }





        public static DbSession NewSession() {
            return new DbSessionMSSQL(ArchiveImageDB.MESSAGE_ARCHIVE_CONN);
        }

        public static IDBExe NewDbExe() {
            // 初始化DireaceSql物件：傳入連線字串給 IDBExe，以後面即可使用IDBExe進行執行：
            return DBConnCreator.GetIDBExe(CALLANO.DBStructure.DBType.MSSQL, ArchiveImageDB.MESSAGE_ARCHIVE_CONN);
        }

        /// <summary>
        /// Any exception from Open, not only a timeout, gives false; the connection is closed and
        /// disposed on both paths.
        /// </summary>
        public static bool CheckConnectable() {
            bool result = false;
            // The 6-second timeout is appended so an unreachable server reports false within about
            // that time.
            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(ArchiveImageDB.MESSAGE_ARCHIVE_CONN + ";Connection Timeout=6");
            try {
                conn.Open();
                result = true;
                conn.Close();
                conn.Dispose();
                conn = null;
            } catch {
                result = false;
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            return result;
        }




        /// <summary>
        /// Returns a connection that is not opened and not kept here; the caller opens and disposes
        /// it.
        /// </summary>
        public static System.Data.SqlClient.SqlConnection NewConnection()
        {
            return new System.Data.SqlClient.SqlConnection(ArchiveImageDB.MESSAGE_ARCHIVE_CONN);
        }
    }
}
