/*
 * Lists supported database kinds; MSSQL, value 0, is its only member.
 */
namespace CALLANO.DBStructure
{
    public enum DBType
    {
        MSSQL = 0
    };
}
