using System.Drawing.Imaging;
using log4net;

namespace TopoMap
{
    public partial class FileFormat
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(FileFormat));
        /// <summary>
        /// Shared state for exporters; processMap sets the zoom level before tiles are read.
        /// </summary>
        protected MapDescriptor _mapDescriptor;
        protected TileCache _tileCache;
        protected Map _map;
        protected ZoomLevel _zoomLevel;

        /// <summary>
        /// Default extension; subclasses replace it in their constructors.
        /// </summary>
        protected string _fileExtension = "JPG";
        public FileFormat(MapDescriptor mapDescriptor, TileCache tileCache, Map map)
        {
            _mapDescriptor = mapDescriptor;
            _tileCache = tileCache;
            _map = map;

        }

        /// <summary>
        /// Base export does nothing; subclasses override it per output format.
        /// </summary>
        public virtual void processMap(ZoomLevel zoomLevel)
        {
        }
    }
}
