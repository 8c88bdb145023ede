using System;
using System.Net;
using System.Timers;

namespace TopoMap
{
    /*
     * URL Terrain: http://mt1.google.com/mt/v=w2t.99&hl=en&x=133&y=94&z=8&s=Galile
     * URL Karte: http://mt1.google.com/vt/v=w2p.99&hl=en&x=132&y=93&z=8&s=Gal
     * URL Satellitenbild: http://khm0.google.com/kh/v=37&x=266&y=190&z=9&s=Galileo
     */


    public class GoogleDownloader:Downloader
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(GoogleDownloader));
        

        public GoogleDownloader( MapDescriptor mapDescriptor, TileCache tileCache, WebProxy webProxy, ZoomLevel zoomLevel, Map map) : base( mapDescriptor, tileCache, webProxy, zoomLevel, map)
        {
        }

        /// <summary>
        /// Tile indices are centred on zero; the server grid is offset by half its width and y is
        /// flipped, e.g. level 8 gives gridSize = 1&lt;&lt;8 = 256, so xTileSeq 0 maps to x 128.
        /// </summary>
        protected override Uri calculateUri(int xTileSeq, int yTileSeq)
        {

            // Shift binds looser than subtraction, so this is 1 << (16 - level).
            int gridSize = 1 << 16 - _zoomLevel.level;
            int x = xTileSeq + gridSize / 2;
            int y = -yTileSeq + gridSize / 2 - 1;

            string path = "";
            if (_zoomLevel.level < 3)
            {
                // Levels below 3 add a path prefix made of the leading (4 - level) digits of x; x
                // must then have at least that many digits or Substring throws.
                path = Convert.ToString(x).Substring(0, 4 - _zoomLevel.level) + "/";
            }

            string url = String.Format(_mapDescriptor.uriTemplate, 16 - _zoomLevel.level, x, y, path);

            Uri uri = new Uri( url);
            return uri;
           
        }

        protected override void init()
        {
        }
    }
}
