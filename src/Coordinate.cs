/*
 * Holds one point as geographic longitude and latitude plus, once known, its projected x/y in one
 * coordinate system, and converts between the two with spherical Mercator, equidistant cylindrical
 * and UTM formulas. Projected input goes through the five-argument constructor, which stores x/y
 * and at once derives longitude and latitude by the matching inverse projection. Geographic input
 * goes through the three-argument constructor and leaves the system UNKNOWN. The first getXCoord
 * or getYCoord call on such a point projects it and fixes the system, and later calls must name
 * that same system or they throw. No datum conversion happens: each accessor that takes a datum
 * compares it with the stored one and throws on a mismatch. The static helpers map the enums to
 * display text, proj4 strings and standard parallels.
 */
using System;

namespace TopoMap
{
	public class Coordinate
	{
        /// <summary>
        /// Stored with each point but only compared, never converted; getProj4 builds a projection
        /// string only for WGS84.
        /// </summary>
        public enum MapDatum
        {
            WGS84,
            PSAD56,
            CH1903,
            ED1950
        }

        /// <summary>
        /// getStandardParallel gives each EQUIDISTANT_CYLINDRICAL member its parallel, e.g. _46_5
        /// returns 46.5 degrees; GEOGRAPHICAL, UTM, SPHERIC_MERCATOR and UNKNOWN have none.
        /// </summary>
        public enum CoordinateSystem
        {
            GEOGRAPHICAL,
            UTM,
            EQUIDISTANT_CYLINDRICAL_15_0,
            EQUIDISTANT_CYLINDRICAL_46_0,
            EQUIDISTANT_CYLINDRICAL_46_5,
            EQUIDISTANT_CYLINDRICAL_04_0,
            EQUIDISTANT_CYLINDRICAL_49_5,
            EQUIDISTANT_CYLINDRICAL_12_0,
            EQUIDISTANT_CYLINDRICAL_22_0,
            EQUIDISTANT_CYLINDRICAL_21_0,
            EQUIDISTANT_CYLINDRICAL_47_0,
            EQUIDISTANT_CYLINDRICAL_14_0,
            SPHERIC_MERCATOR,
            UNKNOWN
        }

        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(Coordinate));

        /// <summary>
        /// Equatorial radius in metres. The UTM formulas use it as the ellipsoid's semi-major axis,
        /// while the spherical Mercator and equidistant formulas use it as the radius of a sphere;
        /// one degree of arc on it is 6378137 * pi / 180 = 111319.49 m.
        /// </summary>
        private static double _EARTH_RADIUS_A_GRS80 = 6378137.0;

        /// <summary>
        /// Degrees, east positive; set by both constructors, directly or through the inverse
        /// projection.
        /// </summary>
        private double _longitude;

        private double _latitude;

        private MapDatum _mapDatum;

        /// <summary>
        /// UNKNOWN means no projected x/y exist yet; it changes once, on the first
        /// getXCoord/getYCoord call, and from then on pins the point to that system.
        /// </summary>
        private CoordinateSystem _coordinateSystem;

        /// <summary>
        /// Projected easting and northing in metres, meaningful only for _coordinateSystem.
        /// </summary>
        private double _xCoord;

        private double _yCoord;

        /// <summary>
        /// UTM zone; on projected input a negative value marks the southern hemisphere, and
        /// fromGEOGRAFICALtoUTM overwrites it with the computed zone when called with 0.
        /// </summary>
        private int _zone;

        /// <summary>
        /// Stores the projected input first, then runs the matching inverse projection to fill
        /// _longitude and _latitude. Every system other than UTM and SPHERIC_MERCATOR goes to the
        /// default branch, where getStandardParallel throws for GEOGRAPHICAL and UNKNOWN, so those
        /// cannot be built this way.
        /// </summary>
        private Coordinate(double xCoord, double yCoord, CoordinateSystem coordinateSystem, int zone, MapDatum mapDatum)
        {
            _mapDatum = mapDatum;
            _coordinateSystem = coordinateSystem;
            _zone = zone;

            switch (coordinateSystem)
            {
                case CoordinateSystem.UTM:
                    _xCoord = xCoord;
                    _yCoord = yCoord;
                    _zone = zone;
                    // The zone sign picks the hemisphere inside the inverse formulas; zone 0
                    // counts as northern with a central meridian of 3 degrees.
                    fromUTMtoGEOGRAFICAL(_xCoord, _yCoord, _zone);
                    break;

                // x/y are stored for spherical Mercator and equidistant input too, so later
                // getXCoord/getYCoord calls for that system return them.
                case CoordinateSystem.SPHERIC_MERCATOR:
                    _xCoord = xCoord;
                    _yCoord = yCoord;
                    fromSPHERIC_MERCATOR_toGEOGRAPHICAL(xCoord, yCoord);
                    break;

                default:
                    _xCoord = xCoord;
                    _yCoord = yCoord;
                    double standardParallel = getStandardParallel(coordinateSystem);
                    fromEQUIDISTANT_CYLINDRICALtoGEOGRAPHICAL(xCoord, yCoord, standardParallel);
                    break;
            }
        }

