/*
 * ElectricalCompanyReporter is a UserStatus subtype that exposes the inherited ElementGUID under
 * its own GUID property name; its three constructors just forward their arguments to the matching
 * UserStatus constructors.
 */
using CALLANO.DBStructure;
using System.Data;
namespace CALLANO.Data.UserCore
{
    public class ElectricalCompanyReporter : UserStatus
    {
        public string ElectricalCompanyReporterGUID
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
        public ElectricalCompanyReporter(IDBExe dbexe) : base(dbexe) { }
        public ElectricalCompanyReporter(DataRow DR, IDBExe dbexe) : base(DR, dbexe) { }
        public ElectricalCompanyReporter(string ElectricalCompanyReporterGUID, IDBExe dbexe) : base(ElectricalCompanyReporterGUID, dbexe) { }
    }
}
