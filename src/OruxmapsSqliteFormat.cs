/*
 * Writes map tiles into an SQLite database laid out for OruxMaps and builds the matching
 * .otrk2.xml calibration file. The base SqliteFormat constructor calls setFileNames,
 * createDatabase and createGeoreference. The overrides here therefore fix both file paths, create
 * the tiles and android_metadata tables, and write an XML skeleton before any tile is saved.
 * saveMap turns sequence numbers into column, row and zoom keys, counting rows from the top, and
 * hands the bitmap to insertMap. georeferenceLayer reopens the XML file and appends a nested
 * calibration block for one layer, with its corners converted to longitude and latitude.
 */
using System;
using System.Globalization;
using System.Xml;
using log4net;

namespace TopoMap
{
    /// <summary>
    /// The tile table's primary key is (x, y, z), so inserting the same tile twice raises a
    /// constraint error that insertMap logs and reports as false.
    /// </summary>
    public class OruxmapsSqliteFormat : SqliteFormat
    {

        private static readonly ILog
            _logger = LogManager.GetLogger(typeof(OruxmapsSqliteFormat));


        public OruxmapsSqliteFormat(MapDescriptor mapDescriptor, TileCache tileCache, Map map)
            : base(mapDescriptor, tileCache, map)
        {
        }

        /// <summary>
        /// Runs from the base constructor, before this class's constructor body. Both files sit in
        /// storagePath\mapFormat\mapAreaName. The database is always named OruxMapsImages.db, while
        /// the calibration file takes the area name: area Alps gives Alps\Alps.otrk2.xml.
        /// </summary>
        protected override void setFileNames()
        {
            _databaseFileName = String.Format("{0}\\{1}\\{2}\\OruxMapsImages.db", _mapDescriptor.storagePath, _mapDescriptor.mapFormat.ToString(), _mapDescriptor.mapAreaName);
            _georeferenceFileName = String.Format("{0}\\{1}\\{2}\\{2}.otrk2.xml", _mapDescriptor.storagePath, _mapDescriptor.mapFormat.ToString(), _mapDescriptor.mapAreaName);
        }

        protected override string[] getCreationQuerry()
        {
            // createDatabase runs these in order on a freshly created file. android_metadata must
            // be created here because createDatabase inserts the locale into it right after these
            // statements.
            return
                new string[]
                    {
                        "CREATE TABLE tiles (x int, y int, z int, image blob, PRIMARY KEY (x,y,z))",
                        "CREATE INDEX IND on tiles (x,y,z)",
                        "CREATE TABLE android_metadata (locale TEXT)"
                    };
        }

        protected override string getInsertBitmapQuerry()
        {
            // insertMap fills {0}, {1} and {2} with x, y and z; the fourth argument it passes has
            // no placeholder and is ignored. The JPEG bytes are bound to @bitmap as a parameter
            // rather than written into the text.
            return ("INSERT INTO tiles(x, y, z , image) VALUES ({0}, {1}, {2}, @bitmap)");
        }

        protected override string getReadBitmapQuerry()
        {
            // readBitmap fills in x, y and z, and they end up as quoted literals in the WHERE
            // clause.
            return ("SELECT image FROM tiles WHERE x = '{0}' AND y = '{1}' AND z = '{2}'");
        }


        protected override bool georeferenceMap(int xMapSeq, int yMapSeq)
        {
            return (true);
        }

        /// <summary>
        /// Always reports the tile as not yet stored, whatever the sequence numbers.
        /// </summary>
        protected override bool existsMap(int xMapSeq, int yMapSeq)
        {
            return (false);
        }

        protected override bool saveMap(ref System.Drawing.Bitmap outputBitmap, int xMapSeq, int yMapSeq)
        {
            // Columns are counted from the left edge of the area, starting at 0.
            int
                x = xMapSeq - _xMapSeqLeft;

            int
                y = yMapSeq - _yMapSeqDown;

            // The zoom is stored as 16 minus the level, so level 3 gives z 13. georeferenceLayer
            // uses the same number as layerLevel and in the layer name.
            int
                z = 16 - _zoomLevel.level;

            // Rows are flipped so that 0 is the top row. With _yMapSeqDown 100 and _yMapSeqUp 104,
            // yMapSeq 100 gives y 0 and row 104-100-1-0 = 3, while yMapSeq 103 gives row 0. The
            // trailing 0 is the s argument, which the insert query does not use.
            return (insertMap(x, _yMapSeqUp - _yMapSeqDown - 1 - y, z, 0, outputBitmap));
        }

