/*
 * Builds large output map images from cached tiles and writes georeferencing side files next to
 * each one. processMap calls calculateSequenceNumbers, which turns the descriptor's corner
 * coordinates into tile and map index ranges. It then visits every map cell from the top row down
 * and left to right. For each cell, mergeMap copies a block of _xFactor by _yFactor tiles into one
 * bitmap and passes it to saveMap, and georeferenceMap writes world, info and calibration files
 * for the same cell. _zoomLevel, the factors and the index ranges are shared state that processMap
 * sets first, so the per-map methods only work when called from it.
 */
using System;
using System.IO;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.IO.Compression;


namespace TopoMap
{
    /// <summary>
    /// Base type for the output formats built by createFormat. Subtypes must override saveMap,
    /// because the base version throws, and may override the georeferencing hooks and existsMap.
    /// </summary>
    public class Format
    {

        // fields
        protected Map _map;
        protected MapDescriptor _mapDescriptor;
        /// <summary>
        /// Null until processMap assigns it; every size, DPI and path calculation below reads it.
        /// </summary>
        protected ZoomLevel _zoomLevel;
        protected TileCache _tileCache;



        // this are the includes tiles
        // max right is inluded -> < xMapSeqRight
        // max up is included   -> < yMapSeqUp
        protected int _xTileSeqLeft;
        /// <summary>
        /// Filled by calculateSequenceNumbers and widened there by one tile on each side of the
        /// computed corner tiles.
        /// </summary>
        protected int _xTileSeqRight;
        protected int _yTileSeqDown;
        protected int _yTileSeqUp;

        // this are the includes maps
        // max right is inluded -> < xMapSeqRight
        // max up is included   -> < yMapSeqUp
        protected int _xMapSeqLeft;
        /// <summary>
        /// Derived from the tile ranges, rounding outward to whole maps, so the range covers every
        /// tile in the tile range.
        /// </summary>
        protected int _xMapSeqRight;
        protected int _yMapSeqDown;
        protected int _yMapSeqUp;

        // this are the factors, how many tiles must be merged to get one map
        protected int _xFactor ;
        protected int _yFactor ;


        // more static params
        protected string _fileExtension;


        /// <summary>
        /// P/Invoke to the C runtime memcpy, used by insertBitmap once per tile row. count is in
        /// bytes, and both pointers must stay valid for that many bytes while the bitmaps are
        /// locked.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern IntPtr MemCopy(IntPtr dest, IntPtr src, UIntPtr count);


        #region Constructor

        /// <summary>
        /// Stores the collaborators only; the zoom level and every range stay unset until
        /// processMap runs.
        /// </summary>
        protected Format(MapDescriptor mapDescriptor, TileCache tileCache, Map map)
        {
            _mapDescriptor = mapDescriptor;
            _tileCache = tileCache;
            _map = map;



            _fileExtension = null;
        }


        /// <summary>
        /// Maps each enum value to its subtype; any value not listed returns null, so callers must
        /// check the result.
        /// </summary>
        public static Format createFormat(
            MapFormat mapFormat,
            MapDescriptor mapDescriptor, 
            TileCache tileCache, 
            Map map)
        {
            switch (mapFormat)
            {
                case MapFormat.JPG_FILE_FORMAT:
                    return new JpgFileFormat(mapDescriptor, tileCache, map);

                case MapFormat.ECW_FILE_FORMAT:
                    return new EcwFileFormat(mapDescriptor, tileCache, map);

                case MapFormat.JNX_FILE_FORMAT:
                    return new JnxFileFormat(mapDescriptor, tileCache, map);

                case MapFormat.ORUXMAPS_SQLITE_FORMAT:
                    return new OruxmapsSqliteFormat(mapDescriptor, tileCache, map);

                case MapFormat.GALILEO_SQLITE_FORMAT:
                    return new GalileoSqliteFormat(mapDescriptor, tileCache, map);
            }
            return null;
        }


        /// <summary>
        /// Values not matched by the switch keep the defaults assigned first, which equal the JPG
        /// pair. mergeMap in this class uses the factors computed from pixel sizes instead.
        /// </summary>
        public static void getMergingSizeFactors(
            MapFormat mapFormat,
            out int xFactor, out int yFactor)
        {
            xFactor = 19;
            yFactor = 13;

            switch (mapFormat)
            {
                case MapFormat.JPG_FILE_FORMAT:
                    xFactor = 19;
                    yFactor = 13;
                    break;
                case MapFormat.ECW_FILE_FORMAT:
                    xFactor = 1;
                    yFactor = 1;
                    break;
                case MapFormat.JNX_FILE_FORMAT:
                    xFactor = 19;
                    yFactor = 13;
                    break;
                case MapFormat.ORUXMAPS_SQLITE_FORMAT:
                    xFactor = 2;
                    yFactor = 2;
                    break;
                case MapFormat.GALILEO_SQLITE_FORMAT:
                    xFactor = 1;
                    yFactor = 1;
                    break;
            }
        }