        /// <summary>
        /// Geographic input: nothing is projected here, so _xCoord, _yCoord and _zone stay 0 until
        /// a getter projects the point.
        /// </summary>
        private Coordinate(double longitude, double latitude, MapDatum mapDatum)
        {
            _longitude = longitude;
            _latitude = latitude;
            _mapDatum = mapDatum;
            _coordinateSystem = CoordinateSystem.UNKNOWN;
        }

        /// <summary>
        /// Display names only; each of the four MapDatum members has its own case.
        /// </summary>
        public static string getMapDatumString(MapDatum mapDatum)
        {

            switch (mapDatum)
            {
                case MapDatum.WGS84:
                    return "WGS 84";

                case MapDatum.PSAD56:
                    return "PSAD 56";

                case MapDatum.CH1903:
                    return "CH 1903";

                case MapDatum.ED1950:
                    return "ED 1950";

                default:
                    return "Not implemented yet";
            }
        }

        /// <summary>
        /// Only UTM and SPHERIC_MERCATOR get a label; the equidistant systems, GEOGRAPHICAL and
        /// UNKNOWN yield an empty string.
        /// </summary>
        public static string getCoordinateSystemString(CoordinateSystem coordinateSystem)
        {

            switch (coordinateSystem)
            {
                case CoordinateSystem.UTM:
                    return "(UTM) Universal Transverse Mercator";

                case CoordinateSystem.SPHERIC_MERCATOR:
                    return "Mercator";

                default:
                    return "";
            }
        }


        //
        // Parse proj4 strings
        // 
        // Examples:
        //       Globals
        // ------------------
        // "+proj=merc +a=6378137 +b=6378137 +lat_ts=0.0 +lon_0=0.0 +x_0=0.0 +y_0=0 +k=1.0 +units=m +nadgrids=@null +no_defs";
        //
        // Geoportail
        // -------
        // "+title=Geoportail +proj=eqc +nadgrids=null +towgs84=0.0000,0.0000,0.0000 +a=6378137.0000 +rf=298.2572221010000 +lat_0=0.000000000 +lon_0=0.000000000 +lat_ts=0.000 +x_0=0.000 +y_0=0.000 +units=m +no_defs"
        //
        // Wikimedia:
        // ----------
        // "+proj=merc +a=6378137 +b=6378137 +lat_ts=0.0 +lon_0=0.0 +x_0=0.0 +y_0=0 +k=1.0 +units=m +nadgrids=@null +no_defs <>"
        // "+proj=tmerc +lat_0=41 +lon_0=-4.66666666666667 +k=0.9998 +x_0=500000 +y_0=0 +datum=WGS84 +units=m +no_defs <>"
        //
        // Google:
        // -------
        // "+proj=merc +a=6378137 +b=6378137 +lat_ts=0.0 +lon_0=0.0 +x_0=0.0 +y_0=0 +k=1.0 +units=m +nadgrids=@null +no_defs"
        //

