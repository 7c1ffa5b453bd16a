/*
 * ManagementCommittee is a UserStatus subtype whose ManagementCommitteeGUID property maps directly
 * onto the inherited ElementGUID, with each constructor passing straight through to the matching
 * base constructor.
 */
using CALLANO.DBStructure;
using System.Data;

namespace CALLANO.Data.UserCore
{
    public class ManagementCommittee : UserStatus
    {
        public string ManagementCommitteeGUID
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
        public ManagementCommittee(IDBExe dbexe) : base(dbexe) { }
        public ManagementCommittee(DataRow DR, IDBExe dbexe) : base(DR, dbexe) { }
        public ManagementCommittee(string ManagementCommitteeGUID, IDBExe dbexe) : base(ManagementCommitteeGUID, dbexe) { }
    }
}