        /// <summary>
        /// Returns an empty string for values not listed.
        /// </summary>
        public static string getDisplayString(MapFormat mapFormat)
        {
            switch (mapFormat)
            {
                case MapFormat.JPG_FILE_FORMAT:
                    return "JPEG: With World and OZI File";

                case MapFormat.ECW_FILE_FORMAT:
                    return "ECW: Enhanced Compressed Wavelet";

                case MapFormat.JNX_FILE_FORMAT:
                    return "JNX: Garmin Raster Format";

                case MapFormat.ORUXMAPS_SQLITE_FORMAT:
                    return "Oruxmaps Map Format (Sqlite)";

                case MapFormat.GALILEO_SQLITE_FORMAT:
                    return "Galileo Map Format (Sqlite)";
            }
            return "";
        }

        #endregion



        #region Public Methods

        /// <summary>
        /// Entry point for one zoom level; must be called before any other per-map method so that
        /// the zoom level and ranges are set.
        /// </summary>
        virtual public void processMap(ZoomLevel zoomLevel )
        {
            _zoomLevel = zoomLevel;

            // first step
            calculateSequenceNumbers();

            int count = 0;
            // Upper bounds are exclusive. Example: x maps -1 to 2 and y maps 0 to 3 give 3 * 3 = 9
            // progress steps.
            int overallCount = (_xMapSeqRight - _xMapSeqLeft) * (_yMapSeqUp - _yMapSeqDown);
            _map.startProgress(Map.StepEnum.STEP2_MERGE, overallCount, count);

            // Starts at the highest y, the top row; the loop begins at _yMapSeqUp - 1 because
            // _yMapSeqUp itself is excluded.
            for (int y = _yMapSeqUp - 1; y >= _yMapSeqDown; y--)
            {
                for (int x = _xMapSeqLeft; x<_xMapSeqRight; x++)
                {
                    bool ret;
                    // With &=, both calls always run, so side files are written even when the
                    // merge fails; the progress entry then reports false.
                    ret = true;
                    // both steps
                    ret &= mergeMap(x, y);
                    ret &= georeferenceMap(x, y);
                    _map.updateProgress(Map.StepEnum.STEP2_MERGE, ret);
                }
            }
            // Layer-wide hook that runs once after all maps are done; it does nothing in the base
            // type.
            georeferenceLayer();
            _map.stopProgress(Map.StepEnum.STEP2_MERGE);
        }

        #endregion


        #region Methods to implement

        virtual protected void georeferenceLayer()
        {
            return;
        }

        /// <summary>
        /// Writes three side files, named by the extension-less path from mapGetFullName, which
        /// also creates the folder. It returns true whenever it completes; file errors propagate as
        /// exceptions.
        /// </summary>
        virtual protected bool georeferenceMap(
            int xMapSeq,
            int yMapSeq)
        {
            string filename = mapGetFullName( xMapSeq, yMapSeq);
            createWorldFile(xMapSeq, yMapSeq, filename + ".jgw");
            createInfoFile(xMapSeq, yMapSeq, filename + ".txt");
            createMapFile(xMapSeq, yMapSeq, filename + ".map");
            return true;
        }


        /// <summary>
        /// Existence is judged only by the image file with _fileExtension; the side files are not
        /// checked.
        /// </summary>
        virtual protected bool existsMap(
            int xMapSeq,
            int yMapSeq)
        {
            string mapFilename = mapGetFullName(xMapSeq, yMapSeq);
            if (System.IO.File.Exists(mapFilename + "." + _fileExtension))
            {
                return true;
            }
            return false;
        }



        /// <summary>
        /// Gets the bitmap by ref. mergeMap disposes whatever the variable references after this
        /// returns, so an override that swaps the bitmap leaves its replacement to be disposed
        /// there. Returning false reports failure.
        /// </summary>
        virtual protected bool saveMap(
            ref Bitmap outputBitmap,
            int xMapSeq, int yMapSeq)
        {
            throw new Exception("saveMap: Must be overriden!");
        }



