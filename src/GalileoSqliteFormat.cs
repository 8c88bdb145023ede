/*
 * Writes the merged tiles of one zoom level into a SQLite database with a tiles(x, y, z, s, image)
 * table. processMap computes the map sequence range and walks the rows from top to bottom, left to
 * right within each row. For each cell it calls handleMap and reports the outcome to the Map's
 * progress counters. handleMap takes the tile from the TileCache, and saveMap converts the
 * internal sequence into the grid the table uses before insertMap stores it. Here existsMap
 * returns false, so no cell is skipped as already present.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Data.SQLite;
using System.Threading;
using log4net;

namespace TopoMap
{
	/// <summary>
	/// http://www.galileo-offroad.de/isp/
	/// </summary>
	public class GalileoSqliteFormat : SqliteFormat
	{
		private static readonly ILog _logger = LogManager.GetLogger(typeof(GalileoSqliteFormat));
		
		public GalileoSqliteFormat(MapDescriptor mapDescriptor, TileCache tileCache, Map map) 
			: base(mapDescriptor, tileCache, map)
		{
		}

		public override void processMap(ZoomLevel zoomLevel)
        {
            _zoomLevel = zoomLevel;

            calculateSequenceNumbers();

            int successfullNumberStartTime = 0;
            // Cell count of the ranges [left, right) × [down, up); for example, x from 2 to 5 and
            // y from 0 to 3 give 3 * 3 = 9 cells.
            int n = (_xMapSeqRight - _xMapSeqLeft)*(_yMapSeqUp - _yMapSeqDown);
            _map.startProgress(Map.StepEnum.STEP2_MERGE, n, successfullNumberStartTime);

            bool successfull;
            // Starts one below _yMapSeqUp because that bound is exclusive, so rows run from the
            // top down to _yMapSeqDown.
            for (int yMapSeq = _yMapSeqUp - 1; yMapSeq >= _yMapSeqDown; yMapSeq--)
            {
                for (int xMapSeq = _xMapSeqLeft; xMapSeq < _xMapSeqRight; xMapSeq++)
                {
                    successfull = handleMap(xMapSeq, yMapSeq);
                    _map.updateProgress(Map.StepEnum.STEP2_MERGE, successfull);
                }
            }

            _map.stopProgress(Map.StepEnum.STEP2_MERGE);
        }
        
        protected override void setFileNames()
        {
            // The database sits in storagePath\mapFormat\area\ and takes the area's name, with the
            // sqlitedb extension.
            _databaseFileName = String.Format("{0}\\{1}\\{2}\\{2}.sqlitedb", 
                _mapDescriptor.storagePath, _mapDescriptor.mapFormat.ToString(), 
                _mapDescriptor.mapAreaName);
            // This format writes no separate georeference file, and georeferenceMap does nothing
            // either.
            _georeferenceFileName = null;
        }

        protected override String[] getCreationQuerry()
        {
            return new String[] {
                "CREATE TABLE tiles (x int, y int, z int, s int, image blob, PRIMARY KEY (x,y,z,s))",
                "CREATE INDEX IND on tiles (x,y,z,s)",
                "CREATE TABLE info(minzoom,maxzoom)",
				"CREATE TABLE android_metadata (locale TEXT)"
            };
        }

        protected override String getInsertBitmapQuerry()
        {
            return "INSERT INTO tiles(x, y, z, s, image) VALUES ({0}, {1}, {2}, {3}, @bitmap)";
        }

        protected override String getReadBitmapQuerry()
        {
            return "SELECT image FROM tiles WHERE x = '{0}' AND y = '{1}' AND z = '{2}' AND s = '{3}'";
        }

        protected override Boolean georeferenceMap(int xMapSeq, int yMapSeq)
        {
            return true;
        }

        protected override Boolean existsMap(int xMapSeq, int yMapSeq)
        {
            return false;
        }

        protected override Boolean saveMap(ref Bitmap outputBitmap, int xMapSeq, int yMapSeq)
        {
            // Moves the origin from the grid centre to the top-left corner. With level 14,
            // gridSize = 4 and z = 2, so xMapSeq -1 gives x 1 and yMapSeq 0 gives y 1.
            int gridSize = 1 << (16 - _zoomLevel.level);
            int x = xMapSeq + gridSize/2;
            int y = gridSize/2 - yMapSeq - 1;
            int z = 16 - _zoomLevel.level;

            // MBTile coordinates are different : x, 2^(16-zoom) - y -1, zoom
            return insertMap(x, y, z, 0, outputBitmap);
        }

        private Boolean handleMap(int xMapSeq, int yMapSeq)
		{
			try 
			{
                // The Bitmap8Bit setting picks the pixel format that the cache renders the tile
                // into.
                PixelFormat pixelFormat = (Properties.Settings.Default.Bitmap8Bit) ? 
                    PixelFormat.Format8bppIndexed :
                    PixelFormat.Format24bppRgb ;

				Boolean result = true;
		        // First check, if this map already exists
		        // If it exists, nothing to do
		        if (!existsMap(xMapSeq, yMapSeq))
		        {
		            if (_tileCache.tileExists(xMapSeq, yMapSeq))
		            {
		                Bitmap outputBitmap = _tileCache.tileGet(xMapSeq, yMapSeq, pixelFormat);
		                result = saveMap(ref outputBitmap, xMapSeq, yMapSeq);
		                outputBitmap.Dispose();
		            }
		            else
		            {
		                // A tile missing from the cache counts as a failed cell in the progress.
		                result = false;
		            }
                }
           
				return result;
			}
			catch (ThreadAbortException threadAbortException)
			{
				// ThreadAbortException happens, when thread is aborted because called "stop".
				// We have to react on those exceptions
				throw threadAbortException;
			}
			catch (Exception exception)
			{
				// Any other error is logged and reported as a failed cell, so processMap goes on
				// with the next one.
				_logger.ErrorFormat("handleMap(): Problems to handle map {0}/{1}. Exception = {2}",
					xMapSeq, yMapSeq, exception.ToString());
				
				return false;
			}
		}
	}
}
