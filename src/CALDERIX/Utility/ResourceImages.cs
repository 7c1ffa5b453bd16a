/*
 * Builds WPF BitmapImage objects from pack URIs, byte arrays, plain URIs or files on disk, and
 * forwards string lookups to StringUtility. Each image sets its source between BeginInit and
 * EndInit, because properties set outside that pair do not start the load.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace CALDERIX.Utility
{
    /// <summary>
    /// 資源載入器。用來載入各種資源。
    /// </summary>
    public static class ResourceImages
    {
        /// <summary>
        /// 載入靜態圖片資源。
        /// </summary>
        public static BitmapImage StaticImage(string uri)
        {
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri("pack://application:,,," + uri, UriKind.Absolute);
            bitmap.EndInit();
            return bitmap;
        }

        /// <summary>
        /// 載入靜態圖片資源。
        /// </summary>
        public static BitmapImage StaticImage(byte[] bytes)
        {
            // The bitmap decodes from this stream, so the stream is left open and handed over
            // rather than disposed here.
            MemoryStream ms = new MemoryStream(bytes);
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = ms;
            bitmap.EndInit();
            return bitmap;
        }

        /// <summary>
        /// 載入動態圖片資源 ( 以 URI 型式 )。
        /// </summary>
        public static BitmapImage DynamicImageUri(string uri)
        {
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            // RelativeOrAbsolute accepts both "images/a.png" and a full URI such as a file or http
            // address.
            bitmap.UriSource = new Uri(uri, UriKind.RelativeOrAbsolute);
            bitmap.EndInit();
            return bitmap;
        }

        /// <summary>
        /// 載入動態圖片資源 ( 以 File 型式 )。
        /// </summary>
        public static BitmapImage DynamicImageFile(string filename)
        {
            // A relative filename is resolved against the current working directory before the
            // existence check.
            string fullPath = Path.GetFullPath(filename);
            BitmapImage bitmap = new BitmapImage();

            // If the file is missing, the method returns a BitmapImage that was never initialized,
            // without throwing or returning null.
            if (File.Exists(fullPath))
            {
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(fullPath, UriKind.Absolute);
                bitmap.EndInit();
            }

            return bitmap;
        }

        /// <summary>
        /// 載入字串資源。
        /// </summary>
        public static string String(string name)
        {
            // Each String overload passes its arguments to the matching StringUtility overload
            // unchanged.
            return StringUtility.String(name);
        }

        /// <summary>
        /// 載入字串資源。
        /// </summary>
        public static string String(string name, object arg0)
        {
            return StringUtility.String(name, arg0);
        }

        /// <summary>
        /// 載入字串資源。
        /// </summary>
        public static string String(string name, object arg0, object arg1)
        {
            return StringUtility.String(name, arg0, arg1);
        }

        /// <summary>
        /// 載入字串資源。
        /// </summary>
        public static string String(string name, object[] args)
        {
            return StringUtility.String(name, args);
        }
    }
}
