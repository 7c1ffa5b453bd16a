// Stand-in for Microsoft Sync Framework 2.1 (namespace Microsoft.Synchronization): where a database keeps its scopes.
// Sync Framework keeps each provisioned scope and its configuration in tables of the database itself; this stand-in
// keeps them in one table, [scope_info] (sync_scope_name, scope_config: the scope's description as XML), made by the
// first Apply. Every read and write goes through the SqlConnection the caller hands in (opened by the caller).
using System.Data.SqlClient;

namespace Microsoft.Synchronization
{
    static class ScopeTable
    {
        const int InvalidObjectName = 208;

        /// <summary>The scope's description as kept, or null when the database has no such scope (or no scope table yet).</summary>
        public static string Read(SqlConnection conn, string scopeName)
        {
            try
            {
                using (var cmd = Command(conn, "SELECT scope_config FROM [scope_info] WHERE sync_scope_name = @name", scopeName))
                {
                    return cmd.ExecuteScalar() as string;
                }
            }
            catch (SqlException ex) when (ex.Number == InvalidObjectName)
            {
                return null;
            }
        }

        public static void Write(SqlConnection conn, string scopeName, string config)
        {
            if (!Exists(conn, "scope_info"))
            {
                Run(conn, "CREATE TABLE [scope_info] ([sync_scope_name] nvarchar(100) NOT NULL PRIMARY KEY, [scope_config] nvarchar(max) NULL)");
            }
            using (var cmd = Command(conn, "INSERT INTO [scope_info] (sync_scope_name, scope_config) VALUES (@name, @config)", scopeName))
            {
                cmd.Parameters.AddWithValue("@config", config);
                cmd.ExecuteNonQuery();
            }
        }

        public static void Delete(SqlConnection conn, string scopeName)
        {
            using (var cmd = Command(conn, "DELETE FROM [scope_info] WHERE sync_scope_name = @name", scopeName))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Whether the table is there: a query of no rows on it.</summary>
        public static bool Exists(SqlConnection conn, string table)
        {
            try
            {
                Run(conn, "SELECT TOP 0 * FROM " + Quote(table));
                return true;
            }
            catch (SqlException ex) when (ex.Number == InvalidObjectName)
            {
                return false;
            }
        }

        public static string Quote(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        public static void Run(SqlConnection conn, string sql)
        {
            using (var cmd = Command(conn, sql, null))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public static SqlCommand Command(SqlConnection conn, string sql, string scopeName)
        {
            var cmd = new SqlCommand(sql, conn);
            if (scopeName != null) cmd.Parameters.AddWithValue("@name", scopeName);
            return cmd;
        }
    }
}
