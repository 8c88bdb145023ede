/*
 * Exercises zip.ZipFile: zipping files under chosen entry names with a password and unzipping
 * through name filters, zipping a directory tree with a 3 MB file, unzipping an archive with an
 * explicit directory entry, and refusing an entry whose name climbs out of the target. Each test
 * runs in its own TempFolder, and two of them check that unzip leaves the current directory as it
 * found it.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace TopoMap.Tests
{
    public class ZipFileTests : TempFolder
    {
        /// <summary>
        /// Writes text into a file under source in the temporary folder, creating the folders it
        /// needs, and returns the full path.
        /// </summary>
        private string write(string name, string text)
        {
            string file = Path.Combine(path, "source", name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void zipAndUnzipWithFilters()
        {
            string[] files = { write("a.shp", "alpha"), write("b.txt", "bravo"), write("c.shp", "charlie") };
            string zipFile = Path.Combine(path, "out", "maps.zip");
            // The entry names differ from the files on disk, so the layout of the archive comes
            // from the second array.
            zip.ZipFile.zip(files, new[] { "maps/a.shp", "maps/b.txt", "other/c.shp" }, zipFile, "secret");

            string target = Path.Combine(path, "target");
            // With the filters maps* and *.shp only maps/a.shp passes both: b.txt fails the
            // extension and other/c.shp the folder, so exactly one file may appear under target.
            zip.ZipFile.unzip(zipFile, target, "secret", "maps*", "*.shp");

            Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "maps", "a.shp")));
            Assert.Equal(new[] { Path.Combine(target, "maps", "a.shp") }, Directory.GetFiles(target, "*", SearchOption.AllDirectories));
            // unzip switches the current directory while it works and must switch it back.
            Assert.Equal(path, Environment.CurrentDirectory);
        }

        [Fact]
        public void zippedDirectoryUnzipsBelowTheTarget()
        {
            write("a.txt", "alpha");
            // A 3 MB file in a subfolder checks that large content and nested paths both come back
            // whole.
            string big = new string('x', 3 * 1024 * 1024);
            write(Path.Combine("sub", "big.txt"), big);
            string zipFile = Path.Combine(path, "out", "source.zip");
            zip.ZipFile.zipDirectory(Path.Combine(path, "source"), zipFile, null);

            string target = Path.Combine(path, "target");
            zip.ZipFile.unzip(zipFile, target, null);

            Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal(big, File.ReadAllText(Path.Combine(target, "sub", "big.txt")));
        }

        [Fact]
        public void directoryEntryIsNoFile()
        {
            string zipFile = Path.Combine(path, "folders.zip");
            using (ZipOutputStream zipStream = new ZipOutputStream(File.Create(zipFile)))
            {
                // An entry ending in / is a directory entry; unzip must create a folder named
                // maps, not a file, or a.txt could not be written inside it.
                zipStream.PutNextEntry(new ZipEntry("maps/"));
                zipStream.PutNextEntry(new ZipEntry("maps/a.txt"));
                zipStream.Write(new byte[] { (byte)'a' }, 0, 1);
            }

            string target = Path.Combine(path, "target");
            zip.ZipFile.unzip(zipFile, target, null);

            Assert.Equal("a", File.ReadAllText(Path.Combine(target, "maps", "a.txt")));
        }

        [Fact]
        public void entryOutsideTheTargetThrows()
        {
            string zipFile = Path.Combine(path, "evil.zip");
            // ../escaped.txt resolves to the parent of target, which is the test folder itself.
            zip.ZipFile.zip(new[] { write("x.txt", "x") }, new[] { "../escaped.txt" }, zipFile, null);

            string target = Path.Combine(path, "target");
            Assert.Throws<Exception>(() => zip.ZipFile.unzip(zipFile, target, null));

            // Nothing may be written outside target before the exception, and the current
            // directory must be restored even though unzip failed.
            Assert.False(File.Exists(Path.Combine(path, "escaped.txt")));
            Assert.Equal(path, Environment.CurrentDirectory);
        }
    }
}
