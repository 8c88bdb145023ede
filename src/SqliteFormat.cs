/*
 * Base class for formats that store tiles as JPEG blobs in an SQLite file. Construction runs
 * setFileNames, createDatabase and createGeoreference in that order, and since all three are
 * virtual, a subclass sets paths, table layout and georeferencing before its own constructor body
 * runs. The creation, insert and read query texts come from virtual getters that throw here, so a
 * subclass must supply them. insertMap and readBitmap each open their own short-lived connection
 * per tile and fill the subclass query with the tile keys. saveBitmap instead writes a JPEG to a
 * plain file.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing;
using System.Globalization;
using System.Drawing.Imaging;
using System.Data.SQLite;
using log4net;

namespace TopoMap
{
    public class SqliteFormat : Format
    {
        private static readonly ILog
            _logger = LogManager.GetLogger(typeof(SqliteFormat));

        /// <summary>
        /// Path of the SQLite file, set by setFileNames and used by the connections in
        /// createDatabase, createGeoreference and insertMap.
        /// </summary>
        protected string
            _databaseFileName;

        /// <summary>
        /// Left unset by the default setFileNames; only subclasses that write a separate
        /// georeference file assign it.
        /// </summary>
        protected string
            _georeferenceFileName;

        /// <summary>
        /// Because these calls are virtual and made during construction, overrides run before any
        /// subclass constructor body and can't rely on fields that body would set.
        /// </summary>
        protected SqliteFormat(MapDescriptor mapDescriptor, TileCache tileCache, Map map)
            : base(mapDescriptor, tileCache, map)
        {
            setFileNames();
            createDatabase();
            createGeoreference();
        }

        /// <summary>
        /// The default georeference records the zoom range of the enabled levels in an info table,
        /// with zoom being 16 minus level. Enabled levels 2 and 5 give minzoom 11 and maxzoom 14;
        /// with none enabled, the start values remain and give minzoom 16 and maxzoom 1. The info
        /// table must come from the subclass's creation queries.
        /// </summary>
        protected virtual void createGeoreference()
        {
            int
                minLevel = 15,
                maxLevel = 0;

            foreach (ZoomLevel zoomLevel in _mapDescriptor.zoomLevels)
            {
                if (zoomLevel.enable)
                {
                    if (zoomLevel.level > maxLevel)
                    {
                        maxLevel = zoomLevel.level;
                    }

                    if (zoomLevel.level < minLevel)
                    {
                        minLevel = zoomLevel.level;
                    }
                }
            }

            SQLiteConnection
                connection = new SQLiteConnection();

            connection.ConnectionString = String.Format("Data Source={0};New=True;Compress=True;Synchronous=Off", _databaseFileName);

            connection.Open();

            SQLiteCommand
                command = connection.CreateCommand();

            int minZoom = 16 - maxLevel;
            int maxZoom = 16 - minLevel;

            // insert the zoom range into the database
            command.CommandText = String.Format("INSERT INTO info(minzoom, maxzoom) VALUES ({0}, {1})", minZoom, maxZoom);
            command.ExecuteNonQuery();

            command.Dispose();
            connection.Close();
        }

        protected virtual void setFileNames()
        {
            // The default path is storagePath\mapFormat\mapAreaName\mapAreaName.db.
            _databaseFileName = String.Format("{0}\\{1}\\{2}\\{2}.db", _mapDescriptor.storagePath, _mapDescriptor.mapFormat.ToString(), _mapDescriptor.mapAreaName);
        }

        protected virtual string[] getCreationQuerry()
        {
            // Throws so that a subclass missing this override fails during construction, when
            // createDatabase asks for the queries.
            throw (new Exception("getCreationQuerry(): Must be overriden!"));
        }

        protected virtual string getInsertBitmapQuerry()
        {
            throw (new Exception("getInsertBitmapQuerry(): Must be overriden!"));
        }

        protected virtual string getReadBitmapQuerry()
        {
            throw (new Exception("getReadBitmapQuerry(): Must be overriden!"));
        }

        /// <summary>
        /// Always starts from an empty database: the directory is created if needed, and any
        /// existing file is deleted before the subclass's tables are created.
        /// </summary>
        protected void createDatabase()
        {
            string
                directory = Path.GetDirectoryName(_databaseFileName);

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            //Delete the db-file if it already exists.
            if (File.Exists(_databaseFileName))
            {
                File.Delete(_databaseFileName);
            }

            SQLiteConnection
                connection = new SQLiteConnection();

            connection.ConnectionString = String.Format("Data Source={0};New=True;Compress=True;Synchronous=Off", _databaseFileName);

            connection.Open();

            SQLiteCommand
                command = connection.CreateCommand();

            // execute format specific commands to create the database
            foreach (string query in getCreationQuerry())
            {
                command.CommandText = query;
                command.ExecuteNonQuery();
            }

            // Needs an android_metadata table among the creation queries. The locale stored is the
            // current culture's name, for example en-US.
            command.CommandText = String.Format("INSERT INTO android_metadata(locale) VALUES ('{0}')", CultureInfo.CurrentCulture);
            command.ExecuteNonQuery();

            command.Dispose();
            connection.Close();
        }

        /// <summary>
        /// Encodes the bitmap as JPEG at quality 50 into memory, then copies the stream into a byte
        /// array sized to its length.
        /// </summary>
        protected virtual byte[] getByteArray(Bitmap bitmap)
        {
            // Save the Bitmap to a Stream 
            MemoryStream
                memoryStream = new MemoryStream();

            ImageCodecInfo
                jpgInfo = null;

            ImageCodecInfo[]
                encoders = ImageCodecInfo.GetImageEncoders();

            foreach (ImageCodecInfo codecInfo in encoders)
            {
                if (codecInfo.FormatID == ImageFormat.Jpeg.Guid)
                {
                    jpgInfo = codecInfo;
                    break;
                }
            }

            System.Drawing.
                Imaging.Encoder
                myEncoder = System.Drawing.Imaging.Encoder.Quality;

            EncoderParameters
                myEncoderParameters = new EncoderParameters(1);

            EncoderParameter
                myEncoderParameter = new EncoderParameter(myEncoder, 50L);

            myEncoderParameters.Param[0] = myEncoderParameter;
            bitmap.Save(memoryStream, jpgInfo, myEncoderParameters);

            // read to end 
            memoryStream.Seek(0, SeekOrigin.Begin);

            long
                size = memoryStream.Length;

            byte[]
                bytearray = new byte[size];

            memoryStream.Read(bytearray, 0, Convert.ToInt32(size));
            memoryStream.Close();

            return (bytearray);
        }

        /// <summary>
        /// Stores one tile. It encodes the bitmap, opens the existing file with New=False, fills
        /// the subclass insert query with x, y, z and s, and binds the JPEG bytes to the bitmap
        /// parameter. Any exception, such as a duplicate key, is logged and returned as false.
        /// </summary>
        protected bool insertMap(int x, int y, int z, int s, Bitmap bitmap)
        {
            SQLiteConnection
                connection = new SQLiteConnection();

            try
            {
                byte[]
                    bytearray = getByteArray(bitmap);

                connection.ConnectionString = String.Format("Data Source={0};New=False;Compress=True;Synchronous=Off", _databaseFileName);

                connection.Open();

                SQLiteCommand
                    command = connection.CreateCommand();

                string
                    commandString = String.Format(getInsertBitmapQuerry(), x, y, z, s);

                command.CommandText = commandString;

                SQLiteParameter
                    parameter = new SQLiteParameter();

                parameter.ParameterName = "bitmap";
                parameter.Value = bytearray;

                command.Parameters.Add(parameter);
                command.ExecuteNonQuery();

                command.Dispose();
                connection.Close();

                connection.Dispose();

                return (true);
            }
            catch (Exception
                    e)
            {
                _logger.ErrorFormat("insertMap(): Exception = {0}", e.ToString());
                // Releases the database file, which an open connection would keep locked.
                connection.Dispose();
                return (false);
            }


        }


        /// <summary>
        /// Reads one tile from the file passed in, not from _databaseFileName, over a read-only
        /// connection opened for this call alone.
        /// </summary>
        protected Bitmap readBitmap(int x, int y, int z, int s, string databaseFileName)
        {
            SQLiteConnection
                connection = new SQLiteConnection();

            connection.ConnectionString = String.Format("Data Source={0};Read Only = true", databaseFileName);

            connection.Open();

            SQLiteCommand
                command = connection.CreateCommand();

            string
                commandString = String.Format(getReadBitmapQuerry(), x, y, z, s);

            command.CommandText = commandString;

            // ExecuteScalar gives null when no row matches, reported as a missing tile (null).
            // The connection is closed even when the query throws.
            byte[]
                bytearray;

            try
            {
                bytearray = (byte[])command.ExecuteScalar();
            }
            finally
            {
                command.Dispose();
                connection.Close();
            }

            if (bytearray == null)
            {
                return (null);
            }

            // The stream is left open because a GDI+ Bitmap built from a stream needs that stream
            // for as long as the bitmap lives.
            MemoryStream
                ms = new MemoryStream(bytearray);

            Bitmap
                bm = new Bitmap(ms);

            return (bm);
        }

        /// <summary>
        /// Writes the bitmap as a JPEG file at quality 50, appending _fileExtension to the name. It
        /// returns false only when no JPEG encoder is installed; exceptions from Save propagate to
        /// the caller.
        /// </summary>
        protected bool saveBitmap(ref Bitmap outputBitmap, string outputFileName)
        {
            outputFileName = outputFileName + "." + _fileExtension;

            ImageCodecInfo
                jpgInfo = null;

            ImageCodecInfo[]
                encoders = ImageCodecInfo.GetImageEncoders();

            foreach (ImageCodecInfo codecInfo in encoders)
            {
                if (codecInfo.FormatID == ImageFormat.Jpeg.Guid)
                {
                    jpgInfo = codecInfo;
                    break;
                }
            }

            if (jpgInfo == null)
            {
                return (false);
            }

            System.Drawing.
                Imaging.Encoder
                myEncoder = System.Drawing.Imaging.Encoder.Quality;

            EncoderParameters
                myEncoderParameters = new EncoderParameters(1);

            EncoderParameter
                myEncoderParameter = new EncoderParameter(myEncoder, 50L);

            myEncoderParameters.Param[0] = myEncoderParameter;
            outputBitmap.Save(outputFileName, jpgInfo, myEncoderParameters);

            return (true);
        }

    }
}
