/*
 * Packs the top-level files of one directory into a zip archive, lists the entries of an existing
 * archive with a kind prefix, and extracts an archive into a target directory, all through
 * SharpZipLib. Compress stores each file as a flat entry named only by its file name. Uncompress
 * walks the entries in stream order and passes each one to uncompressFile. That method reads the
 * current entry's bytes from the shared ZipInputStream, so it must run right after GetNextEntry
 * returns that entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace Sytetro.Core.Utility
{
    public class ZipFileUtility
    {
        /// <summary>
        /// Zip the files of a directory into file.
        /// </summary>
        /// <param name="dir">Directory </param>
        /// <param name="zipFileName">Zip file </param>
        /// <param name="level">Zip level</param>
        public static void Compress(string dir, string zipFileName, int level)
        {
            // Only files directly inside dir are taken, so subdirectories and their contents are
            // left out of the archive.
            string[] files = Directory.GetFiles(dir);
            byte[] buffer = new byte[4096];
            using (ZipOutputStream zipOut = new ZipOutputStream(File.Create(zipFileName)))
            {
                zipOut.SetLevel(level);
                foreach (string file in files)
                {
                    // IsUnicodeText makes the entry name be stored as UTF-8, so non-ASCII file
                    // names keep their characters.
                    ZipEntry entry = new ZipEntry(Path.GetFileName(file))
                    {
                        IsUnicodeText = true
                    };
                    zipOut.PutNextEntry(entry);
                    using (FileStream fs = File.OpenRead(file))
                    {
                        // The one 4096-byte buffer is reused for every file that is copied into
                        // the archive.
                        StreamUtils.Copy(fs, zipOut, buffer);
                    }
                }
            }
        }

        /// <summary>
        /// List all of a zip file,
        /// </summary>
        /// <param name="zipFile"></param>
        /// <returns>returns zipped files with tage of [F]-file,  [D]-directory</returns>
        public static List<string> List(string zipFile)
        {
            List<string> sourceAndTarget = new List<string>();
            // A path that does not exist gives an empty list instead of an exception.
            if (File.Exists(zipFile))
            {
                using (ZipFile zip = new ZipFile(zipFile))
                {
                    foreach (ZipEntry ze in zip)
                    {
                        if (ze.IsDirectory)
                        {
                            sourceAndTarget.Add("[D]" + ze.Name); //directory
                        }
                        else
                        {
                            sourceAndTarget.Add("[F]" + ze.Name); //file
                        }
                    }
                }
            }
            return sourceAndTarget;
        }

        /// <summary>
        /// Unzip a file to the target path
        /// </summary>
        /// <param name="zipFileName"></param>
        /// <param name="targetPath"></param>
        public static void Uncompress(string zipFileName, string targetPath)
        {
            using (ZipInputStream zipStream = new ZipInputStream(File.OpenRead(zipFileName)))
            {
                // The target is created first, and di.FullName gives the absolute base path that
                // uncompressFile checks every entry against.
                DirectoryInfo di = new DirectoryInfo(targetPath);
                if (!di.Exists)
                {
                    di.Create();
                }
                ZipEntry entry;
                while ((entry = zipStream.GetNextEntry()) != null)
                {
                    uncompressFile(di.FullName, zipStream, entry);
                }
            }
        }

        private static void uncompressFile(string basePath, ZipInputStream zipStream, ZipEntry zipEntry)
        {
            string targetFile = Path.Combine(basePath, zipEntry.Name);
            string fullTarget = Path.GetFullPath(targetFile);
            // Entries that resolve outside basePath, such as "../x.txt", are skipped without any
            // error. The appended separator keeps a base of "C:\out" from matching "C:\out2\x",
            // and the comparison ignores case.
            if (!fullTarget.StartsWith(basePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // This runs for directory entries as well, so their folders are created here even
            // though no data is written for them.
            string directoryName = Path.GetDirectoryName(targetFile);
            if (!Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }
            if (File.Exists(targetFile))
            {
                File.Delete(targetFile);
            }
            // Only file entries have data, so directory entries stop after their folder has been
            // created above.
            if (zipEntry.IsFile)
            {
                byte[] buffer = new byte[4096];
                using (FileStream fs = File.Open(targetFile, FileMode.Create))
                {
                    while (true)
                    {
                        // Read returns 0 at the end of the current entry's data, not at the end of
                        // the whole archive.
                        int size = zipStream.Read(buffer, 0, buffer.Length);
                        if (size > 0)
                        {
                            fs.Write(buffer, 0, size);
                        }
                        else
                        {
                            break;
                        }
                    }
                    fs.Close();
                }
            }
        }
    }
}