        /// <summary>
        /// Returns false on a bad tile or failed save. It throws when the output bitmap cannot be
        /// created or the thread is aborted.
        /// </summary>
        protected bool mergeMap(
            int xMapSeq, 
            int yMapSeq )
        {
            // no deletion of existing files
            if (existsMap(xMapSeq, yMapSeq))
            {
                // An existing output image skips all tile work and counts as success, so a
                // repeated run only fills in missing maps.
                return true;
            }



            // here we start to process the tiles
            System.Drawing.Imaging.PixelFormat pixelFormat;
            Bitmap resultBitmap = null;
            try
            {
                // The setting picks 8-bit indexed or 24-bit pixels; tiles are requested in the
                // same format, so insertBitmap's format check can pass.
                pixelFormat = Properties.Settings.Default.Bitmap8Bit ?
                    System.Drawing.Imaging.PixelFormat.Format8bppIndexed :
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb;

                // here we create the main bitmap to insert the tiles
                resultBitmap = new Bitmap(
                    _mapDescriptor.xPixelOut, 
                    _mapDescriptor.yPixelOut, 
                    pixelFormat);

                // we must change the resolution of the output bitmap
                float newDpi = _zoomLevel.getDpi();
                // Sets the DPI from the zoom level on the image; the pixel data is unchanged.
                resultBitmap.SetResolution(newDpi, newDpi);
            }
            catch (ArgumentException ex)
            {
                // The Bitmap constructor throws ArgumentException for sizes it cannot allocate.
                // This is rethrown, which ends processMap for the whole layer.
                _logger.ErrorFormat("mergeMap(): Image is too large");
                throw ex;
            }



            // read all minitiles and put them into the bigger tile
            for (int y = 0; y < _yFactor; y++)
            {
                // Tile y offset 0 is the bottom row of the map block; see the posY calculation
                // below.
                for (int x = 0; x < _xFactor; x++)
                {
                    int xTileSeq, yTileSeq;
                    // Example: xMapSeq -1 with factor 3 and x 0 gives tile -3, so negative map
                    // cells take negative tile indexes.
                    xTileSeq = xMapSeq * _xFactor + x;
                    yTileSeq = yMapSeq * _yFactor + y;

                    try
                    {
                        // A tile that is not in the cache is skipped, and its area keeps the
                        // bitmap's initial content; this is not an error.
                        if (_tileCache.tileExists(xTileSeq, yTileSeq))
                        {
                            // Disposed before a failure is handled below, so the tile can be deleted.
                            using (Bitmap insertingBitmap = _tileCache.tileGet(xTileSeq, yTileSeq, pixelFormat ))
                            {
                                // insert bitmap at the correct position
                                int posX, posY;
                                posX = x * _mapDescriptor.xPixelIn;
                                // Tile y grows upward while bitmap rows grow downward, so the
                                // offset is flipped. Example: factor 3, yPixelIn 256, y 0 gives
                                // posY 512, the bottom block.
                                posY = (_yFactor - y - 1) * _mapDescriptor.yPixelIn;
                                // A tile of the wrong size or pixel format is handled as a bad tile.
                                if (!insertBitmap(resultBitmap, insertingBitmap, posX, posY))
                                {
                                    // Sent to the general catch below, which deletes the tile like
                                    // any other failing tile.
                                    throw new Exception("mergeMap(): Tile does not fit into the map");
                                }
                            }
                        }

                    }
                    catch (System.Threading.ThreadAbortException ex)
                    {
                        // A thread abort is passed on unchanged, so it is not treated as a bad
                        // tile and nothing is deleted.
                        throw ex;
                    }
                    catch (Exception ex)
                    {
                        // A failing tile removes itself from the cache and drops the partial map.
                        // Nothing is saved, and the cell reports false.
                        _logger.ErrorFormat("mergeMap(): Problems to insert tile {0}/{1} to map {2}/{3}. Exception = {4}",
                            xTileSeq, yTileSeq, xMapSeq, yMapSeq, ex.ToString());
                        _tileCache.tileDelete(xTileSeq, yTileSeq);
                        resultBitmap.Dispose();
                        return false; 
                    }
                }
            }


            // jetzt speichern
            if (!saveMap(ref resultBitmap, xMapSeq, yMapSeq))
            {
                // The bitmap is disposed on both paths; a false from saveMap is passed up to
                // processMap.
                resultBitmap.Dispose();
                return false;
            }
            resultBitmap.Dispose();

            // Runs once per saved map; skipped and failed maps return before reaching it.
            GC.Collect();

            return true;
        }


        /// <summary>
        /// The name holds pixel offsets, not map indexes. Example: xMapSeq 2 with xPixelOut 1000
        /// gives 0000002000; negative offsets get a leading minus sign.
        /// </summary>
        protected string mapGetName(int xMapSeq, int yMapSeq)
        {
            return String.Format("{0}_{1:D10}_{2:D10}", Map.RECTANGLE_PREFIX, 
                xMapSeq * _mapDescriptor.xPixelOut,
                yMapSeq * _mapDescriptor.yPixelOut);
        }


        /// <summary>
        /// Builds storage\format\zoom\rectangle size\row\name, with the row folder named after the
        /// pixel offset in y. It creates the parent folder as a side effect, even when only called
        /// to test existence. The result has no extension; callers append one.
        /// </summary>
        protected string mapGetFullName(int xMapSeq, int yMapSeq)
        {
            int xSize = _mapDescriptor.xPixelOut;
            int ySize = _mapDescriptor.yPixelOut;


            // create output directory
            string path = _mapDescriptor.storagePath;
            path += @"\" + _mapDescriptor.mapFormat;
            path += @"\" + Map.ZOOM_PREFIX + "_" + _zoomLevel.level;
            path += String.Format(@"\{0}_{1}_{2}", Map.RECTANGLES_PREFIX, xSize, ySize);
            path += String.Format(@"\{0}_{1:D10}", Map.ROW_PREFIX, yMapSeq * ySize);
            path += @"\" + mapGetName(xMapSeq, yMapSeq);

            // get only the base path
            string basePath = Path.GetDirectoryName(path);
            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
            }
            return path;
        }

