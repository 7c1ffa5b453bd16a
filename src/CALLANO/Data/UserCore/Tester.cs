/*
 * Defines Tester as a UserStatus whose TesterGUID reads and writes the inherited ElementGUID. Its
 * constructors pass a database executor, a data row or a GUID straight to the base class.
 */
using System.Data;
using CALLANO.Data.ElementStructure;
using CALLANO.DBStructure;

namespace CALLANO.Data.UserCore {
    /// <summary>
    /// 管理公司的開發測試人員
    /// </summary>
    public class Tester : UserStatus {

        public string TesterGUID
        {
            get { return ElementGUID; }
            set { ElementGUID = value; }
        }

        public Tester(IDBExe dbexe) : base(dbexe) { }

        public Tester(DataRow DR, IDBExe dbexe) : base(DR, dbexe) { }

        public Tester(string TesterGUID, IDBExe dbexe) : base(TesterGUID, dbexe) { }
       
    }
}