        /// <summary>
        /// Writes only the outer document: an OruxTracker root holding a MapCalibration marked
        /// layers=true at layerLevel 0, with the area name in CDATA. georeferenceLayer relies on
        /// this MapCalibration being the root's first child. The file is overwritten each time this
        /// runs.
        /// </summary>
        protected override void createGeoreference()
        {
            XmlTextWriter
                writer = new XmlTextWriter(_georeferenceFileName, System.Text.Encoding.UTF8);

            writer.Formatting = Formatting.Indented;
            // Passing true writes standalone="yes" into the XML declaration.
            writer.WriteStartDocument(true);
            writer.WriteStartElement("OruxTracker");
            writer.WriteStartAttribute("xmlns:orux"); writer.WriteString("http://oruxtracker.com/app/res/calibration"); writer.WriteEndAttribute();
            writer.WriteStartAttribute("versionCode"); writer.WriteString("3.0"); writer.WriteEndAttribute();
            writer.WriteStartElement("MapCalibration");
            writer.WriteStartAttribute("layers"); writer.WriteString("true"); writer.WriteEndAttribute();
            writer.WriteStartAttribute("layerLevel"); writer.WriteString("0"); writer.WriteEndAttribute();
            writer.WriteStartElement("MapName"); writer.WriteCData(_mapDescriptor.mapAreaName); writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
            writer.Close();
        }

