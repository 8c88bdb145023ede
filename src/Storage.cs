/*
 * Stores downloaded map tiles and assembled map rectangles as JPEG files in a folder tree under
 * the map descriptor's storage path. It also keeps a counter file in each folder, so tile counts
 * can be read without listing the directory. setMapDescriptor and setZoomLevel must both be called
 * before any method that builds a path, because getPath reads both fields. Tiles use the
 * descriptor's input pixel size and maps use its output pixel size, so the two kinds land in
 * separate Rectangles folders. A counter file is first built from a directory listing and is then
 * raised by one for each new tile moved in.
 */
using System;
using System.IO;
using System.Drawing;
using System.Threading;

namespace TopoMap
{
    public class Storage
    {
        private const string ZOOM_PREFIX = "Zoom";
        private const string RECTANGLES_PREFIX = "Rectangles";
        private const string ROW_PREFIX = "Row";
        private const string RECTANGLE_PREFIX = "Rectangle";
        /// <summary>
        /// Holds one integer line, written by setNumberOfFiles or incrementNumberOfFiles, in the
        /// same folder as the tiles it counts.
        /// </summary>
        private const string FILE_COUNTER_FILE_NAME = "FileNr.txt";

        private static readonly log4net.ILog

        _logger = log4net.LogManager.GetLogger(typeof(Storage));

        private MapDescriptor _mapDescriptor;
        private ZoomLevel _zoomLevel;

        public Storage()
        {
        }

        public void setMapDescriptor(MapDescriptor mapDescriptor)
        {
            _mapDescriptor = mapDescriptor;
        }

        public void setZoomLevel(ZoomLevel zoomLevel)
        {
            _zoomLevel = zoomLevel;
        }

        /// <summary>
        /// Rows run from yTileSeqDown to yTileSeqUp and columns from xTileSeqLeft to xTileSeqRight,
        /// with both upper bounds excluded. Returning 0 when forceDownloadCheck is set makes every
        /// tile count as not yet downloaded.
        /// </summary>
        public int getTileCount(int xTileSeqLeft, int xTileSeqRight, int yTileSeqDown, int yTileSeqUp)
        {
            // check if tiles have already been downloaded
            if (TopoMap.Properties.Settings.Default.forceDownloadCheck == true)
                return 0;

            // count
            int count = 0;
            for (int yTileSeq = yTileSeqDown; yTileSeq < yTileSeqUp; yTileSeq++)
            {
                // A folder name depends only on ySeq, so the left tile's path stands for the whole
                // row.
                string path = Path.GetDirectoryName(getPath(xTileSeqLeft, yTileSeq, true)); //get path by any tile number
                int filesInFolder = getNumberOfFiles(path);
                // The stored count covers every jpg in the folder, including tiles outside the
                // requested columns, so each row is capped at its width. Example: width 10 with a
                // folder counter of 12 adds 10, while a counter of 4 adds 4.
                if (filesInFolder < (xTileSeqRight - xTileSeqLeft))
                {
                    count += filesInFolder;
                }
                else
                {
                    count += (xTileSeqRight - xTileSeqLeft);
                }
            }
            return count;
        }