        public static string getProj4(MapDatum mapDatum, CoordinateSystem coordinateSystem, int zone)
        {
            // Checks run in this order: non-WGS84 datum, UNKNOWN, Mercator, UTM, and anything left
            // is treated as equidistant cylindrical, so GEOGRAPHICAL falls through to
            // getStandardParallel and throws.
            if (mapDatum != MapDatum.WGS84)
                return "not defined";

            if( coordinateSystem == CoordinateSystem.UNKNOWN)
                return "Unknown";

            if( coordinateSystem == CoordinateSystem.SPHERIC_MERCATOR) 
                return "+proj=merc +a=6378137 +b=6378137 +lat_ts=0.0 +lon_0=0.0 +x_0=0.0 +y_0=0 +k=1.0 +units=m +nadgrids=@null +no_defs";

            if( coordinateSystem == CoordinateSystem.UTM)
            {
                // Negative zones mean the southern hemisphere: zone -19 gives +zone=19 +south,
                // zone 32 gives +zone=32, and zone 0 gives +zone=0.
                if (zone < 0)
                {
                    return string.Format("+proj=utm +zone={0} +south +ellps=WGS84 +datum=WGS84 +units=m +no_defs", -zone);
                }
                else if( zone >= 0)
                {
                    return string.Format("+proj=utm +zone={0} +ellps=WGS84 +datum=WGS84 +units=m +no_defs", zone);
                }
            }

            // E.g. EQUIDISTANT_CYLINDRICAL_46_5 puts +lat_ts=46.5 into the Geoportail template
            // below.
            double standardParallel = getStandardParallel(coordinateSystem);

            // The standard parallel goes into +lat_ts with a decimal point, whatever the culture.
            string s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "+title=Geoportail +proj=eqc +nadgrids=null +towgs84=0.0000,0.0000,0.0000 +a=6378137.0000 +rf=298.2572221010000 +lat_0=0.000000000 +lon_0=0.000000000 +lat_ts={0} +x_0=0.000 +y_0=0.000 +units=m +no_defs", standardParallel);
            return s;
        }

        //
        // (xCoord: x-coordinate, yCoord: y-coordinate, associated CoordinateSystem, zone, MapDatum
        //
		public static Coordinate create(double xCoord, double yCoord, CoordinateSystem coordinateSystem, int zone, MapDatum mapDatum)
		{
            return new Coordinate(xCoord, yCoord, coordinateSystem, zone, mapDatum);
		}

        //
        // (xCoord: longitude, yCoord: latitude, associated CoordinateSystem, zone, MapDatum = WGS 84
        //
        public static Coordinate create(double xCoord, double yCoord, CoordinateSystem coordinateSystem, int zone)
        {
            // xCoord and yCoord go to the projected-input constructor, so they are read as x/y of
            // coordinateSystem, with the datum fixed to WGS84.
            return new Coordinate(xCoord, yCoord, coordinateSystem, zone, MapDatum.WGS84);
        }
        //
        // (xCoord: longitude, yCoord: latitude, associated CoordinateSystem, zone = 0, MapDatum = WGS 84
        //
        public static Coordinate create(double xCoord, double yCoord, CoordinateSystem coordinateSystem)
        {
            // For UTM input, zone 0 means northern hemisphere with a central meridian of 3
            // degrees.
            return new Coordinate(xCoord, yCoord, coordinateSystem, 0, MapDatum.WGS84);
        }
        //
        // create coordinate based on longitude, latitude supported map datum (CoordinateSystem is unknown yet).
        //
        public static Coordinate create(double longitude, double latitude, MapDatum mapDatum)
        {
            // The only way to build a point from longitude and latitude; the system stays UNKNOWN
            // until a getter picks one.
            return new Coordinate(longitude, latitude, mapDatum);
        }
		public double getLongitude(MapDatum mapDatum)
		{
            // A request for another datum throws instead of converting.
            if (mapDatum != _mapDatum)
                throw new Exception("Map datum conversion not yet supported");

			return _longitude;
		}
        public double getLongitude()
        {
            // Assumes WGS84, so a point stored in another datum throws here; pass the datum
            // explicitly for those.
            return getLongitude(MapDatum.WGS84);
        }
        public double getLatitude(MapDatum mapDatum)
        {
            if (mapDatum != _mapDatum)
                throw new Exception("Map datum conversion not yet supported");

            return _latitude;
        }

        public double getLatitude()
        {
            return getLatitude(MapDatum.WGS84);
        }

        public string toString()
        {
            // Each value is printed twice, as decimal degrees with 12 decimals and as degrees,
            // minutes and seconds.
            string longitudeString = convertToDegreeMinutesSeconds(_longitude);
            string latitudeString = convertToDegreeMinutesSeconds(_latitude);

            return String.Format("Lon = {0:F12}° / {1}, Lat = {2:F12}° / {3}, MapDatum = {4}", _longitude, longitudeString,
                                                                                               _latitude, latitudeString, _mapDatum);
        }


        public double getXCoord(MapDatum mapDatum, CoordinateSystem coordinateSystem)
        {
            // Zone 0 lets the UTM projection choose the zone from the stored longitude.
            return getXCoord(mapDatum, coordinateSystem, 0);
        }

        /// <summary>
        /// On a point still UNKNOWN, projects into coordinateSystem, stores both x and y and fixes
        /// the system, so a later getYCoord for the same system just reads the stored value. E.g. a
        /// point built from (9.5, 47.0) and asked for UTM with zone 0 lands in zone 32. Once the
        /// system is set, the zone argument is ignored.
        /// </summary>
        public double getXCoord(MapDatum mapDatum, CoordinateSystem coordinateSystem, int zone)
        {
            if (_mapDatum != mapDatum)
                throw new Exception("Conversion not supported!");

            if (_coordinateSystem == CoordinateSystem.UNKNOWN)
            {
                switch (coordinateSystem)
                {
                    case CoordinateSystem.UTM:
                        fromGEOGRAFICALtoUTM(_longitude, _latitude, zone);
                        _coordinateSystem = coordinateSystem;
                        break;

                    case CoordinateSystem.SPHERIC_MERCATOR:
                        fromGEOGRAFICALtoSPHERIC_MERCATOR(_longitude, _latitude);
                        _coordinateSystem = coordinateSystem;
                        break;

                    default:
                        double standardParallel = getStandardParallel(coordinateSystem);
                        fromGEOGRAFICALtoEQUIDISTANT_CYLINDRICAL(_longitude, _latitude, standardParallel);
                        _coordinateSystem = coordinateSystem;
                        break; 
                }
                return _xCoord;
            }

            // Points built from projected input also reach here, so asking them for any other
            // system throws; stored longitude and latitude are not reprojected.
            if (_coordinateSystem != coordinateSystem)
                throw new Exception("Conversion not supported!");

            return _xCoord;
        }

        public double getYCoord(MapDatum mapDatum, CoordinateSystem coordinateSystem)
        {
            return getYCoord(mapDatum, coordinateSystem, 0);
        }

        /// <summary>
        /// Mirror of getXCoord: whichever of the two runs first performs the projection for both
        /// coordinates.
        /// </summary>
        public double getYCoord(MapDatum mapDatum, CoordinateSystem coordinateSystem, int zone)
        {
            if (_mapDatum != mapDatum)
                throw new Exception("Conversion not supported!");

            if (_coordinateSystem == CoordinateSystem.UNKNOWN)
            {
                switch (coordinateSystem)
                {
                    case CoordinateSystem.UTM:
                        fromGEOGRAFICALtoUTM(_longitude, _latitude, zone);
                        _coordinateSystem = coordinateSystem;
                        break;

                    case CoordinateSystem.SPHERIC_MERCATOR:
                        fromGEOGRAFICALtoSPHERIC_MERCATOR(_longitude, _latitude);
                        _coordinateSystem = coordinateSystem;
                        break;

                    default:
                        double standardParallel = getStandardParallel(coordinateSystem);
                        fromGEOGRAFICALtoEQUIDISTANT_CYLINDRICAL(_longitude, _latitude, standardParallel);
                        _coordinateSystem = coordinateSystem;
                        break;
                }
                return _yCoord;
            }

            if (_coordinateSystem != coordinateSystem)
                throw new Exception("Conversion not supported!");

            return _yCoord;
        }

        /// <summary>
        /// True for exactly the ten systems getStandardParallel knows, so a true result means
        /// getStandardParallel will not throw.
        /// </summary>
        public static bool isEquirectangular(CoordinateSystem coordinateSystem)
        {
            bool r = (coordinateSystem == CoordinateSystem.EQUIDISTANT_CYLINDRICAL_15_0) ||
                        (coordinateSystem == CoordinateSystem.EQUIDISTANT_CYLINDRICAL_46_0) ||
                        (coordinateSystem == CoordinateSystem.EQUIDISTANT_CYLINDRICAL_46_5) ||
                        (coordinateSystem == CoordinateSystem.EQUIDISTANT_CYLINDRICAL_04_0) ||
                        (coordinateSystem == CoordinateSystem.EQUIDISTANT_CYLINDRICAL_49_5) ||
                        (coordinateSystem == CoordinateSystem.EQUIDISTANT_CYLINDRICAL_12_0) ||
                        (coordinateSystem == CoordinateSystem.EQUIDISTANT_CYLINDRICAL_22_0) ||
                        (coordinateSystem == CoordinateSystem.EQUIDISTANT_CYLINDRICAL_21_0) ||
                        (coordinateSystem == CoordinateSystem.EQUIDISTANT_CYLINDRICAL_47_0) ||
                        (coordinateSystem == CoordinateSystem.EQUIDISTANT_CYLINDRICAL_14_0);
            return r;
        }

        /// <summary>
        /// The equidistant formulas scale x by the cosine of this latitude. Throws for UTM,
        /// SPHERIC_MERCATOR, GEOGRAPHICAL and UNKNOWN, which is why callers reach it only after
        /// those cases are handled.
        /// </summary>
        public static double getStandardParallel(CoordinateSystem coordinateSystem) 
        {

            switch (coordinateSystem)
            {

                case CoordinateSystem.EQUIDISTANT_CYLINDRICAL_15_0:
                    return 15.0;

                case CoordinateSystem.EQUIDISTANT_CYLINDRICAL_46_0:
                    return 46.0;

                case CoordinateSystem.EQUIDISTANT_CYLINDRICAL_46_5:
                    return 46.5;

                case CoordinateSystem.EQUIDISTANT_CYLINDRICAL_04_0:
                    return 4.0;

                case CoordinateSystem.EQUIDISTANT_CYLINDRICAL_49_5:
                    return 49.5;

                case CoordinateSystem.EQUIDISTANT_CYLINDRICAL_12_0:
                    return 12.0;

                case CoordinateSystem.EQUIDISTANT_CYLINDRICAL_22_0:
                    return 22.0;

                case CoordinateSystem.EQUIDISTANT_CYLINDRICAL_21_0:
                    return 21.0;

                case CoordinateSystem.EQUIDISTANT_CYLINDRICAL_47_0:
                    return 47.0;

                case CoordinateSystem.EQUIDISTANT_CYLINDRICAL_14_0:
                    return 14.0;

                default:
                    throw new Exception("getStandardParallel: No supported!");
            }
        }


        private string convertToDegreeMinutesSeconds(double decimalDegree)
        {

            // The cast truncates toward zero, so for values between -1 and 0 the degree field is 0
            // and the minus sign is written in front of it.
            int degrees = (int)decimalDegree;
            // Minutes and seconds come from the absolute fraction so they stay positive; the sign
            // lives only in degrees. For -12.5: degrees -12, 0.5 * 60 = 30 minutes, 0 seconds,
            // printed as -012° 30' 0.000000000000".
            double remainingMinutesD = Math.Abs((decimalDegree - degrees)) * 60.0;
            int minutes = (int)remainingMinutesD;
            double seconds = (remainingMinutesD - minutes) * 60.0;
            // E.g. -0.25 gives degrees 0 and 15 minutes, so the explicit prefix yields -000° 15'
            // 0.000000000000".
            string sign = (decimalDegree < 0 && degrees == 0) ? "-" : "";
            return String.Format("{3}{0:D3}° {1:D2}' {2:F12}\"", degrees, minutes, seconds, sign);
        }

        /// <summary>
        /// Inverse spherical Mercator on radius _EARTH_RADIUS_A_GRS80: longitude is x / R in
        /// radians, latitude is atan(sinh(y / R)). E.g. x = 20037508.34 m (pi * R) gives longitude
        /// 180, and y = 0 gives latitude 0.
        /// </summary>
        private void fromSPHERIC_MERCATOR_toGEOGRAPHICAL(double xCoord, double yCoord)
        {
            _longitude = (180.0 / Math.PI) * xCoord / _EARTH_RADIUS_A_GRS80;
            _latitude = (180.0 / Math.PI) * Math.Atan(Math.Sinh(yCoord / _EARTH_RADIUS_A_GRS80));
        }

        /// <summary>
        /// Forward spherical Mercator from the stored _longitude and _latitude fields: x = R *
        /// longitude in radians, y = R * ln(tan(pi/4 + latitude/2)); y grows without bound toward
        /// the poles.
        /// </summary>
        private void fromGEOGRAFICALtoSPHERIC_MERCATOR(double longitude, double latitude)
        {
            _xCoord = _longitude * Math.PI / 180.0 * _EARTH_RADIUS_A_GRS80;
            _yCoord = _EARTH_RADIUS_A_GRS80 * Math.Log(Math.Tan(Math.PI / 4.0 + _latitude * Math.PI / 180.0 / 2.0));
        }

        /// <summary>
        /// Divides x by R * cos(standard parallel) and y by R, then converts radians to degrees. At
        /// 46.0 degrees the cosine is about 0.6947, so x = 77329 m gives about 1 degree of
        /// longitude, and y = 111319.49 m gives 1 degree of latitude.
        /// </summary>
        private void fromEQUIDISTANT_CYLINDRICALtoGEOGRAPHICAL(double xCoord, double yCoord, double standardParallel)
        {
            _longitude = xCoord * 180.0 / Math.PI / (_EARTH_RADIUS_A_GRS80 * Math.Cos(standardParallel / 180.0 * Math.PI));
            _latitude = yCoord * 180.0 / Math.PI / _EARTH_RADIUS_A_GRS80;
        }

        /// <summary>
        /// Reverse of the method above, reading the stored fields: 1 degree of longitude at
        /// standard parallel 46.0 becomes 111319.49 * 0.6947, about 77329 m of x.
        /// </summary>
        private void fromGEOGRAFICALtoEQUIDISTANT_CYLINDRICAL(double longitude, double latitude, double standardParallel)
        {
            _xCoord = _longitude * Math.PI * (_EARTH_RADIUS_A_GRS80 * Math.Cos(standardParallel / 180.0 * Math.PI)) / 180.0;
            _yCoord = _latitude * Math.PI * _EARTH_RADIUS_A_GRS80 / 180.0;

        }


        /// <summary>
        /// Forward transverse Mercator on the ellipsoid with semi-major axis _EARTH_RADIUS_A_GRS80
        /// and the polar radius below, scaled by 0.9996. It first computes the meridian arc length
        /// s from the equator to the latitude as a series in the third flattening n, then adds
        /// series terms in the longitude offset from the zone's central meridian: the northing uses
        /// powers 0, 2 and 4 of that offset, the easting powers 1 and 3 plus a 500000 m false
        /// easting. Results go to _xCoord, _yCoord and _zone.
        /// </summary>
        private void fromGEOGRAFICALtoUTM(double longitude, double latitude, int zone)
        {

            // ... bring metrics to standard values

            double radiusPole = 6356752.3140;

            double radiusEquator = _EARTH_RADIUS_A_GRS80;

            double mapScaleFactor = 0.9996;

            // ... derived constants
           
            double eccentricity =  Math.Sqrt(1.0 - (radiusPole/radiusEquator) * (radiusPole/radiusEquator));
            double eccentricitySquared = eccentricity * eccentricity;            
            double secondEccentricitySquared = eccentricitySquared / (1.0 - eccentricitySquared);
            // Third flattening n = (a - b) / (a + b); for these radii it is about 0.00168, so its
            // powers shrink fast and the series can stop at the fourth.
            double thirdFlatteningCoefficient = (radiusEquator - radiusPole) / (radiusEquator + radiusPole);
            double thirdFlatteningCoefficientSquared = thirdFlatteningCoefficient * thirdFlatteningCoefficient;
            double thirdFlatteningCoefficientCubed = thirdFlatteningCoefficientSquared * thirdFlatteningCoefficient;
            double thirdFlatteningCoefficientToTheFourthPower = thirdFlatteningCoefficientSquared * thirdFlatteningCoefficientSquared;
           
            // ... calculate coords of arc along a meridian from equator to p

            double latitudeInRad = latitude * Math.PI / 180.0;

            double sinLatitude = Math.Sin(latitudeInRad);
            double tanLatitude = Math.Tan(latitudeInRad);
            double tanLatitudeSquared = tanLatitude * tanLatitude;

            double cosLatitude = Math.Cos(latitudeInRad);
            double cosLatitudeSquared = cosLatitude * cosLatitude;
            double cosLatitudeCubed = cosLatitude * cosLatitudeSquared;
            double cosLatitudeToTheFourthPower = cosLatitudeSquared * cosLatitudeSquared;

            // Denominator of the normal radius v below; at the equator psi is 1 and v equals the
            // equatorial radius.
            double psi = Math.Sqrt(1.0 - eccentricitySquared * sinLatitude * sinLatitude);

            // ... radius of principle normal
            double  v =  radiusEquator / psi;

            // M and N2 to N8 are the coefficients of the meridian arc series, all in metres.
            double M  = radiusEquator * ( ( 1.0 - thirdFlatteningCoefficient + 5.0 * thirdFlatteningCoefficientSquared / 4.0 * (1.0 - thirdFlatteningCoefficient) + 81.0 * thirdFlatteningCoefficientToTheFourthPower / 64.0 * (1.0 - thirdFlatteningCoefficient)));            
            double N2 = 3.0 * radiusEquator * thirdFlatteningCoefficient / 2.0 * (1.0 - thirdFlatteningCoefficient - 7.0 * thirdFlatteningCoefficientSquared / 8.0 * (1.0 - thirdFlatteningCoefficient) + 55.0 * thirdFlatteningCoefficientToTheFourthPower / 64.0);
            double N4 = 15.0 * radiusEquator * thirdFlatteningCoefficientSquared / 16.0 * (1.0 - thirdFlatteningCoefficient + 3.0 * thirdFlatteningCoefficientSquared / 4.0 * (1.0 - thirdFlatteningCoefficient));
            double N6 = 35.0 * radiusEquator * thirdFlatteningCoefficientCubed / 48.0 * (1.0 - thirdFlatteningCoefficient + 11.0 * thirdFlatteningCoefficientSquared / 16.0);
            double N8 = 315.0 * radiusEquator * thirdFlatteningCoefficientToTheFourthPower / 51.0 * (1.0 - thirdFlatteningCoefficient);

            // At latitude 0 every sine is 0, so s is 0 and the northing starts from the equator.
            double s = M * latitudeInRad - N2 * Math.Sin(2.0 * latitudeInRad) + N4 * Math.Sin(4.0 * latitudeInRad) - N6 * Math.Sin(6.0 * latitudeInRad) + N8 * Math.Sin(8.0 * latitudeInRad);

            // Zone 0 means pick the zone from the stored longitude; a nonzero zone is used as
            // given, so a point can be projected into a neighbouring zone.
            if (zone == 0)
            {
               // West of Greenwich: longitude -3 gives (180 - 3) / 6 = 29.5, floored to 29, plus 1
               // = zone 30.
               if (_longitude < 0.0)
               {
                  // Math.Floor keeps the zone whose 6 degree band holds the longitude, e.g.
                  // longitude 9.5 gives 9.5/6 = 1.58, floored to 1, plus 31 = zone 32.
                  _zone = Convert.ToInt32(Math.Floor((180.0 + _longitude) / 6.0)) + 1;
               }
               else
               {
                  _zone = Convert.ToInt32(Math.Floor((_longitude) / 6.0)) + 31;
               }
            }
            else
            {
               _zone = zone;
            }

            // Zone 32 gives 6 * 32 - 183 = 9 degrees, zone 30 gives -3.
            double centralMeridian = 6 * _zone - 183;

            // With an auto-selected zone this offset lies between -3 and +3 degrees.
            double differenceInLongitude = longitude - centralMeridian ;
            double differenceInLongitudeInRad = differenceInLongitude * Math.PI / 180.0;
            double differenceInLongitudeInRadSquared = differenceInLongitudeInRad * differenceInLongitudeInRad;
            double differenceInLongitudeInRadCubed = differenceInLongitudeInRadSquared * differenceInLongitudeInRad;
            double differenceInLongitudeInRadToTheFourthPower = differenceInLongitudeInRadSquared * differenceInLongitudeInRadSquared;

            // term1 to term3 build the northing and term4 and term5 the easting; each already
            // includes the scale factor.
            double term1 = s * mapScaleFactor;
            double term2 = v * sinLatitude * cosLatitude * mapScaleFactor / 2.0;
            double term3 =  v * sinLatitude * cosLatitudeCubed / 24.0 * (5.0 - tanLatitudeSquared + 9.0 * secondEccentricitySquared * cosLatitudeSquared + 4 * secondEccentricitySquared * secondEccentricitySquared * cosLatitudeToTheFourthPower)  * mapScaleFactor;
            double term4 = v * cosLatitude  * mapScaleFactor;
            double term5 =  cosLatitudeCubed * (v / 6.0) * (1.0 - tanLatitudeSquared + secondEccentricitySquared * cosLatitudeSquared) * mapScaleFactor;

            // On the central meridian the offset is 0, so the northing is 0.9996 * s and the
            // easting exactly 500000 m.
            _yCoord = term1 + term2 * differenceInLongitudeInRadSquared + term3 * differenceInLongitudeInRadToTheFourthPower;

            double falseEasting = 500000;

            _xCoord = falseEasting +  term4 * differenceInLongitudeInRad  + term5 * differenceInLongitudeInRadCubed;

        }


        /// <summary>
        /// Inverse transverse Mercator: divides the northing by the scale factor, turns it into a
        /// rectifying angle fi / a, corrects that to the footpoint latitude cValue with the h1 to
        /// h4 series, then subtracts latitude and longitude corrections built from the normalised
        /// easting offset e. The zone sign picks the hemisphere and Math.Abs(zone) the central
        /// meridian.
        /// </summary>
        private void fromUTMtoGEOGRAFICAL(double xCoord, double yCoord, int zone)
		{
            double radiusPole = 6356752.3140;

            double radiusEquator = _EARTH_RADIUS_A_GRS80;

            double mapScaleFactor = 0.9996;

            double eccentricity = Math.Sqrt(1.0 - (radiusPole / radiusEquator) * (radiusPole / radiusEquator));
            double eccentricitySquared = eccentricity * eccentricity;
            double eccentricityToTheFourthPower = eccentricitySquared * eccentricitySquared;
            double eccentricityToTheSixthPower = eccentricitySquared * eccentricityToTheFourthPower;
            double secondEccentricitySquared = eccentricitySquared / (1.0 - eccentricitySquared);

            // ... determine rectifying radius (a) 
            double a = radiusEquator * (1.0 - (eccentricitySquared / 4.0) - 3.0 * eccentricityToTheFourthPower / 64.0 - 5.0 * eccentricityToTheSixthPower / 256.0);

            // ... calulate the third flattenting cofficience
            double thirdFlatteningCoefficient = Math.Sqrt(1.0 - eccentricitySquared);
            double thirdFlatteningCoefficientSquared;
            double thirdFlatteningCoefficientCubed;
            double thirdFlatteningCoefficientToTheFourthPower;

            // With sqrt(1 - e²) = b / a, this equals (a - b) / (a + b), the same n the forward
            // projection uses.
            thirdFlatteningCoefficient = (1.0 - thirdFlatteningCoefficient) / (1.0 + thirdFlatteningCoefficient);
            thirdFlatteningCoefficientSquared = thirdFlatteningCoefficient * thirdFlatteningCoefficient;
            thirdFlatteningCoefficientCubed = thirdFlatteningCoefficientSquared * thirdFlatteningCoefficient;
            thirdFlatteningCoefficientToTheFourthPower = thirdFlatteningCoefficientCubed * thirdFlatteningCoefficient;

            // Series coefficients that turn the rectifying angle into the footpoint latitude.
            double h1 = 3 * thirdFlatteningCoefficient / 2 - 27 * thirdFlatteningCoefficientCubed / 32.0;            
            double h2 = 21 * thirdFlatteningCoefficientSquared / 16 - 55 * thirdFlatteningCoefficientToTheFourthPower / 32.0;            
            double h3 = 151 * thirdFlatteningCoefficientCubed / 96.0;            
            double h4 = 1097 * thirdFlatteningCoefficientToTheFourthPower / 512.0;


            // Zone 0 counts as northern.
            bool isNorthernHemisphere = (zone >= 0);

            double fi;

            if (isNorthernHemisphere)
            {
                fi = yCoord / mapScaleFactor;
            }
            else
            {
                // Southern hemisphere: distance from the false northing, so the resulting latitude
                // comes out positive and is then negated below.
                fi = (10000000.0 - yCoord) / mapScaleFactor;
            }


            double fiDividedByA = fi / a;


            // Footpoint latitude in radians: the latitude on the central meridian whose arc length
            // matches the northing.
            double cValue = fiDividedByA + h1 * Math.Sin(2 * fiDividedByA) + h2 * Math.Sin(4 * fiDividedByA) + h3 * Math.Sin(6 * fiDividedByA) + h4 * Math.Sin(8 * fiDividedByA);

            double cosCValue = Math.Cos(cValue);

            double sinCValue = Math.Sin(cValue);
            
            double tanCValue = Math.Tan(cValue);
            
            double l = eccentricitySquared * sinCValue * sinCValue;
            double mValue = 1.0 - l;
            double mValueToThe3Over2 = Math.Sqrt(mValue * mValue * mValue);
            
            double Eprime2 = secondEccentricitySquared * cosCValue * cosCValue;
            
            double tanCValueSquared = tanCValue * tanCValue;
            
            // v and r are the normal and meridian radii of curvature at the footpoint latitude;
            // their ratio enters rho below, which scales the latitude correction.
            double v = radiusEquator / Math.Sqrt(mValue);
            double r = radiusEquator * (1.0 - eccentricitySquared) / mValueToThe3Over2;

            // Positive west of the central meridian because it is 500000 - x, which is why the
            // longitude further down is the central meridian minus the correction. E.g. x = 500000
            // gives e = 0, so longitude equals the central meridian and latitude the footpoint
            // latitude.
            double e = (500000.0 - xCoord) / (v * mapScaleFactor);

            double Eprime2Squared = Eprime2 * Eprime2;
            double tanCValueToTheFourthPower = tanCValueSquared * tanCValueSquared;

            double eSquared = e * e;
            double eCubed = eSquared * e;
            double eToTheFourthPower = eCubed * e;
            double eToTheFifthPower = eToTheFourthPower * e;
            double eToTheSixthPower = eToTheFifthPower * e;

            double rho = v * Math.Tan(cValue) / r;


            // term_1 to term_3 form the latitude correction in even powers of e, term_4 to term_6
            // the longitude correction in odd powers.
            double term_1 = eSquared / 2.0;
            double term_2 = (5.0 + 3.0 * tanCValueSquared + 10.0 * Eprime2 - 4.0 * Eprime2Squared - 9.0 * secondEccentricitySquared) * eToTheFourthPower / 24.0;
            double term_3 = (61.0 + 90.0 * tanCValueSquared + 298.0 * Eprime2 + 45.0 * tanCValueToTheFourthPower - 252.0 * secondEccentricitySquared - 3.0 * Eprime2Squared) * eToTheSixthPower / 720.0;

            double term_4 = e;
            double term_5 = (1.0 + 2.0 * tanCValueSquared + Eprime2) * eCubed / 6.0;
            double term_6 = (5.0 - 2.0 * Eprime2 + 28.0 * tanCValueSquared - 3.0 * Eprime2Squared + 8.0 * secondEccentricitySquared + 24.0 * tanCValueToTheFourthPower) * eToTheFifthPower / 120.0;

            double utmCentralMeridian = 0.0;

            // A southern zone counts by its number, like a northern one; only zone 0 fixes the
            // central meridian at 3 degrees.
            if (zone != 0)
            {
                // Zone -19 and zone 19 both give 6 * 19 - 183 = -69 degrees.
                utmCentralMeridian = 6 * Math.Abs(zone) - 183;
            }
            else
            {
                utmCentralMeridian = 3.0;
            }

            // Dividing by the cosine of the footpoint latitude turns the east-west distance into a
            // longitude difference in radians.
            double deltaLongitude = (term_4 - term_5 + term_6) / Math.Cos(cValue);


            _latitude =  180.0 * (cValue - rho * (term_1 - term_2 + term_3)) / Math.PI;
            if (!isNorthernHemisphere)
            {
                _latitude = -_latitude;
            }
            _longitude = utmCentralMeridian - deltaLongitude * 180.0 / Math.PI;

        }


    }
}