        /// <summary>
        /// Loads the skeleton file, appends a nested OruxTracker/MapCalibration block for the
        /// current zoom level and saves the whole file back. Each call therefore adds one more
        /// block inside the outer MapCalibration.
        /// </summary>
        protected override void georeferenceLayer()
        {
            XmlAttribute
                xmlAttribute;

            XmlDocument
                doc = new System.Xml.XmlDocument();

            // Stops the loader from resolving external DTDs or entities while reading the file.
            doc.XmlResolver = null;
            doc.Load(_georeferenceFileName);

            XmlNode
                rootNode = doc.DocumentElement;

            // This is the outer MapCalibration written by createGeoreference; the layer's block is
            // appended under it.
            XmlNode
                nodeTopMapCalibration = rootNode.FirstChild;

            XmlNode
                nodeOruxTracker = doc.CreateNode(XmlNodeType.Element, "OruxTracker", null);

            nodeTopMapCalibration.AppendChild(nodeOruxTracker);

            xmlAttribute = doc.CreateAttribute("versionCode");
            xmlAttribute.Value = "2.1";
            nodeOruxTracker.Attributes.Append(xmlAttribute);

            XmlNode
                nodeMapCalibration = doc.CreateNode(XmlNodeType.Element, "MapCalibration", null);

            nodeOruxTracker.AppendChild(nodeMapCalibration);

            xmlAttribute = doc.CreateAttribute("layers");
            xmlAttribute.Value = "false";
            nodeMapCalibration.Attributes.Append(xmlAttribute);

            xmlAttribute = doc.CreateAttribute("layerLevel");
            xmlAttribute.Value = Convert.ToString(16 - _zoomLevel.level);
            nodeMapCalibration.Attributes.Append(xmlAttribute);

            XmlNode
                nodeMapName = doc.CreateNode(XmlNodeType.Element, "MapName", null);

            nodeMapCalibration.AppendChild(nodeMapName);

            XmlCDataSection
                cDataSectionMapName = doc.CreateCDataSection("");

            cDataSectionMapName.Data = String.Format("{0} {1}", _mapDescriptor.mapAreaName, 16 - _zoomLevel.level);

            nodeMapName.AppendChild(cDataSectionMapName);

            XmlNode
                nodeMapChunks = doc.CreateNode(XmlNodeType.Element, "MapChunks", null);

            nodeMapCalibration.AppendChild(nodeMapChunks);

            // These are tile counts of the area. yMax is the same count that saveMap flips rows
            // against, so the rows stored for this layer run from 0 to yMax-1.
            int xMax = (_xMapSeqRight - _xMapSeqLeft);
            xmlAttribute = doc.CreateAttribute("xMax");
            xmlAttribute.Value = Convert.ToString(xMax);
            nodeMapChunks.Attributes.Append(xmlAttribute);

            int yMax = (_yMapSeqUp - _yMapSeqDown);
            xmlAttribute = doc.CreateAttribute("yMax");
            xmlAttribute.Value = Convert.ToString(yMax);
            nodeMapChunks.Attributes.Append(xmlAttribute);

            xmlAttribute = doc.CreateAttribute("datum");
            xmlAttribute.Value = getMapDatumString();
            nodeMapChunks.Attributes.Append(xmlAttribute);

            xmlAttribute = doc.CreateAttribute("datum");
            xmlAttribute.Value = getMapDatumString();
            nodeMapChunks.Attributes.Append(xmlAttribute);

            xmlAttribute = doc.CreateAttribute("projection");
            xmlAttribute.Value = getCoordinateSystemString();
            nodeMapChunks.Attributes.Append(xmlAttribute);

            xmlAttribute = doc.CreateAttribute("img_height");
            xmlAttribute.Value = Convert.ToString(_mapDescriptor.yPixelOut);
            nodeMapChunks.Attributes.Append(xmlAttribute);

            xmlAttribute = doc.CreateAttribute("img_width");
            xmlAttribute.Value = Convert.ToString(_mapDescriptor.xPixelOut);
            nodeMapChunks.Attributes.Append(xmlAttribute);

            xmlAttribute = doc.CreateAttribute("file_name");
            xmlAttribute.Value = String.Format("{0} {1}", _mapDescriptor.mapAreaName, 16 - _zoomLevel.level);
            nodeMapChunks.Attributes.Append(xmlAttribute);

            XmlNode
                nodeMapDimensions = doc.CreateNode(XmlNodeType.Element, "MapDimensions", null);

            nodeMapCalibration.AppendChild(nodeMapDimensions);

            // The whole layer's size in pixels: 5 columns of 256-pixel tiles give a width of 1280.
            xmlAttribute = doc.CreateAttribute("height");
            xmlAttribute.Value = Convert.ToString(yMax * _mapDescriptor.yPixelOut);
            nodeMapDimensions.Attributes.Append(xmlAttribute);

            xmlAttribute = doc.CreateAttribute("width");
            xmlAttribute.Value = Convert.ToString(xMax * _mapDescriptor.xPixelOut);
            nodeMapDimensions.Attributes.Append(xmlAttribute);

            // Gives the map-unit size of one tile and the area's lower-left corner, measured from
            // sequence 0. With 256-pixel tiles, pixelSize 10 and _xMapSeqLeft 40, a tile spans
            // 2560 units and xLeftM is 102400.
            double tileMeterWidth = _mapDescriptor.xPixelOut * _zoomLevel.pixelSize;
            double tileMeterHeight = _mapDescriptor.yPixelOut * _zoomLevel.pixelSize;
            double xLeftM = _xMapSeqLeft * tileMeterWidth;
            double yDownM = _yMapSeqDown * tileMeterHeight;

            // The four corners are built in the descriptor's own coordinate system, zone and
            // datum, then read back as longitude and latitude.
            Coordinate
                coordinatesBL = Coordinate.create(xLeftM, yDownM, _mapDescriptor.coordinateSystem, _mapDescriptor.zone, _mapDescriptor.mapDatum);

            // yDownM plus height is the upper edge in map units.
            Coordinate
                coordinatesTL = Coordinate.create(xLeftM, yDownM + tileMeterHeight * yMax, _mapDescriptor.coordinateSystem, _mapDescriptor.zone, _mapDescriptor.mapDatum);

            Coordinate
                coordinatesBR = Coordinate.create(xLeftM + tileMeterWidth * xMax, yDownM, _mapDescriptor.coordinateSystem, _mapDescriptor.zone, _mapDescriptor.mapDatum);

            Coordinate
                coordinatesTR = Coordinate.create(xLeftM + tileMeterWidth * xMax, yDownM + tileMeterHeight * yMax, _mapDescriptor.coordinateSystem, _mapDescriptor.zone, _mapDescriptor.mapDatum);

            double
                lonBL = coordinatesBL.getLongitude();

            double
                latBL = coordinatesBL.getLatitude();

            double
                lonTL = coordinatesTL.getLongitude();

            double
                latTL = coordinatesTL.getLatitude();

            double
                lonBR = coordinatesBR.getLongitude();

            double
                latBR = coordinatesBR.getLatitude();

            double
                lonTR = coordinatesTR.getLongitude();

            double
                latTR = coordinatesTR.getLatitude();

            XmlNode
                nodeMapBounds = doc.CreateNode(XmlNodeType.Element, "MapBounds", null);

            nodeMapCalibration.AppendChild(nodeMapBounds);

            // Each bound takes the inner value of a pair of corners; minLat, for example, is the
            // higher of the two bottom latitudes. When projected edges don't follow meridians and
            // parallels, the box still lies within all four corners.
            xmlAttribute = doc.CreateAttribute("minLat");
            xmlAttribute.Value = Convert.ToString(Math.Max(latBL, latBR), CultureInfo.InvariantCulture);
            nodeMapBounds.Attributes.Append(xmlAttribute);

            xmlAttribute = doc.CreateAttribute("maxLat");
            xmlAttribute.Value = Convert.ToString(Math.Min(latTL, latTR), CultureInfo.InvariantCulture);
            nodeMapBounds.Attributes.Append(xmlAttribute);

            xmlAttribute = doc.CreateAttribute("minLon");
            xmlAttribute.Value = Convert.ToString(Math.Max(lonBL, lonTL), CultureInfo.InvariantCulture);
            nodeMapBounds.Attributes.Append(xmlAttribute);

            xmlAttribute = doc.CreateAttribute("maxLon");
            xmlAttribute.Value = Convert.ToString(Math.Min(lonBR, lonTR), CultureInfo.InvariantCulture);
            nodeMapBounds.Attributes.Append(xmlAttribute);

            XmlNode
                calibrationPointsNode = doc.CreateNode(XmlNodeType.Element, "CalibrationPoints", null);

            nodeMapCalibration.AppendChild(calibrationPointsNode);

            // Corners are written in TL, BR, TR, BL order.
            addCalibrationPoint(calibrationPointsNode, doc, "TL", lonTL, latTL);
            addCalibrationPoint(calibrationPointsNode, doc, "BR", lonBR, latBR);
            addCalibrationPoint(calibrationPointsNode, doc, "TR", lonTR, latTR);
            addCalibrationPoint(calibrationPointsNode, doc, "BL", lonBL, latBL);

            doc.Save(_georeferenceFileName);
        }

