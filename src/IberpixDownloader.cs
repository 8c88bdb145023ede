/*
 * Builds the download address of one Iberpix tile for the base Downloader by filling the map
 * descriptor's URI template. The template receives, in order, a series name, the UTM zone, the
 * pixel size times 1000, and the tile column and row.
 */
using System;
using System.Net;
using System.Drawing.Imaging;
using log4net;

namespace TopoMap
{
    /// <summary>
    /// Downloader for the tiles of the Iberpix server
    /// </summary>
    public class IberpixDownloader : Downloader
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(IberpixDownloader));

        public IberpixDownloader(MapDescriptor mapDescriptor,
                       TileCache tileCache,
                       WebProxy webProxy,
                       ZoomLevel zoomLevel,
                       Map map)
            : base(mapDescriptor, tileCache, webProxy, zoomLevel, map)
        {
        }

        protected override Uri calculateUri(int xTileSeq, int yTileSeq)
        {
            string series;

            // A resolution of 1000000 uses the fixed series "millon". Any other resolution gives
            // "mtn" plus the resolution in thousands, so 25000 gives "mtn25" and 200000 gives
            // "mtn200".
            if (_zoomLevel.resolution == 1000000)
            {
                series = "millon";
            }
            else
            {
                series = String.Format("mtn{0}", _zoomLevel.resolution / 1000);
            }

            // The arguments fill placeholders {0} to {4} in this order. For example, a pixel size
            // of 2 becomes 2000 in the address.
            string uriString = String.Format(_mapDescriptor.uriTemplate
                                              , series
                                              , _mapDescriptor.zone
                                              , _zoomLevel.pixelSize * 1000
                                              , xTileSeq
                                              , yTileSeq);
            Uri uri = new Uri(uriString);
            return uri;
        }

        /// <summary>
        /// No initialisation needed
        /// </summary>
        override protected void init()
        {
        }
    }
}
