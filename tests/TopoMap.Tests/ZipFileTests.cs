using System;
using System.IO;
using Xunit;

namespace TopoMap.Tests
{
    public class ZipFileTests : TempFolder
    {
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
            zip.ZipFile.zip(files, new[] { "maps/a.shp", "maps/b.txt", "other/c.shp" }, zipFile, "secret");

            string target = Path.Combine(path, "target");
            zip.ZipFile.unzip(zipFile, target, "secret", "maps*", "*.shp");

            Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "maps", "a.shp")));
            Assert.Equal(new[] { Path.Combine(target, "maps", "a.shp") }, Directory.GetFiles(target, "*", SearchOption.AllDirectories));
            Assert.Equal(path, Environment.CurrentDirectory);
        }

        [Fact]
        public void entryOutsideTheTargetThrows()
        {
            string zipFile = Path.Combine(path, "evil.zip");
            zip.ZipFile.zip(new[] { write("x.txt", "x") }, new[] { "../escaped.txt" }, zipFile, null);

            string target = Path.Combine(path, "target");
            Assert.Throws<Exception>(() => zip.ZipFile.unzip(zipFile, target, null));

            Assert.False(File.Exists(Path.Combine(path, "escaped.txt")));
            Assert.Equal(path, Environment.CurrentDirectory);
        }
    }
}