        /// <summary>
        /// Writes the six world-file lines: pixel width, two zero rotation terms, negative pixel
        /// height (rows go down), then the centre of the upper-left pixel. Example: pixelSize 2,
        /// xMapSeq 1, yMapSeq 3 and 1000 pixels each way give x 2001 and y 6000 + 2000 - 1 = 7999.
        /// Invariant culture keeps the decimal point fixed in any locale.
        /// </summary>
        protected bool createWorldFile(
            int xMapSeq, 
            int yMapSeq,
            string fileName)
		{
			// here we calculate the offset and the center of the map
            double mapMeterWith = _mapDescriptor.xPixelOut * _zoomLevel.pixelSize;
            double mapMeterHeight = _mapDescriptor.yPixelOut * _zoomLevel.pixelSize;

            // offset of the map
            double mapOffsetLeft = xMapSeq * mapMeterWith;
            double mapOffsetUp = yMapSeq * mapMeterHeight;

			// write the world file
			using (var worldFile = new System.IO.StreamWriter(fileName))
			{
				worldFile.WriteLine(_zoomLevel.pixelSize.ToString(CultureInfo.InvariantCulture));
				worldFile.WriteLine("0");
				worldFile.WriteLine("0");
				worldFile.WriteLine((-_zoomLevel.pixelSize).ToString(CultureInfo.InvariantCulture));
                worldFile.WriteLine((mapOffsetLeft + _zoomLevel.pixelSize / 2).ToString(CultureInfo.InvariantCulture));
                worldFile.WriteLine((mapOffsetUp + mapMeterHeight - _zoomLevel.pixelSize / 2).ToString(CultureInfo.InvariantCulture));
			}

			return true;
		}


		/// <summary>
		/// Writes a readable summary: the four corners converted through Coordinate, datum,
		/// projection, a zone only for UTM, the proj4 string, pixel size, extent and DPI.
		/// </summary>
		protected bool createInfoFile(
            int xMapSeq, 
            int yMapSeq,
            string fileName)
		{

			// here we calculate the offset and the center of the map
			double mapMeterWith = _mapDescriptor.xPixelOut * _zoomLevel.pixelSize;
			// Corners use the same offsets as the world file: the map index times its extent in
			// projected units, with the upper edge at offset plus height.
			double mapMeterHeight = _mapDescriptor.yPixelOut * _zoomLevel.pixelSize;


			double mapOffsetLeft = xMapSeq * mapMeterWith;
			double mapOffsetUp = yMapSeq * mapMeterHeight;

			Coordinate startPointUpperLeft = Coordinate.create(
				mapOffsetLeft,
				mapOffsetUp + mapMeterHeight, 
				_mapDescriptor.coordinateSystem,_mapDescriptor.zone, _mapDescriptor.mapDatum);

			Coordinate startPointLowerLeft = Coordinate.create(
				mapOffsetLeft,
				mapOffsetUp, 
				_mapDescriptor.coordinateSystem, _mapDescriptor.zone, _mapDescriptor.mapDatum);

			Coordinate startPointUpperRight = Coordinate.create(
				mapOffsetLeft + mapMeterWith,
				mapOffsetUp + mapMeterHeight,
				_mapDescriptor.coordinateSystem, _mapDescriptor.zone, _mapDescriptor.mapDatum);

			Coordinate startPointLowerRight = Coordinate.create(
				mapOffsetLeft + mapMeterWith,
				mapOffsetUp,
				_mapDescriptor.coordinateSystem, _mapDescriptor.zone, _mapDescriptor.mapDatum);


            // Shown twice in the resolution line because one DPI value is used for both axes.
            float dpi = _zoomLevel.getDpi();

			// write the info file
			using (var infoFile = new System.IO.StreamWriter(fileName))
			{

				infoFile.WriteLine("Georeference Info File");
				infoFile.WriteLine("----------------------------------------------------------");
				infoFile.WriteLine("");
				infoFile.WriteLine("Upper left  corner : " + startPointUpperLeft.toString());
				infoFile.WriteLine("Upper right corner : " + startPointUpperRight.toString());
				infoFile.WriteLine("Lower left  corner : " + startPointLowerLeft.toString());
				infoFile.WriteLine("Lower right corner : " + startPointLowerRight.toString());
				infoFile.WriteLine("");
				infoFile.WriteLine("Map Datum          : " + _mapDescriptor.mapDatum);
				infoFile.WriteLine("Projection         : " + _mapDescriptor.coordinateSystem);
                if (_mapDescriptor.coordinateSystem == Coordinate.CoordinateSystem.UTM)
                {
                    infoFile.WriteLine("Zone               : " + _mapDescriptor.zone);
                }
				infoFile.WriteLine("Proj4-Definition   : " + Coordinate.getProj4(_mapDescriptor.mapDatum, _mapDescriptor.coordinateSystem, _mapDescriptor.zone));
				infoFile.WriteLine("");
                infoFile.WriteLine("Pixel              : " + String.Format("{0} * {1}", _mapDescriptor.xPixelOut, _mapDescriptor.yPixelOut));
                infoFile.WriteLine("Size in meters     : " + String.Format("{0:F2} m * {1:F2} m", mapMeterWith, mapMeterHeight));
                // Extent and DPI use the current culture's number format here, unlike the world
                // file.
                infoFile.WriteLine("Resoultion         : " + String.Format("{0:F1} dpi * {1:F1} dpi", dpi, dpi));
			}

			return true;
		}



