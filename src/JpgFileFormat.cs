using System;
using System.Drawing;
using System.Drawing.Imaging;
using log4net;

namespace TopoMap
{
    /// <summary>
    /// Map stored as JPEG file. Compatible description with FileFormat
    /// </summary>
    public class JpgFileFormat : FileFormat
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(JpgFileFormat));

        public JpgFileFormat(MapDescriptor mapDescriptor, TileCache tileCache, Map map)
            : base(mapDescriptor, tileCache, map)
        {
            _fileExtension = "jpg";
        }

        /// <summary>
        /// Returns false without writing when no JPEG encoder is installed. The file name comes
        /// from the base class plus the extension set in the constructor.
        /// </summary>
        protected override bool saveMap(ref Bitmap outputBitmap, int xMapSeq, int yMapSeq)
        {
            string outputFilename = mapGetFullName(xMapSeq, yMapSeq) + "." + _fileExtension;

            // Jpg encoder settings
            // --------------------

            // Get an ImageCodecInfo object that represents the JPEG codec.
            ImageCodecInfo jpgEncoderInfo = null;
            ImageCodecInfo[] imageEncoderInfo;
            imageEncoderInfo = ImageCodecInfo.GetImageEncoders();

            foreach (ImageCodecInfo codecInfo in imageEncoderInfo)
            {
                if (codecInfo.FormatID == ImageFormat.Jpeg.Guid)
                {
                    jpgEncoderInfo = codecInfo;
                    break;
                }
            }

            if (jpgEncoderInfo == null)
            {
                return false;
            }

            // Create an Encoder object for the Quality parameter.
            Encoder encoder = System.Drawing.Imaging.Encoder.Quality;

            // Create an EncoderParameters object.
            EncoderParameters encoderParameters = new EncoderParameters(1);

            // Set the quality value to 50 and save the image.
            EncoderParameter encoderParameter = new EncoderParameter(encoder, 50L);
            encoderParameters.Param[0] = encoderParameter;
            // Save overwrites an existing file of the same name; failures raise exceptions rather
            // than returning false.
            outputBitmap.Save(outputFilename, jpgEncoderInfo, encoderParameters);

            return true;
        }
    }
}
