// Stand-in for Microsoft Sync Framework 2.1 (namespace Microsoft.Synchronization.Data): the descriptions of a sync
// scope and of its tables, and the creation option of provisioning. A table's description is its name and its
// columns (name, T-SQL type, nullability) as SqlSyncDescriptionBuilder reads them; a scope's description is kept as
// XML in the database's scope table (see ScopeTable.cs).
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Synchronization.Data
{
    /// <summary>What provisioning does with a described table that the database does not have.</summary>
    public enum DbSyncCreationOption
    {
        /// <summary>leave it missing (the default)</summary>
        Skip,
        /// <summary>create it, or use the one that is there</summary>
        CreateOrUseExisting
    }

    /// <summary>A sync scope: its name and the tables it syncs.</summary>
    public class DbSyncScopeDescription
    {
        internal readonly string ScopeName;

        public List<DbSyncTableDescription> Tables { get; } = new List<DbSyncTableDescription>();

        public DbSyncScopeDescription(string scopeName)
        {
            ScopeName = scopeName;
        }

        internal string ToXml()
        {
            return new XElement("scope", new XAttribute("name", ScopeName),
                Tables.Select(t => new XElement("table", new XAttribute("name", t.TableName),
                    t.Columns.Select(c => new XElement("column", new XAttribute("name", c.Name), new XAttribute("type", c.Type), new XAttribute("nullable", c.Nullable)))))).ToString();
        }

        internal static DbSyncScopeDescription FromXml(string xml)
        {
            XElement scope = XElement.Parse(xml);
            var description = new DbSyncScopeDescription((string)scope.Attribute("name"));
            foreach (XElement t in scope.Elements("table"))
            {
                var table = new DbSyncTableDescription((string)t.Attribute("name"));
                table.Columns.AddRange(t.Elements("column").Select(c => new DbSyncColumn((string)c.Attribute("name"), (string)c.Attribute("type"), (bool)c.Attribute("nullable"))));
                description.Tables.Add(table);
            }
            return description;
        }
    }

    /// <summary>A table of a sync scope, with its columns.</summary>
    public class DbSyncTableDescription
    {
        internal readonly string TableName;
        internal readonly List<DbSyncColumn> Columns = new List<DbSyncColumn>();

        internal DbSyncTableDescription(string tableName)
        {
            TableName = tableName;
        }
    }

    class DbSyncColumn
    {
        public readonly string Name, Type;
        public readonly bool Nullable;

        public DbSyncColumn(string name, string type, bool nullable)
        {
            Name = name;
            Type = type;
            Nullable = nullable;
        }
    }
}