		/// <summary>
		/// Writes a text calibration file that references the image as the map name plus ".jpg",
		/// whatever the format. Pixel corners, listed as upper left, upper right, lower right and
		/// lower left, are paired with the four geographic corners below.
		/// </summary>
		protected bool createMapFile(
            int xMapSeq, 
            int yMapSeq,
            string fileName)
		{

			// here we calculate the offset and the center of the map
			double mapMeterWith = _mapDescriptor.xPixelOut * _zoomLevel.pixelSize;
			double mapMeterHeight = _mapDescriptor.yPixelOut * _zoomLevel.pixelSize;


			double mapOffsetLeft = xMapSeq * mapMeterWith;
			double mapOffsetUp = yMapSeq * mapMeterHeight;

			Coordinate startPointUpperLeft = Coordinate.create(
				mapOffsetLeft,
				mapOffsetUp + mapMeterHeight,
				_mapDescriptor.coordinateSystem, _mapDescriptor.zone, _mapDescriptor.mapDatum);

			Coordinate startPointLowerLeft = Coordinate.create(
				mapOffsetLeft,
				mapOffsetUp,
				_mapDescriptor.coordinateSystem, _mapDescriptor.zone, _mapDescriptor.mapDatum);

			Coordinate startPointUpperRight = Coordinate.create(
				mapOffsetLeft + mapMeterWith,
				mapOffsetUp + mapMeterHeight,
				_mapDescriptor.coordinateSystem, _mapDescriptor.zone, _mapDescriptor.mapDatum);

			Coordinate startPointLowerRight = Coordinate.create(
				mapOffsetLeft + mapMeterWith,
				mapOffsetUp,
				_mapDescriptor.coordinateSystem, _mapDescriptor.zone, _mapDescriptor.mapDatum);


            float dpi = _zoomLevel.getDpi();
            // Same name as the image file base, taken from pixel offsets.
            string name = mapGetName(xMapSeq, yMapSeq);
			// write the map file
			using (var mapFile = new System.IO.StreamWriter(fileName))
			{


                mapFile.WriteLine("OziExplorer Map Data File Version 2.2");
                mapFile.WriteLine(String.Format("{0}", name));
                mapFile.WriteLine(String.Format("{0}.jpg", name));
                mapFile.WriteLine("1 ,Map Code,");
                // The datum string fills both placeholders.
                mapFile.WriteLine(String.Format("{0},, 0.0000, 0.0000,{0}", 
                    Coordinate.getMapDatumString(_mapDescriptor.mapDatum)));
                mapFile.WriteLine("Reserved 1");
                mapFile.WriteLine("Reserved 2");
                mapFile.WriteLine("Magnetic Variation,,,E");
                mapFile.WriteLine(String.Format("Map Projection,{0},PolyCal,No,AutoCalOnly,No,BSBUseWPX,No", 
                    Coordinate.getCoordinateSystemString(_mapDescriptor.coordinateSystem)));

                // Only UTM gets four filled calibration points, so the blank filler starts at 5.
                // Any other system fills 1 to 30 with blanks and relies on the corner lon/lat
                // lines.
                int lastPoint = 1;
                if(_mapDescriptor.coordinateSystem == Coordinate.CoordinateSystem.UTM)
                {
                    lastPoint = 5;
                    // Hemisphere letters come from the sign of each corner's latitude and
                    // longitude; grid x and y are printed with two decimals.
                    mapFile.WriteLine(String.Format(CultureInfo.InvariantCulture, "Point01,xy,{0},{1},in, deg, , ,{2}, , ,{3}, grid, {4}, {5:F2}, {6:F2}, {2}",
                        0,0,
                        (startPointUpperLeft.getLatitude()<0)? "S":"N",
                        (startPointUpperLeft.getLongitude()<0)?"W":"E",
                        _mapDescriptor.zone,
                        startPointUpperLeft.getXCoord(_mapDescriptor.mapDatum, _mapDescriptor.coordinateSystem),
                        startPointUpperLeft.getYCoord(_mapDescriptor.mapDatum, _mapDescriptor.coordinateSystem)
                    ));
                    mapFile.WriteLine(String.Format(CultureInfo.InvariantCulture, "Point02,xy,{0},{1},in, deg, , ,{2}, , ,{3}, grid, {4}, {5:F2}, {6:F2}, {2}",
                        _mapDescriptor.xPixelOut, 0,
                        (startPointUpperRight.getLatitude()<0)? "S":"N",
                        (startPointUpperRight.getLongitude()<0)?"W":"E",
                        _mapDescriptor.zone,
                        startPointUpperRight.getXCoord(_mapDescriptor.mapDatum, _mapDescriptor.coordinateSystem),
                        startPointUpperRight.getYCoord(_mapDescriptor.mapDatum, _mapDescriptor.coordinateSystem)
                    ));
                    mapFile.WriteLine(String.Format(CultureInfo.InvariantCulture, "Point03,xy,{0},{1},in, deg, , ,{2}, , ,{3}, grid, {4}, {5:F2}, {6:F2}, {2}",
                        _mapDescriptor.xPixelOut, _mapDescriptor.yPixelOut,
                        (startPointLowerRight.getLatitude()<0)? "S":"N",
                        (startPointLowerRight.getLongitude()<0)?"W":"E",
                        _mapDescriptor.zone,
                        startPointLowerRight.getXCoord(_mapDescriptor.mapDatum, _mapDescriptor.coordinateSystem),
                        startPointLowerRight.getYCoord(_mapDescriptor.mapDatum, _mapDescriptor.coordinateSystem)
                    ));
                    mapFile.WriteLine(String.Format(CultureInfo.InvariantCulture, "Point04,xy,{0},{1},in, deg, , ,{2}, , ,{3}, grid, {4}, {5:F2}, {6:F2}, {2}",
                        0, _mapDescriptor.yPixelOut, 
                        (startPointLowerLeft.getLatitude()<0)? "S":"N",
                        (startPointLowerLeft.getLongitude()<0)?"W":"E",
                        _mapDescriptor.zone,
                        startPointLowerLeft.getXCoord(_mapDescriptor.mapDatum, _mapDescriptor.coordinateSystem),
                        startPointLowerLeft.getYCoord(_mapDescriptor.mapDatum, _mapDescriptor.coordinateSystem)
                    ));

                }
                // Pads the point list up to Point30 with empty entries.
                for (int i = lastPoint; i <= 30; i++)
                {
                    mapFile.WriteLine(String.Format("Point{0:D2},xy, , ,in, deg, , ,, , ,, grid, , , ,",i));
                }
                mapFile.WriteLine("Projection Setup,,,,,,,,,,");
                mapFile.WriteLine("Map Feature = MF ; Map Comment = MC These follow if they exist");
                mapFile.WriteLine("Track File = TF These follow if they exist");
                mapFile.WriteLine("Moving Map Parameters = MM? These follow if they exist");
                mapFile.WriteLine("MM0,Yes");
                mapFile.WriteLine("MMPNUM,4");
                // Pixel corners follow the same order as the lon/lat lines below; changing one
                // order without the other breaks the pairing.
                mapFile.WriteLine(String.Format("MMPXY,1,{0},{1}",0,0));
                mapFile.WriteLine(String.Format("MMPXY,2,{0},{1}",_mapDescriptor.xPixelOut,0));
                mapFile.WriteLine(String.Format("MMPXY,3,{0},{1}",_mapDescriptor.xPixelOut,_mapDescriptor.yPixelOut));
                mapFile.WriteLine(String.Format("MMPXY,4,{0},{1}",0,_mapDescriptor.yPixelOut));


                // Longitude comes first, then latitude; invariant culture keeps the decimal point.
                mapFile.WriteLine(String.Format(CultureInfo.InvariantCulture, "MMPLL,1,{0},{1}", startPointUpperLeft.getLongitude(), startPointUpperLeft.getLatitude()));
                mapFile.WriteLine(String.Format(CultureInfo.InvariantCulture, "MMPLL,2,{0},{1}", startPointUpperRight.getLongitude(), startPointUpperRight.getLatitude()));
                mapFile.WriteLine(String.Format(CultureInfo.InvariantCulture, "MMPLL,3,{0},{1}", startPointLowerRight.getLongitude(), startPointLowerRight.getLatitude()));
                mapFile.WriteLine(String.Format(CultureInfo.InvariantCulture, "MMPLL,4,{0},{1}", startPointLowerLeft.getLongitude(), startPointLowerLeft.getLatitude()));
                // Pixel size in projected units.
                mapFile.WriteLine(String.Format(CultureInfo.InvariantCulture, "MM1B,{0}",_zoomLevel.pixelSize));
                mapFile.WriteLine("MOP,Map Open Position,0,0");
                mapFile.WriteLine(String.Format("IWH,Map Image Width/Height,{0},{1}",_mapDescriptor.xPixelOut, _mapDescriptor.yPixelOut));

            }

			return true;
		}


