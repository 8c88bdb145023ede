/*
 * Format subclass that only sets the file extension to JPG; a subclass may overwrite it after this
 * constructor runs.
 */
using log4net;

namespace TopoMap
{
	public class FileFormat : Format
	{
		private static readonly ILog _logger = LogManager.GetLogger(typeof(FileFormat));

		protected FileFormat(MapDescriptor mapDescriptor, TileCache tileCache, Map map)
			: base(mapDescriptor, tileCache, map)
		{
			_fileExtension = "JPG";
		}
	}
}
