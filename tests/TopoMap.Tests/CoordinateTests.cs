/*
 * Pins down the coordinate conversions: geographic to UTM and back, at a zone edge, with zone 0
 * and with a negative southern zone; the round trip through spherical Mercator and the equidistant
 * cylindrical projection; the rule that a coordinate, once asked in one datum and system, throws
 * when asked in another; the proj4 strings, including under a comma-decimal culture; and the dpi
 * derived from a zoom level.
 */
using System;
using System.Globalization;
using System.Threading;
using Xunit;
using static TopoMap.Coordinate;

namespace TopoMap.Tests
{
    public class CoordinateTests
    {
        [Fact]
        public void geographicToUtm()
        {
            Coordinate coordinate = Coordinate.create(3.0, 45.0, MapDatum.WGS84);

            // 45° N on 3° E, the central meridian of zone 31, lies on the false easting, so x is
            // exactly 500000 m; the northing is checked within a metre either side of 4982950.4.
            Assert.Equal(500000.0, coordinate.getXCoord(MapDatum.WGS84, CoordinateSystem.UTM, 31), 0);
            Assert.InRange(coordinate.getYCoord(MapDatum.WGS84, CoordinateSystem.UTM, 31), 4982949.4, 4982951.4);
        }

        [Fact]
        public void utmBackToGeographicNearAZoneEdge()
        {
            // -0.8° lies in zone 30 (-6° to 0°), so projecting it into zone 31 puts it 3.8° from
            // the central meridian, beyond the zone edge at 0°.
            Coordinate geographic = Coordinate.create(-0.8, 43.0, MapDatum.WGS84);
            double x = geographic.getXCoord(MapDatum.WGS84, CoordinateSystem.UTM, 31);
            double y = geographic.getYCoord(MapDatum.WGS84, CoordinateSystem.UTM, 31);

            Coordinate back = Coordinate.create(x, y, CoordinateSystem.UTM, 31, MapDatum.WGS84);

            // 1e-5 degrees is about a metre.
            Assert.InRange(back.getLatitude(), 43.0 - 1e-5, 43.0 + 1e-5);
            Assert.InRange(back.getLongitude(), -0.8 - 1e-5, -0.8 + 1e-5);
        }

        [Fact]
        public void zoneZeroTakesTheZoneOfTheLongitude()
        {
            // Zone 0 picks the zone from the longitude: 9.5° E falls in zone 32 (6° to 12° E) and
            // -0.8° in zone 30, so each must give the same easting as its explicit zone.
            Assert.Equal(Coordinate.create(9.5, 47.0, MapDatum.WGS84).getXCoord(MapDatum.WGS84, CoordinateSystem.UTM, 32),
                Coordinate.create(9.5, 47.0, MapDatum.WGS84).getXCoord(MapDatum.WGS84, CoordinateSystem.UTM, 0));
            Assert.Equal(Coordinate.create(-0.8, 43.0, MapDatum.WGS84).getXCoord(MapDatum.WGS84, CoordinateSystem.UTM, 30),
                Coordinate.create(-0.8, 43.0, MapDatum.WGS84).getXCoord(MapDatum.WGS84, CoordinateSystem.UTM, 0));
        }

        [Fact]
        public void southernZoneGivesASouthernPointOfThatZone()
        {
            // The southern point mirrors the northern one about the equator: its northing is 10,000,000 m less the northern one.
            Coordinate north = Coordinate.create(15.5, 30.0, MapDatum.WGS84);
            double x = north.getXCoord(MapDatum.WGS84, CoordinateSystem.UTM, 33);
            double y = north.getYCoord(MapDatum.WGS84, CoordinateSystem.UTM, 33);

            // The negative zone -33 marks zone 33 in the southern hemisphere; the same easting
            // with the mirrored northing must come back as 30° S at 15.5° E.
            Coordinate south = Coordinate.create(x, 10000000.0 - y, CoordinateSystem.UTM, -33, MapDatum.WGS84);

            Assert.InRange(south.getLatitude(), -30.0 - 1e-5, -30.0 + 1e-5);
            Assert.InRange(south.getLongitude(), 15.5 - 1e-5, 15.5 + 1e-5);
        }