		/// <summary>
		/// Turns geographic corners into projected x/y, then into tile indexes by dividing by tile
		/// pixels and pixel size. The int cast truncates toward zero. Example: x 1000, xPixelIn
		/// 256, pixelSize 2 gives 1.95, so 1, then left 0. A right x of 5000 gives 9.77, so 9, then
		/// 10.
		/// </summary>
		protected void calculateSequenceNumbers()
		{
			// calculate the bounding values in x and y direction
			Coordinate upperLeft, lowerRight;
            upperLeft = Coordinate.create(_mapDescriptor.lonUpperLeft, _mapDescriptor.latUpperLeft, _mapDescriptor.mapDatum);
            lowerRight = Coordinate.create(_mapDescriptor.lonLowerRight, _mapDescriptor.latLowerRight, _mapDescriptor.mapDatum);


            _xTileSeqLeft = (int)(upperLeft.getXCoord(_mapDescriptor.mapDatum, _mapDescriptor.coordinateSystem, _mapDescriptor.zone)/_mapDescriptor.xPixelIn/_zoomLevel.pixelSize);
            _xTileSeqLeft--;

            _yTileSeqUp = (int)(upperLeft.getYCoord(_mapDescriptor.mapDatum, _mapDescriptor.coordinateSystem, _mapDescriptor.zone)/_mapDescriptor.yPixelIn/_zoomLevel.pixelSize);
            _yTileSeqUp++;

            _xTileSeqRight = (int)(lowerRight.getXCoord(_mapDescriptor.mapDatum, _mapDescriptor.coordinateSystem, _mapDescriptor.zone)/_mapDescriptor.xPixelIn/_zoomLevel.pixelSize);
            _xTileSeqRight++;

            _yTileSeqDown = (int)(lowerRight.getYCoord(_mapDescriptor.mapDatum, _mapDescriptor.coordinateSystem, _mapDescriptor.zone)/_mapDescriptor.yPixelIn/_zoomLevel.pixelSize);
            _yTileSeqDown--;

            _logger.InfoFormat("calculateSequenceNumbers(): Will process tile sequences in x direction from {0} to {1}",
                _xTileSeqLeft, _xTileSeqRight);
            _logger.InfoFormat("calculateSequenceNumbers(): Will process tile sequences in y direction from {0} to {1}",
                _yTileSeqDown, _yTileSeqUp);

			// xPixelOut must be at least xPixelIn; otherwise the factor is 0 and lowerOf divides
			// by zero.
			_xFactor = _mapDescriptor.xPixelOut / _mapDescriptor.xPixelIn;
            _yFactor = _mapDescriptor.yPixelOut / _mapDescriptor.yPixelIn;

		    // Continuing the example with factor 3: lowerOf(0) is 0 and higherOf(10) is 4, so maps
		    // 0 to 3 cover tiles 0 to 11.
		    _xMapSeqLeft = lowerOf(_xTileSeqLeft, _xFactor);
		    _xMapSeqRight = higherOf(_xTileSeqRight, _xFactor);

		    _yMapSeqDown = lowerOf(_yTileSeqDown, _yFactor);
		    _yMapSeqUp = higherOf(_yTileSeqUp, _yFactor);


            _logger.InfoFormat("calculateSequenceNumbers(): Will process map sequences in x direction from {0} to {1}",
                _xMapSeqLeft, _xMapSeqRight);
            _logger.InfoFormat("calculateSequenceNumbers(): Will process map sequences in y direction from {0} to {1}",
                _yMapSeqDown, _yMapSeqUp);

		}


