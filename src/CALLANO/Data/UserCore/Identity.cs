/*
 * Identity is a UserStatus subtype that exposes ElementGUID as IdentityGUID and overrides both
 * SetDR overloads to fill its fields by reflection, either from a DataRow or from another
 * Identity.
 */
using System;
using CALLANO.Data.ElementStructure;
using CALLANO.DBStructure;
using System.Data;
using System.Reflection;

namespace CALLANO.Data.UserCore
{
    public class Identity : UserStatus
    {
        public string IdentityGUID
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
        public Identity(IDBExe dbexe) : base(dbexe) { }
        public Identity(string IdentityGUID, IDBExe Dbexe) : base(IdentityGUID, Dbexe) { }
        public Identity(DataRow DR, IDBExe dbexe) : base(DR, dbexe) { }
        public override void SetDR(DataRow dr)
        {
            // Each public instance field visible on UserStatus is read from the column of the same
            // name and converted with Convert.ChangeType; a missing column makes the DataRow
            // indexer throw.
            FieldInfo[] myFI = typeof(UserStatus).GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (var item in myFI)
            {
                item.SetValue(this,Convert.ChangeType(dr[item.Name], item.FieldType));
            }
        }

        public override void SetDR(IElement ie)
        {
            // The cast throws unless ie is an Identity; every field GetFields returns for its
            // runtime type, public or not, is copied across.
            Identity cr = (Identity)ie;
            FieldInfo[] myFI = cr.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var item in myFI)
            {
                item.SetValue(this, item.GetValue(cr));
            }
        }
    }
}
