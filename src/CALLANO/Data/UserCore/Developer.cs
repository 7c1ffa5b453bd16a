/*
 * Developer is a UserStatus subtype whose DeveloperGUID property reads and writes the inherited
 * ElementGUID; each constructor forwards its arguments to the matching base constructor.
 */
using CALLANO.DBStructure;
using System.Data;

namespace CALLANO.Data.UserCore
{
    public class Developer : UserStatus
    {
        public string DeveloperGUID
        {
            get
            {
                return this.ElementGUID;
            }
            set
            {
                this.ElementGUID = value;
            }
        }
        public Developer(IDBExe dbexe) : base(dbexe) { }
        public Developer(DataRow DR, IDBExe dbexe) : base(DR, dbexe) { }
        public Developer(string DeveloperGUID, IDBExe dbexe) : base(DeveloperGUID, dbexe) { }
    }
}
