/*
 * Stores map tiles as JPEG files in a folder tree built from the descriptor's storage path, the
 * zoom level, the tile pixel size and the row. Each row folder also holds a counter file with the
 * number of .jpg files in it. tileSet and tileDelete keep that counter current, and getTileCount
 * reads it instead of listing the folder. setMapDescriptor and setZoomLevel must be called before
 * any method that builds a tile path.
 */
using System;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using log4net;

namespace TopoMap
{
    public class TileCache
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(TileCache));
        /// <summary>
        /// There is one counter file per row folder, holding a single line with the .jpg count.
        /// </summary>
        private const string FILE_COUNTER_FILE_NAME = "FileNr.txt";
        /// <summary>
        /// Dereferenced by getPath and tileGet, so it must be set through setMapDescriptor first.
        /// </summary>
        private MapDescriptor _mapDescriptor;
        private ZoomLevel _zoomLevel;
        public TileCache()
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
        /// Sums, over the rows down to up (exclusive), the stored tiles per row, capped at the
        /// range width. For example, with left 0 and right 4, a row holding 6 files adds 4 and a
        /// row holding 3 adds 3. The cap is needed because the counter covers every .jpg in the row
        /// folder, including tiles outside the x range.
        /// </summary>
        public int getTileCount(int xTileSeqLeft, int xTileSeqRight,
                int yTileSeqDown, int yTileSeqUp)
        {
            int ret = 0;
            for (int ySeq = yTileSeqDown; ySeq < yTileSeqUp; ySeq++)
            {
                // The row folder depends only on ySeq, so the leftmost tile's path locates the
                // folder for the whole row.
                string path = Path.GetDirectoryName(getPath(xTileSeqLeft, ySeq));
                // A forced check rebuilds the counter from the actual .jpg files before it is
                // trusted; a row folder that does not exist yet holds no tiles.
                if (Properties.Settings.Default.forceDownloadCheck == true && Directory.Exists(path))
                {
                    refreshNumberOfFiles(path);
                }
                // A missing row folder counts as 0. A missing counter file is first rebuilt from
                // the folder contents.
                int nroOfFiles = getNumberOfFiles(path);
                if (nroOfFiles < (xTileSeqRight - xTileSeqLeft))
                {
                    ret = ret + nroOfFiles;
                }
                else
                {
                    ret = ret + (xTileSeqRight - xTileSeqLeft);
                }
            }
            return ret;
        }


        public void tileSet(int xTileSeq, int yTileSeq, Bitmap bitmap)
        {
            string path = getPath(xTileSeq, yTileSeq);
            string dirName = Path.GetDirectoryName(path);
            if (!Directory.Exists(dirName))
            {
                Directory.CreateDirectory(dirName);
            }
            // Deleting first decrements the counter, and the increment below restores it, so
            // replacing a tile leaves the count unchanged.
            if (tileExists(xTileSeq, yTileSeq) == true)
            {
                tileDelete(xTileSeq, yTileSeq);
            }
            saveBitmap(ref bitmap, path);
            // If no counter file exists yet, the recount already includes the tile just saved, so
            // nothing extra is added.
            incrementNumberOfFiles(dirName);
        }
        /// <summary>
        /// Returns the tile as stored when its format already matches; otherwise it must have the
        /// descriptor's tile size to be converted, else null. The stored bitmap is disposed when it
        /// is not returned, so the tile file is not kept open.
        /// </summary>
        public Bitmap tileGet(int xTileSeq, int yTileSeq, PixelFormat pixelFormat)
        {
            string path = getPath(xTileSeq, yTileSeq);
            // The Bitmap constructor throws when the file is missing or unreadable, so callers
            // should check tileExists first.
            Bitmap bitmap = new Bitmap(path);
            if (bitmap == null) { return null; }
            if (pixelFormat == bitmap.PixelFormat)
            {
                return bitmap;
            }
            if (bitmap == null) { return null; }
            // Conversion is only attempted for tiles whose size matches the descriptor's input
            // tile width and height.
            if (bitmap.Height != _mapDescriptor.yPixelIn) { bitmap.Dispose(); return null; }
            if (bitmap.Width != _mapDescriptor.xPixelIn) { bitmap.Dispose(); return null; }
            Bitmap converted = changePixelFormat(ref bitmap, pixelFormat);
            bitmap.Dispose();
            return converted;
        }

        /// <summary>
        /// Removes the tile file if present and lowers the row counter.
        /// </summary>
        public void tileDelete(int xTileSeq, int yTileSeq)
        {
            string path = getPath(xTileSeq, yTileSeq);
            string dirName = Path.GetDirectoryName(path);
            if (File.Exists(path) == true)
            {
                try
                {
                    File.Delete(path);
                }
                catch (System.Threading.ThreadAbortException ex)
                {
                    throw ex;
                }
                catch (Exception)
                {
                    _logger.FatalFormat("tileDelete(): Problems to delete file {0}", path);
                }
                decrementNumberOfFiles(dirName);

            }
        }
        public bool tileExists(int xTileSeq, int yTileSeq)
        {
            string path = getPath(xTileSeq, yTileSeq);
            return File.Exists(path);
        }
        /// <summary>
        /// Returns the storage root, creating it if needed.
        /// </summary>
        public string getTempDir()
        {
            if (!Directory.Exists(_mapDescriptor.storagePath))
            {
                Directory.CreateDirectory(_mapDescriptor.storagePath);
            }
            return _mapDescriptor.storagePath;
        }

        /// <summary>
        /// Deletes .jpg files lying directly in the storage root. Subfolders, and so the row
        /// folders with their counters, are not searched, and delete errors other than thread
        /// aborts are ignored.
        /// </summary>
        public void cleanTempDir()
        {
            string tempPath = getTempDir();
            string[] files = Directory.GetFiles(tempPath, "*.jpg");
            foreach (string fileName in files)
            {
                if (File.Exists(fileName) == true)
                {
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch (System.Threading.ThreadAbortException ex)
                    {
                        throw ex;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        /// <summary>
        /// For an 8bpp indexed target, the image is re-encoded as GIF in memory and a new bitmap is
        /// loaded from that stream. Other formats are produced by cloning the full bounds into the
        /// requested format.
        /// </summary>
        private Bitmap changePixelFormat(ref Bitmap oldBmp,
                            PixelFormat newFormat)
        {
            if (newFormat == PixelFormat.Format8bppIndexed)
            {
                // Do a "deep" clone of the file, do not lock it
                MemoryStream ms = new MemoryStream();
                oldBmp.Save(ms, ImageFormat.Gif);
                // A bitmap loaded from a stream needs that stream to stay open for its lifetime,
                // so the MemoryStream is not disposed here.
                Bitmap newBmp = new Bitmap(ms);
                return (newBmp);
            }
            else
            {
                int width = oldBmp.Width;
                int height = oldBmp.Height;
                Rectangle bounds = new Rectangle(0, 0, width, height);
                return (oldBmp.Clone(bounds, newFormat));
            }
        }
        /// <summary>
        /// Recounts the .jpg files in the folder and overwrites the counter file with that number.
        /// </summary>
        private void setNumberOfFiles(string path)
        {
            string[] files = Directory.GetFiles(path, "*.jpg");
            int nrOfFiles = files.Length;
            // The counter file lives in the row folder, joined with a Windows backslash.
            string fileName = string.Format(@"{0}\{1}",
                                path, FILE_COUNTER_FILE_NAME);
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                writer.WriteLine(nrOfFiles);
            }
        }
        /// <summary>
        /// Lowers the stored count by one. If the counter file is missing, a fresh count of the
        /// folder is written instead, which already reflects the deleted file.
        /// </summary>
        private void decrementNumberOfFiles(string path)
        {
            string fileName = string.Format(@"{0}\{1}",
                                path, FILE_COUNTER_FILE_NAME);
            if (File.Exists(fileName) == false)
            {
                setNumberOfFiles(path);
                return;
            }
            // The value is read before the file is deleted and rewritten with the new count.
            int nrOfFiles = getNumberOfFiles(path);
            File.Delete(fileName);
            nrOfFiles--;
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                writer.WriteLine(nrOfFiles);
            }
        }
        /// <summary>
        /// Raises the stored count by one, or writes a fresh count when no counter file exists.
        /// </summary>
        private void incrementNumberOfFiles(string path)
        {
            string fileName = string.Format(@"{0}\{1}",
                                path, FILE_COUNTER_FILE_NAME);
            if (File.Exists(fileName) == false)
            {
                setNumberOfFiles(path);
                return;
            }
            int nrOfFiles = getNumberOfFiles(path);
            File.Delete(fileName);
            nrOfFiles++;
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                writer.WriteLine(nrOfFiles);
            }
        }

        /// <summary>
        /// Discards any stored count and recounts the folder, so drift from files changed outside
        /// this class is corrected.
        /// </summary>
        private void refreshNumberOfFiles(string path)
        {
            string fileName = string.Format(@"{0}\{1}",
                                path, FILE_COUNTER_FILE_NAME);
            if (File.Exists(fileName) == true)
            {
                File.Delete(fileName);
            }
            setNumberOfFiles(path);
        }
        /// <summary>
        /// Returns 0 for a missing folder.
        /// </summary>
        private int getNumberOfFiles(string path)
        {
            if (!Directory.Exists(path))
            {
                return 0;
            }
            string fileName = string.Format(@"{0}\{1}",
                                path, FILE_COUNTER_FILE_NAME);
            if (File.Exists(fileName) == false)
            {
                // The recursive call recurses at most once, because setNumberOfFiles has just
                // written the counter file.
                setNumberOfFiles(path);
                return getNumberOfFiles(path);
            }
            string aLine = null;
            using (StreamReader sr = File.OpenText(fileName))
            {
                aLine = sr.ReadLine();
                sr.Close();
            }
            // An empty counter file is removed and read as 0, so the next read recounts the
            // folder.
            if (aLine == null)
            {
                File.Delete(fileName);
                return 0;
            }
            // Convert.ToInt32 throws a FormatException if the line is not a number.
            int nrOfFiles = Convert.ToInt32(aLine);
            return (nrOfFiles);
        }

        /// <summary>
        /// Builds the tile path from pixel offsets, not sequence numbers, padded to 10 digits. For
        /// example, 256x256 tiles at level 3 with xSeq 2 and ySeq 5 give
        /// root\ZOOM_3\RECTS_256_256\ROW_0000001280\RECT_0000000512_0000001280.jpg, with the
        /// prefixes taken from Map.
        /// </summary>
        private string getPath(int xSeq, int ySeq)
        {
            int xPixelIn = _mapDescriptor.xPixelIn;
            int yPixelIn = _mapDescriptor.yPixelIn;
            string ret = _mapDescriptor.storagePath;
            ret = ret + @"\" + Map.ZOOM_PREFIX + "_" + _zoomLevel.level;
            ret = ret + string.Format(@"\{0}_{1}_{2}", Map.RECTANGLES_PREFIX, xPixelIn, yPixelIn);
            ret = ret + string.Format(@"\{0}_{1:D10}", Map.ROW_PREFIX, ySeq * yPixelIn);
            ret = ret + string.Format(@"\{0}_{1:D10}_{2:D10}.jpg", Map.RECTANGLE_PREFIX,
                                             xSeq * xPixelIn, ySeq * yPixelIn);
            return ret;
        }

        /// <summary>
        /// Writes the bitmap as a JPEG at quality 50. It returns false without writing if no JPEG
        /// encoder is installed.
        /// </summary>
        private bool saveBitmap(ref Bitmap bitmap, string fileName)
        {
            /// Get an ImageCodecInfo object that represents the JPEG codec.
            ImageCodecInfo imageCodecInfo = null;
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == ImageFormat.Jpeg.Guid)
                {
                    imageCodecInfo = codec;
                    break;
                }
            }
            if (imageCodecInfo == null)
            {
                return false;
            }

            /// Create an Encoder object for the Quality parameter.
            System.Drawing.Imaging.Encoder encoder = System.Drawing.Imaging.Encoder.Quality;

            /// Create an EncoderParameters object. 
            /// An EncoderParameters object has an array of EncoderParameter 
            /// objects. In this case, there is only one 
            /// EncoderParameter object in the array.
            EncoderParameters encoderParameters = new EncoderParameters(1);

            /// Save the image as a JPEG file with quality level 
            EncoderParameter encoderParameter = new EncoderParameter(encoder, 50L);
            encoderParameters.Param[0] = encoderParameter;
            bitmap.Save(fileName, imageCodecInfo, encoderParameters);
            return true;

        }

    }
}
