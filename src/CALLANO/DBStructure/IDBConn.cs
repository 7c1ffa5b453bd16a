/*
 * Describes a connection by type name, assembly name and connection string.
 */
using Sytetro.Database;

namespace CALLANO.DBStructure
{
    public interface IDBConn
    {
        string DBType { get; }
        string ConnectionString { get; set; }
        string DBAssemblyName { get;}
    };
}
