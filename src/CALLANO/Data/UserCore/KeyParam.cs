/*
 * Named codes grouped by numeric range: 0–3, 10–13, then single values at 20, 30 and 40.
 */
namespace CALLANO.Data.UserCore
{
    using System;

    public enum KeyParam
    {
        User = 0,
        Email = 1,
        Password = 2,
        ID = 3,

        Create = 10,
        Upgrade = 11,
        Convert = 12,
        Upgrade_3rdParty = 13,
        Email_Extened = 20,
        DisposableLogin= 30,
        Community = 40
    }
}
