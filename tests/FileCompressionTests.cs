/*
 * Tests the compression helper against real files in a temporary folder. Packing should keep
 * timestamps, delete the originals it archived, and leave a locked input out of the archive and on
 * disk. Unpacking should write entries under the target, skip one that climbs out of it, and
 * report names to the controls. It should also throw when an output file is locked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
namespace Update
{
    public class FileCompressionTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public FileCompressionTests()
        {
            Directory.CreateDirectory(dir);
        }

        private FileInfo Make(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return new FileInfo(path);
        }

        [Fact]
        public void CompressArchivesAndDeletesOpenableFilesAndSkipsHeldOne()
        {
            FileInfo a = Make("a.txt", "alpha");
            FileInfo b = Make("b.txt", "beta");
            FileInfo held = Make("held.txt", "held");
            DateTime old = new DateTime(2001, 2, 3, 4, 5, 6);
            File.SetLastWriteTime(a.FullName, old);
            // Refresh reloads the cached attributes, so the FileInfo carries the changed write
            // time before it is passed on.
            a.Refresh();
            string zip = Path.Combine(dir, "out.zip");
            // FileShare.None holds the file locked for the whole Compress call, which makes this
            // one input unopenable.
            using (new FileStream(held.FullName, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                FileCompression.Compress(new List<FileInfo> { a, b, held }, zip, 6, 0);
            }

            using (ZipFile z = new ZipFile(zip))
            {
                // Count is a long, hence the cast. Two entries show that the held file was skipped
                // without stopping the others.
                Assert.Equal(2, (int)z.Count);
                Assert.Equal(old, z.GetEntry("a.txt").DateTime);
                Assert.Null(z.GetEntry("held.txt"));
                using (StreamReader r = new StreamReader(z.GetInputStream(z.GetEntry("b.txt"))))
                {
                    Assert.Equal("beta", r.ReadToEnd());
                }
            }
            Assert.False(File.Exists(a.FullName));
            Assert.False(File.Exists(b.FullName));
            Assert.True(File.Exists(held.FullName));

            // A disk that fills up fails the call and keeps the originals.
            Assert.ThrowsAny<IOException>(() => FileCompression.Compress(new List<FileInfo> { held }, "/dev/full", 6, 0));
            Assert.True(File.Exists(held.FullName));
        }

        [Fact]
        public void DecompressExtractsUnderTargetShowsNamesAndSkipsOutsideEntry()
        {
            string zip = Path.Combine(dir, "in.zip");
            using (ZipOutputStream s = new ZipOutputStream(File.Create(zip)))
            {
                foreach (string name in new[] { "sub/file.txt", "../outside.txt", "top.txt" })
                {
                    s.PutNextEntry(new ZipEntry(name));
                    byte[] data = Encoding.UTF8.GetBytes("data of " + name);
                    s.Write(data, 0, data.Length);
                }
            }
            // A trailing separator is added, matching the folder form shown in the example's usage
            // text.
            string target = Path.Combine(dir, "out") + Path.DirectorySeparatorChar;
            TextBox box = new TextBox();
            Label label = new Label();

            FileCompression.Decompress(zip, target, box, label);

            Assert.Equal("data of sub/file.txt", File.ReadAllText(Path.Combine(target, "sub", "file.txt")));
            Assert.Equal("data of top.txt", File.ReadAllText(Path.Combine(target, "top.txt")));
            // The entry with a parent-directory step would land beside the target folder, so its
            // absence shows it was skipped.
            Assert.False(File.Exists(Path.Combine(dir, "outside.txt")));
            // The label keeps only the last entry processed, after a fixed prefix, while the text
            // box gathers each extracted name.
            Assert.Equal("正在解压:top.txt", label.Text);
            Assert.Contains("sub/file.txt", box.Text);
            Assert.Contains("top.txt", box.Text);

            // A target file held by another stream fails the call.
            using (new FileStream(Path.Combine(target, "top.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                // Extracting again while top.txt is held exclusively must throw rather than pass
                // over that entry.
                Assert.Throws<IOException>(() => FileCompression.Decompress(zip, target, box, label));
            }
        }
    }
}