        /// <summary>
        /// Each projection is taken there and back: the angles must match to 9 decimals, and the
        /// rebuilt coordinate must return exactly the same x and y.
        /// </summary>
        [Theory]
        [InlineData(CoordinateSystem.SPHERIC_MERCATOR)]
        [InlineData(CoordinateSystem.EQUIDISTANT_CYLINDRICAL_46_5)]
        public void projectionThereAndBack(CoordinateSystem coordinateSystem)
        {
            Coordinate geographic = Coordinate.create(7.25, 46.75, MapDatum.WGS84);
            double x = geographic.getXCoord(MapDatum.WGS84, coordinateSystem);
            double y = geographic.getYCoord(MapDatum.WGS84, coordinateSystem);

            // Unlike UTM, these systems are rebuilt from x and y with no zone or datum argument.
            Coordinate back = Coordinate.create(x, y, coordinateSystem);

            Assert.Equal(7.25, back.getLongitude(), 9);
            Assert.Equal(46.75, back.getLatitude(), 9);
            Assert.Equal(x, back.getXCoord(MapDatum.WGS84, coordinateSystem));
            Assert.Equal(y, back.getYCoord(MapDatum.WGS84, coordinateSystem));
        }

        [Fact]
        public void secondSystemOrOtherDatumThrows()
        {
            Coordinate coordinate = Coordinate.create(7.0, 47.0, MapDatum.WGS84);
            // This first request ties the coordinate to WGS84 and spherical Mercator.
            coordinate.getXCoord(MapDatum.WGS84, CoordinateSystem.SPHERIC_MERCATOR);

            // Assert.Throws matches the exact type, so each call must throw Exception itself and
            // not a subclass of it.
            Assert.Throws<Exception>(() => coordinate.getYCoord(MapDatum.WGS84, CoordinateSystem.UTM));
            Assert.Throws<Exception>(() => coordinate.getXCoord(MapDatum.ED1950, CoordinateSystem.SPHERIC_MERCATOR));
            Assert.Throws<Exception>(() => coordinate.getLatitude(MapDatum.CH1903));
        }

        [Fact]
        public void proj4Definitions()
        {
            // The negative zone adds +south to the zone 32 string.
            Assert.Equal("+proj=utm +zone=32 +south +ellps=WGS84 +datum=WGS84 +units=m +no_defs",
                Coordinate.getProj4(MapDatum.WGS84, CoordinateSystem.UTM, -32));
            Assert.Contains("+proj=eqc ", Coordinate.getProj4(MapDatum.WGS84, CoordinateSystem.EQUIDISTANT_CYLINDRICAL_46_5, 0));
            Assert.Contains(" +lat_ts=46.5 ", Coordinate.getProj4(MapDatum.WGS84, CoordinateSystem.EQUIDISTANT_CYLINDRICAL_46_5, 0));

            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes 46.5 as 46,5, so the check below shows that the number keeps its dot
            // whatever the thread's culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Contains(" +lat_ts=46.5 ", Coordinate.getProj4(MapDatum.WGS84, CoordinateSystem.EQUIDISTANT_CYLINDRICAL_46_5, 0));
            }
            finally
            {
                // The culture is restored so that later tests on this thread format numbers as
                // before.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void dpiOfAZoomLevel()
        {
            // Scale 25000 with 2 m per pixel gives 12500 pixels per metre of paper, and 12500 ×
            // 0.0254 m per inch = 317.5 dpi.
            Assert.Equal(317.5f, new ZoomLevel(0, "1 : 25 000, 2m/Pixel", 2, 25000).getDpi());
        }
    }
}
