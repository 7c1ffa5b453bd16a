/*
 * Declares an empty class with no members.
 */
using CALLANO.Data.ElementStructure;
using CALLANO.DBStructure;

namespace CALLANO.Data.UserCore
{
    public class TelecomEngineer
    {
    }
}
