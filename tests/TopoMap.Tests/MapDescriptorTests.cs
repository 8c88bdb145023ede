/*
 * Checks the map list built by index: each entry's fixed name, source type, projection, zone,
 * supported formats and zoom levels; map 0's change from its default area to its maximal area; and
 * a SOAP round trip of the whole list through Maps.xml that must carry edited settings. Files land
 * in the temporary folder that TempFolder makes the current directory.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Soap;
using Xunit;
using static TopoMap.Coordinate;
using static TopoMap.Format;
using static TopoMap.MapDescriptor;

namespace TopoMap.Tests
{
    public class MapDescriptorTests : TempFolder
    {
        /// <summary>
        /// The French and Spanish maps offer JPG files and OruxMaps only; the three Mercator maps
        /// add the Galileo format.
        /// </summary>
        private static readonly MapFormat[] FileAndOrux = { MapFormat.JPG_FILE_FORMAT, MapFormat.ORUXMAPS_SQLITE_FORMAT };
        private static readonly MapFormat[] AllThree = { MapFormat.JPG_FILE_FORMAT, MapFormat.ORUXMAPS_SQLITE_FORMAT, MapFormat.GALILEO_SQLITE_FORMAT };

        /// <summary>
        /// Columns: index, display name, map type, coordinate system, zone (0 for the non-UTM
        /// systems), supported formats, first zoom level and number of levels.
        /// </summary>
        public static TheoryData<int, string, MapType, CoordinateSystem, int, MapFormat[], int, int> Maps =>
            new TheoryData<int, string, MapType, CoordinateSystem, int, MapFormat[], int, int>
            {
                { 0, "France Mainland", MapType.GEOPORTAIL, CoordinateSystem.EQUIDISTANT_CYLINDRICAL_46_5, 0, FileAndOrux, 0, 9 },
                { 1, "France Corsica", MapType.GEOPORTAIL, CoordinateSystem.EQUIDISTANT_CYLINDRICAL_46_5, 0, FileAndOrux, 0, 9 },
                { 2, "Spain Mainland (UTM Zone 29)", MapType.IBERPIX, CoordinateSystem.UTM, 29, FileAndOrux, 0, 8 },
                { 3, "Spain Mainland (UTM Zone 30)", MapType.IBERPIX, CoordinateSystem.UTM, 30, FileAndOrux, 0, 8 },
                { 4, "Spain Mainland (UTM Zone 31)", MapType.IBERPIX, CoordinateSystem.UTM, 31, FileAndOrux, 0, 8 },
                { 5, "Spain Canarics", MapType.IBERPIX, CoordinateSystem.UTM, 28, FileAndOrux, 0, 8 },
                { 6, "Spain Balearics", MapType.IBERPIX, CoordinateSystem.UTM, 31, FileAndOrux, 0, 8 },
                { 7, "Austria", MapType.GOOGLE, CoordinateSystem.SPHERIC_MERCATOR, 0, AllThree, 1, 4 },
                { 8, "Germany", MapType.GOOGLE, CoordinateSystem.SPHERIC_MERCATOR, 0, AllThree, 0, 8 },
                { 9, "Any Map: Please configure in the file Maps.xml", MapType.GOOGLE, CoordinateSystem.SPHERIC_MERCATOR, 0, AllThree, 0, 8 },
            };

        [Theory]
        [MemberData(nameof(Maps))]
        public void eachMapOfTheListIsDescribed(int index, string name, MapType mapType, CoordinateSystem coordinateSystem,
            int zone, MapFormat[] formats, int firstLevel, int levelCount)
        {
            MapDescriptor map = new MapDescriptor(index);

            Assert.Equal(name, map.mapDisplayName);
            Assert.Equal(mapType, map.mapType);
            Assert.Equal(coordinateSystem, map.coordinateSystem);
            Assert.Equal(zone, map.zone);
            Assert.Equal(formats, map.supportedMapFormats);
            // Levels run consecutively from the first one; for Austria, 1 to 4.
            Assert.Equal(Enumerable.Range(firstLevel, levelCount), map.zoomLevels.Select(z => z.level));
            // Only the last zoom level starts enabled; for Austria the flags are false, false,
            // false, true.
            Assert.Equal(Enumerable.Range(0, levelCount).Select(i => i == levelCount - 1), map.zoomLevels.Select(z => z.enable));
        }

        [Fact]
        public void maximalAreaReplacesTheDefaultArea()
        {
            MapDescriptor map = new MapDescriptor(0);
            // Order of the array: upper-left longitude and latitude, then lower-right; map 0
            // starts on -0.5 to 0.5 E and 45.0 to 45.6 N.
            Assert.Equal(new[] { -0.5, 45.6, 0.5, 45.0 }, new[] { map.lonUpperLeft, map.latUpperLeft, map.lonLowerRight, map.latLowerRight });

            map.setToMaximalArea();

            // After the call the area is -5.2 to 8.3 E and 42.3 to 51.1 N.
            Assert.Equal(new[] { -5.2, 51.1, 8.3, 42.3 }, new[] { map.lonUpperLeft, map.latUpperLeft, map.lonLowerRight, map.latLowerRight });
        }

        [Fact]
        public void mapListSurvivesTheMapsFile()
        {
            MapDescriptor[] written = Enumerable.Range(0, MapDescriptor.getNumberMaps()).Select(i => new MapDescriptor(i)).ToArray();
            // Map 7's first level, off by default per the theory above, is enabled and its format
            // changed, so the file must carry edits and not only defaults.
            written[7].zoomLevels[0].enable = true;
            written[7].mapFormat = MapFormat.GALILEO_SQLITE_FORMAT;

            // Maps.xml is a relative path, so it is written into the temporary current directory.
            IFormatter formatter = new SoapFormatter();
            using (Stream stream = new FileStream("Maps.xml", FileMode.Create, FileAccess.Write, FileShare.None))
            {
                formatter.Serialize(stream, written);
            }
            MapDescriptor[] read;
            using (Stream stream = new FileStream("Maps.xml", FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                read = (MapDescriptor[])formatter.Deserialize(stream);
            }

            // Fields are concatenated per map so that one sequence comparison covers name, storage
            // path, URI template, zone and format of every map.
            Assert.Equal(written.Select(m => m.mapDisplayName + m.storagePath + m.uriTemplate + m.zone + m.mapFormat),
                read.Select(m => m.mapDisplayName + m.storagePath + m.uriTemplate + m.zone + m.mapFormat));
            Assert.Equal(written[7].zoomLevels.Select(z => z.displayName + z.pixelSize + z.enable),
                read[7].zoomLevels.Select(z => z.displayName + z.pixelSize + z.enable));
            // Map 7's supported formats must come back in the same order.
            Assert.Equal(AllThree, read[7].supportedMapFormats);
        }
    }
}