        /// <summary>
        /// Copies one tile into the map at a pixel offset. It returns false on a null, size or
        /// format mismatch, which mergeMap treats as a bad tile. The caller must keep the tile
        /// inside the map: posX + xPixelIn must not exceed xPixelOut, and posY + yPixelIn must not
        /// exceed yPixelOut. mergeMap meets this because the factors come from integer division.
        /// </summary>
        unsafe protected bool insertBitmap(Bitmap resultBitmap, Bitmap insertBitmap, int posX, int posY)
        {
            // some precautions
	        if (resultBitmap == null)
            {
                return false;
            }
	        if (insertBitmap == null)
            {
                return false;
            }

	        if (insertBitmap.Height != _mapDescriptor.yPixelIn  )
            {
                return false;
            }
	        if (insertBitmap.Width  != _mapDescriptor.xPixelIn  )
            {
                return false;
            }
            if(resultBitmap.PixelFormat != insertBitmap.PixelFormat)
            {
                return false;
            }

            int bytesPerPixel = 0;
            // An unsupported format throws; inside mergeMap that is also caught as a bad tile. For
            // 8-bit indexed images only index bytes are copied, and the result bitmap's palette is
            // not touched.
            switch(resultBitmap.PixelFormat)
            {
                case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
                    bytesPerPixel =3;
                    break;
                case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:
                    bytesPerPixel =1;
                    break;
                default:
                    throw new Exception("insertBitmapFast(): Pixel format not supported");
            }
            
            // Lock the bitmaps
            var bitmapRect = new Rectangle(0, 0, _mapDescriptor.xPixelOut, _mapDescriptor.yPixelOut);
            var resultBitmapData = resultBitmap.LockBits(bitmapRect,
                System.Drawing.Imaging.ImageLockMode.WriteOnly, resultBitmap.PixelFormat);
            var resultPointer = resultBitmapData.Scan0;
            
            var insertBitmapRect = new Rectangle (0,0, _mapDescriptor.xPixelIn, _mapDescriptor.yPixelIn);
            var sourceBitmapData = insertBitmap.LockBits(insertBitmapRect,
                System.Drawing.Imaging.ImageLockMode.ReadOnly, insertBitmap.PixelFormat);
            var sourcePointer = sourceBitmapData.Scan0;

            int rowResult = 0;
            int length = 0;
            int rowInput = 0;
            for (rowInput = 0; rowInput < _mapDescriptor.yPixelIn; rowInput++)
            {
                // Each row is addressed through its stride, because rows may be padded beyond
                // width * bytesPerPixel. Example: a 24-bit tile 256 pixels wide copies 768 bytes
                // per row.
                rowResult = rowInput + posY;

            byte* pTargetResult = (byte*)resultPointer + (rowResult* resultBitmapData.Stride)
                                         + (posX * (bytesPerPixel));
            byte* pSource = (byte*)sourcePointer + (rowInput* sourceBitmapData.Stride);
                
            length = (_mapDescriptor.xPixelIn) * bytesPerPixel;

            MemCopy((IntPtr)(pTargetResult), (IntPtr)(pSource), (UIntPtr)length);
            }


            // Unlock the bitmaps
            insertBitmap.UnlockBits(sourceBitmapData);
            resultBitmap.UnlockBits(resultBitmapData);

            return true;   
        }

