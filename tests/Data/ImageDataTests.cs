/*
 * Checks ImageData against a community database: saving deduplicates by content and honours an
 * explicit id, images over 2 MB are stored re-encoded as JPEG, content absent from the database is
 * read from Azure Blob storage, and stroke data is drawn onto a transparent bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using CALDERIX.Utility;
using CALLANO.Data.ImageDataCore;
using CALLANO.DBStructure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Sytetro.Database;
using Xunit;

namespace CALLANO.Tests.Data
{
    // 014: images in the community database, and in Azure Blob storage (Azurite, started by test.sh) for those missing there.
    public class ImageDataTests
    {
        [Fact]
        public void SaveDeduplicatesAndLoads()
        {
            IDBExe exe = Db.Community();
            // Sixteen random bytes per run, so GetSize below must report 16.
            byte[] data = Guid.NewGuid().ToByteArray(), other = Guid.NewGuid().ToByteArray();
            string guid;
            using (DbSession db = exe.ToSession())
            {
                guid = ImageData.SaveImage(db, data, "image/png");
                // A clone has equal bytes in a different array, so the matching id shows that
                // deduplication compares content.
                Assert.Equal(guid, ImageData.SaveImage(db, (byte[])data.Clone(), "image/png"));
                Assert.NotEqual(guid, ImageData.SaveImage(db, other, "image/png"));
                // An explicit id comes back as given, although the bytes already exist under guid.
                Assert.Equal("fixed" + guid, ImageData.SaveImage(db, data, "image/png", "fixed" + guid));
            }
            ImageData image = new ImageData(guid, exe);
            Assert.Equal(new object[] { data, "image/png" }, new object[] { image.DataContent, image.ContentType });
            Assert.Equal("image/png", ImageData.GetContentType(exe, guid));
            Assert.Equal(16, ImageData.GetSize(exe, guid));
            Assert.Equal(data, new ImageData("fixed" + guid, exe).DataContent);
        }

        [Fact]
        public void OverTwoMegabytesIsStoredAsJpeg()
        {
            IDBExe exe = Db.Community();
            byte[] bmp;
            using (Bitmap big = new Bitmap(1600, 500, PixelFormat.Format24bppRgb))
            using (MemoryStream ms = new MemoryStream())
            {
                // A tick-derived red value varies the bytes between runs, so deduplication can't
                // return an image that an earlier run saved.
                big.SetPixel(7, 7, Color.FromArgb(Environment.TickCount & 0xFF, 1, 2));
                big.Save(ms, ImageFormat.Bmp);
                bmp = ms.ToArray();
            }
            // Rows of 1600 x 3 = 4800 bytes need no padding, so the pixels alone take 2,400,000
            // bytes, above 2,097,152 (2 x 1024 x 1024).
            Assert.True(bmp.Length > 2097152);
            string guid;
            using (DbSession db = exe.ToSession())
                guid = ImageData.SaveImage(db, bmp, "image/bmp");

            // The image is listed when 1000 is passed, but not with the default argument.
            Assert.Contains(guid, ImageData.GetBigImageGUIDs(exe, 1000));
            Assert.DoesNotContain(guid, ImageData.GetBigImageGUIDs(exe));
            ImageData stored = new ImageData(guid, exe);
            // Width and height shrink by the same factor, 0.8, and the stored content type becomes
            // image/jpeg.
            using (Image jpeg = ImageData.ByteArrayToImage(stored.DataContent))
                Assert.Equal(new object[] { ImageFormat.Jpeg.Guid, 1280, 400, "image/jpeg" }, new object[] { jpeg.RawFormat.Guid, jpeg.Width, jpeg.Height, stored.ContentType });
        }

        [Fact]
        public void MissingFromTheDatabaseIsReadFromBlobStorage()
        {
            IDBExe exe = Db.Community();
            string guid = Db.New();
            byte[] data = Guid.NewGuid().ToByteArray();
            // This GUID has no database row, so loading must fall back to this blob: the container
            // comes from getBlobSubPath(guid) and the blob is named by the GUID.
            CloudBlobContainer container = CloudStorageAccount.Parse(Pref.GetString("/app/ImageData/StorageConnectionString", null))
                .CreateCloudBlobClient().GetContainerReference(ImageData.getBlobSubPath(guid));
            container.CreateIfNotExists();
            CloudBlockBlob blob = container.GetBlockBlobReference(guid);
            blob.Properties.ContentType = "image/gif";
            blob.UploadFromByteArray(data, 0, data.Length);

            ImageData image = new ImageData(guid, exe);
            Assert.Equal(new object[] { data, "image/gif" }, new object[] { image.DataContent, image.ContentType });
            // A GUID in neither store makes the constructor throw with this message.
            Assert.Equal("unknow element guid", Assert.ThrowsAny<Exception>(() => new ImageData(Db.New(), exe)).Message);
        }

        [Fact]
        public void StrokesToBitmap()
        {
            // one stroke of two points (10,10)-(30,30): counts, colour, width and coordinates (x4) as the decoder reads them
            byte[] raw = { 1, 0, 2, 0, 0, 0, 0, 0, 16, 0, 40, 0, 40, 0, 120, 0, 120, 0 };
            // With one size the bitmap is square, and pixels that no stroke touches keep alpha 0.
            using (Bitmap square = ImageData.StrokeToBitmapStream(raw, 100))
            {
                Assert.Equal(new[] { 100, 100 }, new[] { square.Width, square.Height });
                Assert.True(square.GetPixel(50, 50).A > 0);
                Assert.Equal(0, square.GetPixel(90, 10).A);
            }
            using (Bitmap fixedSize = ImageData.StrokeToBitmapStream(raw, 200, 50))
                Assert.Equal(new[] { 200, 50 }, new[] { fixedSize.Width, fixedSize.Height });
        }
    }
}
