/*
 * Stores file resources in a community database, each test under its own GUIDs and bytes. Content
 * is held apart from resource rows and shared between resources with equal bytes; the first test
 * follows it from creation through reading, relevance lookups and deletion, where the content row
 * goes with its last resource. The others cover names of the form ##spec#name#id and a topic's
 * files as FileManagement lists them.
 */
using System;
using System.Linq;
using System.Text;
using CALLANO.Data.FileResourceCore;
using CALLANO.DBStructure;
using Sytetro.Database;
using Xunit;

namespace CALLANO.Tests.Data
{
    // FileResource, FileResourceContent and FileRelevance in a community database.
    public class FileResourceTests
    {
        [Fact]
        public void StoreReadDeduplicateDelete()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                string owner = Db.New(), elem = Db.New();
                // The owner GUID in the bytes makes the content new to the database on each run,
                // while a and b share it.
                byte[] data = Encoding.UTF8.GetBytes("file " + owner);
                FileResource a = FileResource.CreateResource(db, owner, "a.txt", "text/plain", data, FileResource.ReferenceType.Topic);
                FileResource b = FileRelevance.AddElementRelevance(db, elem, "T", owner, "doc", "b.txt", "text/plain", data, FileResource.ReferenceType.Other);
                // Equal bytes give one content row: b reuses a's content ID, which is 40
                // characters long.
                Assert.Equal(a.ContentId ?? a.Content.ContentID, b.Content.ContentID);
                Assert.Equal(40, b.Content.ContentID.Length);

                FileResource read = FileResource.GetResource(db, a.ResID);
                Assert.Equal("a.txt", read.ResName);
                Assert.Equal(data, read.Content.Data);
                // The owner's ids come back with a's before b's.
                Assert.Equal(new[] { a.ResID, b.ResID }, FileResource.GetResourceIds(db, owner));
                Assert.Equal(b.ResID, FileRelevance.GetElementResources(db, elem, "doc").Single().ResID);
                read.ResLocation = "shelf";
                read.SaveToDB(db);
                Assert.Equal("shelf", FileResource.GetResource(db, a.ResID).ResLocation);

                // Deleting a leaves the shared content for b; deleting b, its last user, also
                // removes the content, b's relevance and the owner's ids.
                FileResource.DeleteResource(db, a.ResID);
                Assert.NotNull(FileResourceContent.GetResourceContent(db, b.Content.ContentID));
                FileResource.DeleteResource(db, b.ResID);
                Assert.Empty(FileRelevance.GetElementRelevances(db, elem, "doc"));
                Assert.Null(FileResourceContent.GetResourceContent(db, b.Content.ContentID));
                Assert.Empty(FileResource.GetResourceIds(db, owner));
            }
        }

        [Fact]
        public void SpecIdIsKeptAndNotOverwritten()
        {
            using (DbSession db = Db.Community().ToSession())
            {
                string spec = Db.New();
                // The spec part of the name becomes the content ID and is cut out of ResName; a
                // second resource with the same spec keeps the first one's bytes.
                FileResource a = FileResource.CreateResource(db, Db.New(), "##spec#pic#" + spec + ".png", "image/png", new byte[] { 1, 2 }, FileResource.ReferenceType.Monitor);
                FileResource b = FileResource.CreateResource(db, Db.New(), "##spec#pic#" + spec + ".png", "image/png", new byte[] { 3 }, FileResource.ReferenceType.Monitor);
                Assert.Equal(new object[] { "pic.png", spec }, new object[] { a.ResName, a.Content.ContentID });
                Assert.Equal(new byte[] { 1, 2 }, b.Content.Data);
            }
        }

        [Fact]
        public void FileOfTopicWithoutEndTimeIsListed()
        {
            IDBExe exe = Db.Community();
            string topic = Db.New();
            // A topic with no end time; the resource created against this topic GUID lists it as
            // its parent, named by the topic's title and not passed.
            exe.Insert("Topic", new[] { "TopicGUID", "Title", "IsLive" }, new object[] { topic, "公告", true });
            FileResource a;
            using (DbSession db = exe.ToSession())
                a = FileResource.CreateResource(db, Db.New(), "a.txt", "text/plain", Encoding.UTF8.GetBytes(topic), "", topic, FileResource.ReferenceType.Topic);
            FileManagement.FileParent p = FileManagement.GetAllFileManagement(exe)[a.ResID].ParentList.Single();
            Assert.Equal(new object[] { "公告", false }, new object[] { p.ParentName, p.IsPass });
        }
    }
}
