using System;
using System.IO;
using Xunit;

// MapDescriptor creates its storage folder and ZipFile.unzip switches the current directory, so
// the tests run one at a time, each inside a temporary folder that is removed afterwards.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TopoMap.Tests
{
    public class TempFolder : IDisposable
    {
        private readonly string _oldDirectory = Environment.CurrentDirectory;

        public string path { get; } = Path.Combine(Path.GetTempPath(), "TopoMapTests_" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(path);
            Environment.CurrentDirectory = path;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _oldDirectory;
            Directory.Delete(path, true);
        }
    }
}
