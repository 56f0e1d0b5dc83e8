/*
 * Packs a list of files into a zip archive and unpacks a zip archive into a folder, using
 * SharpZipLib streams. Compress stores each file it can open as a flat entry, pauses after each
 * one, and deletes the files it stored once the archive is closed. Decompress walks the entries in
 * order, shows each file name on the given label and text box, and creates files and folders
 * through ResolveEntryPath, which drops any entry that resolves outside the target folder. Both
 * methods are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
namespace Update
{
    public class FileCompression
    {
        public FileCompression()
        {
        }
        /// <summary>
        /// CompressionLevel is passed straight to SetLevel; SleepTimer is the pause in milliseconds
        /// after each stored file.
        /// </summary>
        public static void Compress(List<FileInfo> fileNames, String GzipFileName, int CompressionLevel, int SleepTimer)
        {
            // Only files that were actually stored go in this list, so the deletion after the
            // archive closes never touches a skipped file.
            List<FileInfo> written = new List<FileInfo>();
            using (ZipOutputStream s = new ZipOutputStream(File.Create(GzipFileName)))
            {
                s.SetLevel(CompressionLevel);
                foreach (FileInfo file in fileNames)
                {
                    FileStream fs = null;
                    try
                    {
                        // The file is opened for writing as well as reading, so a file that cannot
                        // be opened that way is skipped here with no entry and no error.
                        fs = file.Open(FileMode.Open, FileAccess.ReadWrite);
                    }
                    catch
                    {
                        continue;
                    }

                    byte[] buffer = new byte[2048];
                    int size = 2048;

                    // Only the bare file name is stored, so the archive is flat and the input
                    // folders are not kept.
                    ZipEntry entry = new ZipEntry(Path.GetFileName(file.Name));
                    // The entry date is the earlier of the creation time and the last-write time.
                    entry.DateTime = (file.CreationTime > file.LastWriteTime) ? file.LastWriteTime : file.CreationTime;
                    s.PutNextEntry(entry);

                    using (fs)
                    while (true)
                    {
                        size = fs.Read(buffer, 0, size);
                        if (size <= 0) break;
                        s.Write(buffer, 0, size);
                    }
                    fs.Close();
                    written.Add(file);

                    Thread.Sleep(SleepTimer);

                }
            }
            // Originals are deleted only once the archive is complete, so a failed write keeps them.
            foreach (FileInfo file in written) file.Delete();
        }
        /// <summary>
        /// Updates txtBox and label directly on the calling thread, and the 200 ms sleep for each
        /// file entry blocks that thread.
        /// </summary>
        public static void Decompress(string GzipFile, string targetPath, TextBox txtBox, Label label)
        {
            if (!Directory.Exists(targetPath)) Directory.CreateDirectory(targetPath);

            byte[] buffer = new byte[2048];
            int size = 2048;
            ZipEntry item = null;
            using (ZipInputStream s = new ZipInputStream(File.OpenRead(GzipFile)))
            {
                while ((item = s.GetNextEntry()) != null)
                {
                    if (item.IsDirectory)
                    {
                        // Directory entries pass the same containment check, and one that resolves
                        // outside the target is skipped.
                        string dirPath = ResolveEntryPath(targetPath, item.Name);
                        if (dirPath == null) continue;
                        if (!Directory.Exists(dirPath)) Directory.CreateDirectory(dirPath);
                        continue;
                    }
                    else
                    {
                        if (item.Name != string.Empty)
                        {
                            Thread.Sleep(200);
                            label.Text = string.Format("正在解压:{0}", item.Name);
                            label.Refresh();
                            // Appends each name on a new line, then moves the caret to the end so
                            // the newest name stays in view.
                            txtBox.Text = string.Format("{0}\r\n{1}", txtBox.Text, item.Name);
                            txtBox.Select(txtBox.TextLength, 0);
                            txtBox.ScrollToCaret();
                            // A failure writing one file stops extraction and names the entry.
                            try
                            {
                                string outPath = ResolveEntryPath(targetPath, item.Name);
                                if (outPath == null) continue;
                                String dire = Path.GetDirectoryName(outPath);
                                if (!Directory.Exists(dire)) Directory.CreateDirectory(dire);

                                using (FileStream fs = File.Create(outPath))
                                {
                                    while (true)
                                    {
                                        // The zip stream returns only the current entry's
                                        // decompressed bytes and reports zero at the end of that
                                        // entry.
                                        size = s.Read(buffer, 0, buffer.Length);
                                        if (size <= 0) break;
                                        fs.Write(buffer, 0, size);
                                    }
                                    fs.Close();
                                }
                            }
                            catch (Exception ex)
                            {
                                throw new IOException(string.Format("Cannot extract {0}", item.Name), ex);
                            }

                        }
                        else
                        {
                            continue;
                        }
                    }
                }
                s.Close();
            }
        }

        /// <summary>
        /// Returns the absolute path for entryName under root, or null when that path would lie
        /// outside root.
        /// </summary>
        private static string ResolveEntryPath(string root, string entryName)
        {
            string fullRoot = Path.GetFullPath(root);
            // No separator is inserted, so root "C:\out\" with entry "a/b.txt" gives
            // "C:\out\a\b.txt", while entry "..\x" gives "C:\x".
            string fullPath = Path.GetFullPath(root + entryName);
            // The prefix comparison ignores case, so "C:\x" fails against "C:\out\" and its entry
            // is dropped.
            if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) return null;
            return fullPath;
        }
    }
}
