/*
 * Writes extended values for a fresh source GUID and reloads through new ExtendedData instances to
 * check each step reached the table: one value is updated in place, removing a value and rewriting
 * its category renumbers the rest from 0, and DeleteToDB leaves no values.
 */
using System.Collections.Generic;
using System.Linq;
using CALLANO.Data.ExtendedDataCore;
using CALLANO.DBStructure;
using Xunit;

namespace CALLANO.Tests.Data
{
    // ExtendedData (table ExtentedData) of a source element in a community database.
    public class ExtendedDataTests
    {
        const string TYPE = "Sytetro.Data.CommunityCore.Community";

        [Fact]
        public void AddUpdateRemoveDelete()
        {
            IDBExe exe = Db.Community();
            string src = Db.New();
            ExtendedData ed = new ExtendedData(src, TYPE, exe);
            ed.AddValue("mail", "a@b", "Charge");
            ed.AddValue("mail", "c'd", "Charge");
            ed.AddValue("sign", "簽名", "SignList");
            ed.AddToDB();

            ExtendedData read = new ExtendedData(src, TYPE, exe);
            Assert.Equal(new[] { "a@b", "c'd" }, read.GetTypeValue("mail").OrderBy(v => v.OrderNO).Select(v => v.Value));
            ValueObj sign = read.GetTypeValue("sign", "SignList").Single();
            sign.Value = "新";
            read.UpdateToDB(sign);
            // a@b holds OrderNO 0, as the earlier ordered read shows; once it is removed,
            // UpdateToDB rewrites the Charge category.
            read.RemoveValue(read.GetTypeValue("mail").Where(v => v.OrderNO == 0).ToArray());
            read.UpdateToDB("Charge");

            read = new ExtendedData(src, TYPE, exe);
            Assert.Equal("新", read.GetTypeValue("sign").Single().Value);
            ValueObj mail = read.GetTypeValue("mail").Single();
            // c'd, which had OrderNO 1, now has 0.
            Assert.Equal(new object[] { "c'd", 0 }, new object[] { mail.Value, mail.OrderNO });

            read.DeleteToDB();
            Assert.Empty(new ExtendedData(src, TYPE, exe).GetValues());
        }
    }
}
