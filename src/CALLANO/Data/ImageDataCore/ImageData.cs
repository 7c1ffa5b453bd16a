/*
 * Stores and loads images as ImageData rows keyed by a GUID, and reads from an Azure blob
 * container when no live row exists for that GUID. SaveImage and the DataContent setter both pass
 * bytes through ComputeHash, which shrinks data over 2 MiB to a JPEG whose longer side is 1280
 * pixels and then takes a Base64 SHA1 of the result. The stored bytes and hash therefore describe
 * the possibly resized image. SaveImage runs inside a transaction and reuses an existing live row
 * with the same hash unless a GUID is assigned. Static helpers read sizes and content types with
 * SQL text, convert between images and bytes, and draw a packed stroke byte format onto a Bitmap.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Drawing;
using System.Security.Cryptography;
using System.Drawing.Imaging;
using Sytetro.GuidUtility;
using CALLANO.DBStructure;
using CALLANO.Data.ElementStructure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.RetryPolicies;
using Sytetro.Database;

namespace CALLANO.Data.ImageDataCore
{
    /// <summary>
    /// 影像類別
    /// </summary>
    public class ImageData : AElement
    {
        /// <summary>
        /// SaveImage
        /// </summary>
        /// <param name="data">data</param>
        /// <param name="type">type</param>
        public static string SaveImage(DbSession dbSession, byte[] data, string type, string assignGuid = null)
        {
            byte[] data_sm;
            string sha1str;
            // 如果照片太大，就先縮小，在算SHA1
            ComputeHash(data, out sha1str, out data_sm);
            // ComputeHash returns the caller's own array when it does not resize, so a different
            // reference means the bytes were re-encoded as JPEG and the caller's type is replaced.
            if (data_sm != data) type = "image/jpeg";

            string guidString = null;

            // The transaction wraps both the duplicate lookup and the insert. On any failure the
            // catch rolls back and rethrows to the caller.
            dbSession.TransactionBegin();
            try
            {
                // 沿用相同的XXX影像
                if (string.IsNullOrEmpty(assignGuid))
                {
                    // Only live rows with the same SHA1 are matched, so identical content is
                    // stored once. A match returns the existing GUID, and the type passed in is
                    // not written again.
                    var locateSameData = dbSession.QuerySingleDataRow("ImageData", new string[] { "ImageGUID" }, new string[] { "SHA1", "IsLive" }, new object[] { sha1str, true });

                    // 資料庫裡沒有，就新增一個，
                    if (locateSameData == null)
                    {
                        // 進行存檔
                        guidString = GuidString.New();
                        dbSession.Insert("ImageData",
                            new string[] { "ImageGUID", "SHA1", "DataContent", "ContentType", "CreateTime", "IsLive" },
                            new object[] { guidString, sha1str, data_sm, type, DbDateTime.SERVER_NOW, true });
                    }
                    // 如果重複存檔的話，就使用相同的Image存檔
                    else
                    {
                        // The existing row's GUID is returned and nothing is inserted, so the data
                        // and type stored earlier stay as they were.
                        guidString = locateSameData["ImageGUID"].ToString();
                    }

                }
                else
                {
                    // With an assigned GUID the duplicate check is skipped and a new row is always
                    // inserted, even when another live row already has the same hash.
                    guidString = assignGuid;
                    // 進行存檔
                    dbSession.Insert("ImageData",
                        new string[] { "ImageGUID", "SHA1", "DataContent", "ContentType", "CreateTime", "IsLive" },
                        new object[] { guidString, sha1str, data_sm, type, DbDateTime.SERVER_NOW, true });
                }

                dbSession.TransactionCommit();

                return guidString;
            }
            catch (Exception ex)
            {
                // Undoes any insert made before the failure, so no half-saved row remains.
                dbSession.TransactionRollback();
                throw ex;
            }
        }

        /// <summary>
        /// Public field, so both SetDR overloads fill it by reflection, matching the field name to
        /// the "ContentType" column or the other element's field.
        /// </summary>
        public string ContentType = "";
        /// <summary>
        /// Backing fields filled either by the DataContent setter, which hashes and may resize, or
        /// directly by SetDR, which takes them from the row as they are.
        /// </summary>
        private string _sha1Code = "";
        private byte[] _dataContent = new byte[0];

        /// <summary>
        /// ImageData
        /// </summary>
        /// <param name="ImageDataGUID">ImageDataGUID</param>
        /// <param name="dbexe">IDBExe</param>
        public ImageData(string ImageDataGUID, IDBExe dbexe)
        {
            try
            {
                // The GUID is set before the query because the lookup below uses ElementGUID as
                // its key.
                ElementGUID = ImageDataGUID;
                if (dbexe != null)
                {
                    // The given executor is cloned instead of being kept. When dbexe is null, the
                    // DBexe value the instance already has is used.
                    DBexe = dbexe.Clone();
                }

                IsLive = true;
                // ColumnNames[0] is "ImageGUID", so this looks up the live row for this GUID.
                var dr = this.DBexe.QuerySingleDataRow(TableName, new string[] { this.ColumnNames[0], "IsLive" }, new object[] { ElementGUID, true });
                // When no live database row exists, the image is looked up in blob storage
                // instead.
                if (dr == null)
                {
                    // blob mode
                    // Retrieve storage account from connection string.
                    CloudStorageAccount storageAccount = CloudStorageAccount.Parse(global::CALDERIX.Utility.Pref.GetString("/app/ImageData/StorageConnectionString",
                        "DefaultEndpointsProtocol=https;AccountName=examplestorage;AccountKey=" +
                        "<storage-account-key>;EndpointSuffix=core.windows.net"));
                    // Create the blob client.
                    CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();

                    // Retrieve a reference to a container.
                    string subPath = getBlobSubPath(ImageDataGUID);
                    // The container name comes from the GUID's first two characters (see
                    // getBlobSubPath), so images are spread over containers by prefix.
                    CloudBlobContainer container = blobClient.GetContainerReference(subPath);
                    // On a miss this creates an empty container. The blob check below then fails
                    // and an exception is thrown.
                    container.CreateIfNotExists();

                    // 取得Block Blob
                    CloudBlockBlob blob = container.GetBlockBlobReference(ImageDataGUID);
                    if (blob.Exists())
                    {
                        ContentType = blob.Properties.ContentType;
                        // Exists() has already fetched the blob's properties, so Length gives the
                        // exact size of the download buffer.
                        byte[] buffer = new byte[blob.Properties.Length];
                        blob.DownloadToByteArray(buffer, 0);
                        // Goes through the setter, so blob data over 2 MiB is resized and the SHA1
                        // is computed here instead of being read from storage.
                        DataContent = buffer;
                    }
                    else
                    {
                        // This exception, and any other thrown above, is replaced by the catch
                        // below with the same message.
                        throw new Exception(UnknowElementGUIDExceptionStr);
                    }
                }
                else
                {
                    SetDR(dr);
                }
            }
            catch (Exception)
            {
                // Every failure (query, storage access, image decoding or a missing image) ends as
                // this one exception, and the original error is not kept.
                throw new Exception(UnknowElementGUIDExceptionStr);
            }
        }

        /// <summary>
        /// ImageData
        /// </summary>
        /// <param name="DR">DataRow</param>
        /// <param name="dbexe">IDBExe</param>
        public ImageData(DataRow DR, IDBExe dbexe)
            : base(DR, dbexe)
        {
        }

        /// <summary>
        /// ImageGUID (Primary Key)
        /// </summary>
        public string ImageGUID
        {
            set
            {
                ElementGUID = value;
            }
            get
            {
                return ElementGUID;
            }
        }

        /// <summary>
        /// 影像的 SHA1
        /// </summary>
        public string SHA1Code
        {
            get
            {
                return _sha1Code;
            }
        }

        /// <summary>
        /// 影像的資料
        /// </summary>
        public byte[] DataContent
        {
            set {
                // Whatever is assigned may be stored re-encoded: a 3 MB value is read back as the
                // smaller JPEG, and SHA1Code matches those stored bytes.
                ComputeHash(value, out _sha1Code, out _dataContent);
            }

            get
            {
                return _dataContent;
            }
        }


        /// <summary>
        /// The threshold is 2097152 bytes (2 MiB). Data at or under it passes through unchanged,
        /// and larger data is decoded and re-encoded by ResizeImage.
        /// </summary>
        private static void ComputeHash(byte[] src, out string sha1, out byte[] dest)
        {
            // 如果照片太大，先縮小，再計算 SHA1
            if (src.Length > 2097152) // (2M)
            {
                Image origin = ByteArrayToImage(src);
                // For example, a 4000×3000 photo becomes a 1280×960 JPEG at quality 90.
                dest = ResizeImage(origin, 1280);
            }
            else
            {
                dest = src;
            }

            // compute sha1
            SHA1 sha = new SHA1CryptoServiceProvider();
            var hashCode = sha.ComputeHash(dest);

            // A 20-byte SHA1 encodes to a 28-character Base64 string. This is the value stored in
            // and matched against the SHA1 column.
            sha1 = Convert.ToBase64String(hashCode);
        }
    
        /// <summary>
        /// 設定值
        /// </summary>
        /// <param name="dr">資料</param>
        public override void SetDR(DataRow dr)
        {
            // Each public field of ImageData must have a column of the same name in dr, or the
            // indexer throws.
            FieldInfo[] fields = (typeof(ImageData)).GetFields();
            foreach (var field in fields)
                field.SetValue(this, dr[field.Name]);
            // The content and hash are read from the row directly without calling the setter, so
            // stored data is neither re-hashed nor resized.
            _dataContent = (byte[])dr["DataContent"];
            _sha1Code = dr["SHA1"].ToString();
            IsLive = Convert.ToBoolean(dr["IsLive"].ToString());
        }

        /// <summary>
        /// 設定值
        /// </summary>
        /// <param name="ie">IElement</param>
        public override void SetDR(IElement ie)
        {
            // The cast throws InvalidCastException when ie is not an ImageData.
            ImageData nie = (ImageData)ie;
            FieldInfo[] ciFields = nie.GetType().GetFields();

            foreach (var field in ciFields)
                field.SetValue(this, field.GetValue(nie));
            // The source's content and hash are copied as they are. Going through the setter would
            // hash them again.
            _dataContent = nie.DataContent;
            _sha1Code = nie.SHA1Code;
        }

        /// <summary>
        /// 元素標題
        /// </summary>
        public override string ElementTitle
        {
            get { return ImageGUID; }
        }

        /// <summary>
        /// 元素型態
        /// </summary>
        public override string ElementType
        {
            // Returns the runtime type name, which would be a subclass's name if one is used.
            get { return this.GetType().ToString(); }
        }

        /// <summary>
        /// 表名
        /// </summary>
        public override string TableName
        {
            get { return "ImageData"; }
        }

        private static string getTableName
        {
            get { return "ImageData"; }
        }

        /// <summary>
        /// 欄位名稱
        /// </summary>
        protected override string[] ColumnNames
        {
            get
            {
                // The order must match Values position by position, and the constructor relies on
                // "ImageGUID" being first.
                return new string[]{
                "ImageGUID",
                "SHA1",
                "DataContent",
                "ContentType",
                "CreateTime",
                "IsLive"
            };
            }
        }

        /// <summary>
        /// 值
        /// </summary>
        protected override object[] Values
        {
            get
            {
                // Each position lines up with ColumnNames: GUID, hash, bytes, type, creation time
                // and live flag.
                return new object[]{
                ImageGUID,
                SHA1Code,
                DataContent,
                ContentType,
                CreateTime,
                IsLive
            };
            }
        }

        #region 特別副程式

        /// <summary>
        /// 取得大於某個 bytes 的 ImageGUIDs
        /// </summary>
        public static string[] GetBigImageGUIDs(IDBExe dbexe, int FileSize = 2097152)
        {
            // DATALENGTH gives the stored byte count in SQL Server. With the default of 2097152,
            // only rows larger than 2 MiB are returned, including rows that are no longer live.
            var dt = dbexe.GetDataTable("SELECT ImageGUID FROM ImageData WHERE DATALENGTH(DataContent) > " + FileSize.ToString());
            List<string> guids = new List<string>();
            foreach (DataRow dr in dt.Rows)
            {
                guids.Add(dr[0].ToString());    
            }

            return guids.ToArray();
        }

        /// <summary>
        /// 取得 ContentType
        /// </summary>
        public static string GetContentType(IDBExe dbexe, string ImageGuid)
        {
            var dt = dbexe.GetDataTable("SELECT ContentType FROM ImageData WHERE ImageGUID='" + escapeSqlString(ImageGuid) + "'");
            // The result is the empty string unless exactly one row matches the GUID.
            if(dt.Rows.Count == 1)
                return dt.Rows[0][0].ToString();
            return "";
        }

        /// <summary>
        /// 取得IMage大小
        /// </summary>
        public static int GetSize(IDBExe dbexe, string ImageGuid)
        {
            var dt = dbexe.GetDataTable("SELECT DATALENGTH(DataContent) FROM ImageData WHERE ImageGUID='" + escapeSqlString(ImageGuid) + "'");
            // The result is 0 unless exactly one row matches. Otherwise it is the stored byte
            // count of DataContent.
            if (dt.Rows.Count == 1)
                return Convert.ToInt32(dt.Rows[0][0]);
            return 0;
        }

        private static string escapeSqlString(string value)
        {
            // Single quotes are doubled so the value stays inside its quoted SQL literal, and null
            // becomes an empty string.
            return (value ?? "").Replace("'", "''");
        }

        #endregion

        #region 相片與影像型態轉換

        /// <summary>
        /// 為相片進行 Resize
        /// </summary>
        public static byte[] ResizeImage(Image origin, int Size)
        {

            // 依據長寬來調整
            double scaleBy = 0.0f;
            int width = 0;
            int height = 0;
            // The longer side is scaled to Size: 4000×3000 with Size 1280 gives scaleBy 0.32, so
            // the result is 1280×960. Square images take the else branch, and smaller images are
            // enlarged.
            if (origin.Width > origin.Height)
            {
                scaleBy = (double)Size / (double)origin.Width;
                width = Size;
                height = (int)(origin.Height * scaleBy);
            }
            else
            {
                scaleBy = (double)Size / (double)origin.Height;
                height = Size;
                width = (int)(origin.Width * scaleBy);
            }

            // create a resized copy
            Image tempImage = new Bitmap(width, height);
            Graphics gres = Graphics.FromImage(tempImage);
            // These equal width and height as computed above, so the drawn image fills the whole
            // new bitmap.
            int wTemp = (int)(origin.Width * scaleBy);
            int hTemp = (int)(origin.Height * scaleBy);
            gres.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            gres.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            gres.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            gres.DrawImage(origin, 0, 0, wTemp, hTemp);

            using (MemoryStream ms = new MemoryStream())
            {
                // Create an EncoderParameters object.
                // An EncoderParameters object has an array of EncoderParameter
                // objects. In this case, there is only one
                // EncoderParameter object in the array.
                EncoderParameters myEncoderParameters = new EncoderParameters(1);

                // 調整壓縮品質
                myEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                ImageCodecInfo myImageCodecInfo;

                //儲存JPEG格式影像
                myImageCodecInfo = GetEncoder(ImageFormat.Jpeg);

                // Save the bitmap as JPEG with quality level 90.
                tempImage.Save(ms, myImageCodecInfo, myEncoderParameters);

                // The result is always JPEG bytes at quality 90, whatever the source format was.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// 取得編碼
        /// </summary>
        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {

            // A codec is chosen by matching its FormatID with the format's Guid. The result is
            // null when none matches.
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();

            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// 影像轉換為 ByteArray
        /// </summary>
        public static byte[] ImageToByteArray(System.Drawing.Image image)
        {
            ImageConverter converter = new ImageConverter();
            return (byte[])converter.ConvertTo(image, typeof(byte[]));
        }

        /// <summary>
        /// ByteArray 轉換為 影像
        /// </summary>
        public static System.Drawing.Image ByteArrayToImage(byte[] byteArray)
        {
            MemoryStream ms = new MemoryStream(byteArray);
            // The MemoryStream is not disposed because GDI+ needs the source stream to stay open
            // for as long as the returned Image is used.
            System.Drawing.Image returnImage = System.Drawing.Image.FromStream(ms);
            return returnImage;
        }

        #endregion
        /// <summary>
        /// get blob sub path
        /// </summary>
        /// <param name="ImgGUID">blob id</param>
        /// <returns></returns>
        public static string getBlobSubPath(string ImgGUID)
        {
            // ImgGUID轉換規則:
            // 2CEE34B8-0101-4BCD-8E2A-D6D564CB1244

            string rt = ImgGUID.Substring(0, 2).Replace("_", "00").Replace("-", "11");
            if(rt.Last() == '-')
            {
                rt = rt + "0";
            }
            // The first two characters are taken, "_" becomes "00" and "-" becomes "11", then "0"
            // is prefixed and the result is lowercased. For example, "2CEE34B8-…" gives "02c". A
            // GUID shorter than two characters makes Substring throw.
            return "0" + rt.ToLower();
        }

        /// <summary>
        /// 轉換成影像
        /// </summary>
        /// <param name="raw">資料</param>
        /// <param name="showWidth">寬</param>
        /// <param name="showHeight">長</param>
        /// <returns>影像資料流</returns>
        public static Bitmap StrokeToBitmapStream(byte[] raw, int showWidth, int showHeight)
        {
            // Passing size 0 selects the fixed-box mode, where the drawing is fitted into
            // showWidth×showHeight.
            return strokeToBitmapStream(raw, 0, showWidth, showHeight);
        }

        /// <summary>
        /// 轉換成影像
        /// </summary>
        /// <param name="raw">原本數據</param>
        /// <param name="size">固定長寬</param>
        /// <returns>影像資料流</returns>
        public static Bitmap StrokeToBitmapStream(byte[] raw, int size)
        {
            // Passing zero dimensions selects the mode where size sets the fitted scale and the
            // bitmap's shape follows the drawing's proportions.
            return strokeToBitmapStream(raw, size, 0, 0);
        }

        /// <summary>
        /// The raw layout is a 2-byte stroke count, then for each stroke a 2-byte point count. A
        /// nonzero count is followed by 4 color bytes, a 2-byte width in 1/16 units, and point
        /// pairs of 2-byte X and Y in 1/4 units.
        /// </summary>
        private static Bitmap strokeToBitmapStream(byte[] raw, int size, int showWidth, int showHeight)
        {
            // 求出座標範圍
            float minX = 65536F;
            // byteArrayToShort yields at most 32767, so coordinates are at most 8191.75 and 65536
            // is above any real minimum.
            float maxX = 0F;
            float minY = 65536F;
            float maxY = 0F;
            // 讀取 Raw Data
            int offset = 0;
            int shortCount = byteArrayToShort(raw, offset);
            offset += 2;
            // 記錄抓到的資料
            List<PointF[]> strokelines = new List<PointF[]>();
            for (int i = 0; i < shortCount; i++)
            {
                // 這一條線的點數
                int count = byteArrayToShort(raw, offset);
                offset += 2;
                // A stroke with zero points only uses its 2-byte count field and adds nothing to
                // the list.
                if (count > 0)
                {
                    // 色彩 不處理
                    int color = byteArrayToColor(raw, offset);
                    offset += 4;
                    // 粗細 
                    float width = byteArrayToShort(raw, offset) / 16.0F;
                    offset += 2;
                    PointF[] pts = new PointF[count];
                    for (int j = 0; j < count; j++)
                    {
                        // Raw values are divided by 4. For example, a raw value of 400 gives
                        // 100.0.
                        float x = byteArrayToShort(raw, offset) / 4.0F;
                        offset += 2;
                        float y = byteArrayToShort(raw, offset) / 4.0F;
                        offset += 2;
                        if (x < minX)
                            minX = x;
                        if (x > maxX)
                            maxX = x;
                        if (y < minY)
                            minY = y;
                        if (y > maxY)
                            maxY = y;
                        pts[j] = new PointF(x, y);
                    }
                    strokelines.Add(pts);
                }
            }
            //-----------------------------------移動比例 0.8------------------------
            //調整座標取得時的空白
            float orgWidth = maxX - minX;
            float orgHeight = maxY - minY;
            float scale = 1;
            float fixX = 0;
            float fixY = 0;

            // The drawing is fitted only when its bounding box is more than 1 unit in both
            // directions. A dot or a purely vertical or horizontal line keeps scale 1.
            if (orgWidth > 1 && orgHeight > 1)
            {
                // 設定一個尺寸，在這個尺寸內
                if (size != 0)
                {
                    // The drawing is scaled to fill 80% of size on its tighter axis. For example,
                    // a 100×50 box with size 200 gives rw 1.6 and rh 3.2, so scale is 1.6.
                    float rw = size * 0.8F / orgWidth;
                    float rh = size * 0.8F / orgHeight;
                    if (rw > rh)
                    {
                        scale = rh;
                    }
                    else
                    {
                        scale = rw;
                    }
                    // Dividing by 0.8 adds the margin back. The example gives a 200×100 bitmap, so
                    // it is not square unless the drawing is.
                    showWidth = (int)(orgWidth * scale / 0.8F);
                    showHeight = (int)(orgHeight * scale / 0.8F);
                }
                else // 設定長寬為固定
                {
                    if (showWidth == 0 || showHeight == 0)
                    {
                        // With no target size, the drawing keeps its own scale and gains a 25%
                        // margin. For example, 100×50 becomes 125×62.
                        showWidth = (int)(orgWidth / 0.8F);
                        showHeight = (int)(orgHeight / 0.8F);
                    }
                    else
                    {
                        // The drawing is fitted into 80% of the given box on the tighter axis, and
                        // the box keeps its given dimensions.
                        float rw = showWidth * 0.8F / orgWidth;
                        float rh = showHeight * 0.8F / orgHeight;
                        if (rw > rh)
                        {
                            scale = rh;
                        }
                        else
                        {
                            scale = rw;
                        }
                    }
                }
                // This centers the drawing. In the 200×100 example, fixX is (200−160)/2 = 20 and
                // fixY is (100−80)/2 = 10.
                fixX = (showWidth - orgWidth * scale) / 2.0F;
                fixY = (showHeight - orgHeight * scale) / 2.0F;
            }
            else if (size != 0)
            {
                // Degenerate drawings with a size use a size×size bitmap. Otherwise the showWidth
                // and showHeight passed in are used as they are.
                showWidth = size;
                showHeight = size;
            }
            //----------------------------------------------------
            // 建立 Bitmap 座標範圍不變
            Bitmap dBmp = new Bitmap(showWidth, showHeight, PixelFormat.Format32bppArgb);
            Graphics gpCurve = Graphics.FromImage(dBmp);
            gpCurve.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The pen width follows the bitmap width rather than each stroke's width. For example,
            // a 512-pixel-wide bitmap gives a pen width of 2.
            Pen pen = new Pen(Color.FromArgb(255, 0, 0, 255), showWidth / 256.0F);
            pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
            pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
            pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
            // 繪製線條集合
            foreach (PointF[] pts in strokelines)
            {
                //-------------調整座標-----------------
                //調整座標使其與0,0固定不浮動
                int ptscount = pts.Count();
                for (int i = 0; i < ptscount; i++)
                {
                    // PointF is a struct, so the copy is changed and then written back into the
                    // array. Without the write-back, the points would be drawn unmoved.
                    PointF pf = pts[i];
                    pf.X = (pf.X - minX) * scale + fixX;
                    pf.Y = (pf.Y - minY) * scale + fixY;
                    pts[i] = pf;
                }
                // A single-point stroke is drawn as a zero-length line, so the round caps leave a
                // dot.
                if (ptscount > 1)
                    gpCurve.DrawLines(pen, pts);
                else
                    gpCurve.DrawLines(pen, new PointF[] { pts[0], pts[0] });
            }
            gpCurve.Flush();

            return dBmp;
        }

        /// <summary>
        /// ByteArray 轉換為 Color
        /// </summary>
        /// <param name="b">ByteArray</param>
        /// <param name="offset">位置</param>
        /// <returns>Color</returns>
        private static int byteArrayToColor(byte[] b, int offset)
        {
            // The four bytes are ORed in with shifts of 0, 6, 12 and 18, and the top byte is
            // forced to 0xFF. The caller then moves the offset 4 bytes forward.
            return
                ((b[offset + 0] << 0) | // 不準位移
                (b[offset + 1] << 6) | // A 補 6 個 0
                (b[offset + 2] << 12) | // G 補 12 個 0
                (b[offset + 3] << 18) | // R 補 18 個 0 
                (unchecked((int)0xFF000000))); // 為 Alpha 補 255
        }

        /// <summary>
        /// ByteArray 轉換為 Short
        /// </summary>
        private static int byteArrayToShort(byte[] b, int offset)
        {
            // The second byte is shifted left by 7 and ORed with the first. For example, bytes
            // 0x10 and 0x02 give 16 | 256 = 272.
            return (b[offset + 0] << 0) | // 不準位移
                   (b[offset + 1] << 7);  // A 補 7 個 0
        }
    }
}
