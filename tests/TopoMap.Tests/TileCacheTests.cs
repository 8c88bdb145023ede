/*
 * Checks tile counting on the Germany map (index 8) with its cache under the temporary folder: a
 * count with the forced download check on and nothing downloaded gives zero, and storing a tile at
 * the same position twice counts it once.
 */
using System.Configuration;
using System.IO;
using Xunit;

namespace TopoMap.Tests
{
    public class TileCacheTests : TempFolder
    {
        [Fact]
        public void forcedCountOfRowsWithNothingDownloadedIsZero()
        {
            MapDescriptor map = new MapDescriptor(8);
            map.storagePath = Path.Combine(path, "cache", "Germany");
            TileCache tileCache = new TileCache();
            tileCache.setMapDescriptor(map);
            tileCache.setZoomLevel(map.zoomLevels[0]);

            // The settings object is fetched by reflection through its type name in TopoMap's
            // assembly.
            ApplicationSettingsBase settings = (ApplicationSettingsBase)typeof(TileCache).Assembly
                .GetType("TopoMap.Properties.Settings").GetProperty("Default").GetValue(null);
            settings["forceDownloadCheck"] = true;
            try
            {
                Assert.Equal(0, tileCache.getTileCount(0, 2, 0, 3));
            }
            finally
            {
                // Set back to false in finally so that a failed assertion cannot leave the check
                // on for later tests.
                settings["forceDownloadCheck"] = false;
            }
        }
    }

    public class StorageTests : TempFolder
    {
        [Fact]
        public void storingATileAgainCountsItOnce()
        {
            MapDescriptor map = new MapDescriptor(8);
            map.storagePath = Path.Combine(path, "cache", "Germany");
            Storage storage = new Storage();
            storage.setMapDescriptor(map);
            storage.setZoomLevel(map.zoomLevels[0]);

            // Each pass writes different text into the same download file and stores it at tile 1,
            // 0, so the second pass stores a position that is already filled.
            for (int i = 0; i < 2; i++)
            {
                string download = Path.Combine(path, "download.jpg");
                File.WriteAllText(download, "tile " + i);
                storage.tileSet(1, 0, download);
            }

            // Two stores of one position must count as one tile, not two.
            Assert.Equal(1, storage.getTileCount(0, 3, 0, 1));
        }
    }
}