        public void tileSet(int xTileSeq, int yTileSeq, string sourceFile)  //fileName und Pfad zur Datei
        {
            string destinationFile = getPath(xTileSeq, yTileSeq, true);
            string destinationDirectory = Path.GetDirectoryName(destinationFile);
            if (!Directory.Exists(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }
            // File.Move throws if the destination exists, so an older tile is removed first; the
            // counter already holds it, so a replaced tile is not counted again.
            bool replaced = File.Exists(destinationFile);
            if (replaced)
            {
                File.Delete(destinationFile);
            }
            File.Move(sourceFile, destinationFile);

            //count added file to set file counter
            if (!replaced)
            {
                // Only a tile that did not exist before raises the counter, so the counter keeps
                // matching the files the folder holds.
                incrementNumberOfFiles(destinationDirectory);
            }
        }

        public Bitmap tileGet(int xTileSeq, int yTileSeq)
        {
            string sourceFile = getPath(xTileSeq, yTileSeq, true);

            // The constructor reads the file straight from the computed path, so asking for a tile
            // that tileExists would report missing throws instead of returning null.
            return new Bitmap(sourceFile);
        }

        public void tileDelete(int xTileSeq, int yTileSeq)
        {
            string file = getPath(xTileSeq, yTileSeq, true);

            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        public bool tileExists(int xTileSeq, int yTileSeq)   //e.g if a map gets updated
        {
            string file = getPath(xTileSeq, yTileSeq, true);

            return File.Exists(file);
        }

        public string getTempDir()
        {
            // The storage root itself serves as the temp directory and is created on first use.
            if (!Directory.Exists(_mapDescriptor.storagePath))
            {
                Directory.CreateDirectory(_mapDescriptor.storagePath);
            }
            return _mapDescriptor.storagePath;
        }

        public void cleanTempDir()
        {
            string tempDir = getTempDir();
            // Directory.GetFiles with only a pattern searches the top folder alone, so tiles and
            // maps in the Zoom subfolders are never removed here.
            string[] fileNames = Directory.GetFiles(tempDir, "*.jpg");
            foreach (string file in fileNames)
            {
                if (File.Exists(file))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (ThreadAbortException ex)
                    {
                        throw ex; 
                    }
                    catch (Exception)
                    {
                        // FileStream.Flush may not have written file yet
                    }
                }
            }
        }

        //custom implementation for now
        public string mapGetName(int xSeq, int ySeq)
        {
            // Gives the same name as the last segment of a map path from getPath, without the .jpg
            // extension. Example: xSeq 2, ySeq 3 and an output size of 256 by 256 give
            // Rectangle_0000000512_0000000768.
            return String.Format("{0}_{1:D10}_{2:D10}", RECTANGLE_PREFIX, xSeq * _mapDescriptor.xPixelOut, ySeq * _mapDescriptor.yPixelOut);
        }

        public bool mapExists(int xMapSeq, int yMapSeq)
        {
            string file = getPath(xMapSeq, yMapSeq, false);

            return File.Exists(file);
        }

        /// <summary>
        /// Checks each map file on disk in turn, with both upper bounds excluded, and keeps no
        /// counter file, unlike the tile count.
        /// </summary>
        public int getMapCount(int xMapSeqLeft, int xMapSeqRight, int yMapSeqDown, int yMapSeqUp)
        {
            int count = 0;
            for (int ySeq = yMapSeqDown; ySeq < yMapSeqUp; ySeq++)
            {
                for (int xSeq = xMapSeqLeft; xSeq < xMapSeqRight; xSeq++)
                {
                    if (mapExists(xSeq, ySeq))
                    {
                        count++;
                    }
                }
            }
            return count; 
        }

        public void mapSet(int xMapSeq, int yMapSeq, string sourceFile)  //fileName und Pfad zur Datei
        {
            string destinationFile = getPath(xMapSeq, yMapSeq, false);
            string destinationDirectory = Path.GetDirectoryName(destinationFile);
            if (!Directory.Exists(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }
            // File.Move throws if the destination exists, so an older map is removed first.
            if (File.Exists(destinationFile))
            {
                File.Delete(destinationFile);
            }
            File.Move(sourceFile, destinationFile);
        }

        public void georeferenceSet(int xMapSeq, int yMapSeq, string sourceFile)
        {
            string destinationFile = getPath(xMapSeq, yMapSeq, false);
            string destinationDirectory = Path.GetDirectoryName(destinationFile);
            // Places the file next to the map with the same base name but keeps the source file's
            // own extension. Example: a source ending in .txt becomes Rectangle_<x>_<y>.txt in the
            // map's Row folder.
            string destinationFileName = destinationDirectory + "\\" + Path.GetFileNameWithoutExtension(destinationFile) + Path.GetExtension(sourceFile);
            if (!Directory.Exists(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }
            if (File.Exists(destinationFileName))
            {
                File.Delete(destinationFileName);
            }
            File.Move(sourceFile, destinationFileName);
        }

        //create a file that holds the number of files in this folder
        private void setNumberOfFiles(string path)     // " path = GetDirectoryName(file)
        {
            // Only jpg files are counted, so the counter file itself is never included.
            string[] files = Directory.GetFiles(path, "*.jpg");     //alle dateien (tiles) im Ordner
            int count = files.Length; 

            string counterFile = string.Format("{0}\\{1}", path, FILE_COUNTER_FILE_NAME);
            using (StreamWriter writer = new StreamWriter(counterFile))
            {
                writer.WriteLine(count);
            }
        }

        //always count this file by 1
        private void incrementNumberOfFiles(string path)
        {
            string counterFile = string.Format("{0}\\{1}", path, FILE_COUNTER_FILE_NAME);
            // Without a counter, the count is rebuilt from the folder listing, which already
            // includes the tile just moved in, so it returns without adding one.
            if(!File.Exists(counterFile))
            {
                setNumberOfFiles(path);
                return;
            }
            // Counter only grows; tileSet does not count a replaced tile again, but tileDelete does
            // not decrement it.
            int count = getNumberOfFiles(path);
            File.Delete(counterFile);
            count++; 
            using (StreamWriter writer = new StreamWriter(counterFile))
            {
                writer.WriteLine(count);
            }
        } 

        //custom implementation (instead of Directory.GetFiles)
        private int getNumberOfFiles(string path)
        {
            //path exists?
            if (!Directory.Exists(path))
                return 0;

            string counterFile = string.Format("{0}\\{1}", path, FILE_COUNTER_FILE_NAME);
            // Builds the counter from a listing, then calls itself to read it back; the recursion
            // stops because the file now exists.
            if (!File.Exists(counterFile))
            {
                setNumberOfFiles(path);
                return getNumberOfFiles(path);
            }

            String line = null; 
            using (StreamReader sr = File.OpenText(counterFile))
            {
                line = sr.ReadLine();
                sr.Close();
            }
            //file exists, but no counter -> delete, return 0
            if (line == null)
            {
                File.Delete(counterFile);
                return 0;
            }

            // Convert.ToInt32 throws a FormatException if the counter line is not a whole number.
            int fileCounter = Convert.ToInt32(line);
            return fileCounter;
        }

        /// <summary>
        /// Builds
        /// root\Zoom_&lt;level&gt;\Rectangles_&lt;w&gt;_&lt;h&gt;\Row_&lt;y·h&gt;\Rectangle_&lt;x·w&gt;_&lt;y·h&gt;.jpg,
        /// where w and h are the pixel sizes and the offsets are padded to ten digits. Example:
        /// level 5 with 256 by 256 tiles, x 3 and y 2 gives
        /// Zoom_5\Rectangles_256_256\Row_0000000512\Rectangle_0000000768_0000000512.jpg.
        /// </summary>
        private string getPath(int xSeq, int ySeq, bool isTile)
        {
            int xPixel;
            int yPixel;
            if (isTile)
            {
                xPixel = _mapDescriptor.xPixelIn ;
                yPixel = _mapDescriptor.yPixelIn; 
            }
            else
            {
                xPixel = _mapDescriptor.xPixelOut;
                yPixel = _mapDescriptor.yPixelOut; 
            }
            string path = _mapDescriptor.storagePath;
            path += "\\" + ZOOM_PREFIX + "_" + _zoomLevel.level;
            path += string.Format("\\{0}_{1}_{2}", RECTANGLES_PREFIX, xPixel, yPixel);
            path += string.Format("\\{0}_{1:D10}", ROW_PREFIX, ySeq * yPixel ) ;
            path += string.Format("\\{0}_{1:D10}_{2:D10}.jpg", RECTANGLE_PREFIX, xSeq  * xPixel, ySeq * yPixel);
            return path;

        }
    }
}