        /// <summary>
        /// Floor division, which stays correct for negatives where C# division truncates toward
        /// zero. Example: seq -5, factor 3: -5 / 3 is -1 with a nonzero remainder, so -2.
        /// </summary>
        private int lowerOf(int seq, int factor)
        {
            // -4 -> -1
            // -3 -> -1
            // -2 -> -1
            // -1 -> -1
            // 0 ->  0
            // 1 o 0
            // 2 -> 0
            // 3 -> 0
            // 4 -> 1
            int ret = seq / factor;

            if(seq >= 0)
            {
                return ret;
            }

            if(seq %factor!=0)
            {
                ret--;
            }

            return ret;
        }

        /// <summary>
        /// Ceiling division, used as an exclusive upper bound. For negative seq, truncation already
        /// equals the ceiling. Example: 10 / 3 gives 3 with remainder 1, so 4; -5 / 3 gives -1.
        /// </summary>
        private int higherOf(int seq, int factor)
        {
            // -4 -> -1
            // -3 -> 0
            // -2 -> 0
            // -1 -> 0
            // 0 ->  0
            // 1 -> 1
            // 2 -> 1
            // 3 -> 1
            // 4 -> 1
            int ret = seq / factor;

            if(seq < 0)
            {
                return ret;
            }

            if(seq %factor!=0)
            {
                ret++;
            }

            return ret;
        }



        /// <summary>
        /// Formats that are not 8-bit indexed use Clone over the full image. 8-bit indexed goes
        /// through GIF encoding and decoding to get a palette-based image. The caller still owns
        /// and must dispose oldBmp, which is neither replaced nor disposed.
        /// </summary>
        protected Bitmap changePixelFormat(ref Bitmap oldBmp, System.Drawing.Imaging.PixelFormat newFormat)
        {
            if (newFormat != System.Drawing.Imaging.PixelFormat.Format8bppIndexed)
            {
                int w = oldBmp.Width;
                int h = oldBmp.Height;
                System.Drawing.Rectangle r = new System.Drawing.Rectangle(0, 0, w, h);
                return oldBmp.Clone(r, newFormat);
            }
            else
            {
                // Not disposed here, because a Bitmap built from a stream keeps reading from it.
                MemoryStream ms = new MemoryStream();
                // first put the bitmap to a gif
                oldBmp.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);

                // read the gif back to a bitmap
                Bitmap newBmp = new System.Drawing.Bitmap(ms);
                return newBmp;
            }
        }


        #region Methods to create map files

        /// <summary>
        /// Overridable hooks that give subtypes the descriptor's projection and datum strings.
        /// </summary>
        virtual protected string getCoordinateSystemString()
        {
            return Coordinate.getCoordinateSystemString(_mapDescriptor.coordinateSystem);
        }

        virtual protected string getMapDatumString()
        {
            return Coordinate.getMapDatumString(_mapDescriptor.mapDatum);
        }

        #endregion


        #endregion

        #region Enums

        /// <summary>
        /// Values are explicit; createFormat, getMergingSizeFactors and getDisplayString switch on
        /// them.
        /// </summary>
        public enum MapFormat
        {
            JPG_FILE_FORMAT = 0,
            ECW_FILE_FORMAT = 1,
            JNX_FILE_FORMAT = 2,
            ORUXMAPS_SQLITE_FORMAT = 3,
            GALILEO_SQLITE_FORMAT = 4
        }

        #endregion

        /// <summary>
        /// One logger shared by every Format instance and subtype.
        /// </summary>
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(Format));
    }
}