        /// <summary>
        /// Appends one CalibrationPoint element carrying the corner label and the lon and lat
        /// values as attributes.
        /// </summary>
        private void addCalibrationPoint(XmlNode parentNode, XmlDocument doc, string corner, double lon, double lat)
        {
            XmlAttribute
                xmlAttribute;

            XmlNode
                calibrationPointNode = doc.CreateNode(XmlNodeType.Element, "CalibrationPoint", null);

            parentNode.AppendChild(calibrationPointNode);

            xmlAttribute = doc.CreateAttribute("corner");
            xmlAttribute.Value = corner;
            calibrationPointNode.Attributes.Append(xmlAttribute);

            xmlAttribute = doc.CreateAttribute("lon");
            // Written with a decimal point, whatever the machine's locale.
            xmlAttribute.Value = Convert.ToString(lon, CultureInfo.InvariantCulture);
            calibrationPointNode.Attributes.Append(xmlAttribute);

            xmlAttribute = doc.CreateAttribute("lat");
            xmlAttribute.Value = Convert.ToString(lat, CultureInfo.InvariantCulture);
            calibrationPointNode.Attributes.Append(xmlAttribute);
        }

        /// <summary>
        /// Gives the projection text for the MapChunks element. Examples: Equirectangular,45 for an
        /// equirectangular system with standard parallel 45, UTM,32 for UTM zone 32, Mercator for
        /// spherical Mercator, and an empty string for any other system.
        /// </summary>
        protected override string getCoordinateSystemString()
        {
            if (Coordinate.isEquirectangular(_mapDescriptor.coordinateSystem))
            {
                double
                    standardParallel = Coordinate.getStandardParallel(_mapDescriptor.coordinateSystem);

                // InvariantCulture keeps a decimal point in the parallel on any locale.
                string
                    buffer =
                        String.Format(
                            CultureInfo.InvariantCulture,
                            "Equirectangular,{0}",
                            standardParallel);

                return (buffer);
            }

            switch (_mapDescriptor.coordinateSystem)
            {
                case Coordinate.CoordinateSystem.UTM:
                    return (String.Format("UTM,{0}", _mapDescriptor.zone));

                case Coordinate.CoordinateSystem.SPHERIC_MERCATOR:
                    return ("Mercator");

                default:
                    return ("");
            }
        }

        /// <summary>
        /// Maps the descriptor's datum to the name written into the datum attribute; any datum
        /// without a case falls to the default text.
        /// </summary>
        protected override string getMapDatumString()
        {
            switch (_mapDescriptor.mapDatum)
            {
                case Coordinate.MapDatum.WGS84:
                    return ("WGS 1984:Global Definition@WGS 1984:Global Definition");

                case Coordinate.MapDatum.PSAD56:
                    return ("PSAD 56");

                case Coordinate.MapDatum.CH1903:
                    return ("CH 1903");

                case Coordinate.MapDatum.ED1950:
                    return ("ED 1950");

                default:
                    return ("Not implemented yet");
            }
        }
    }
}
