/*
 * Format for jnx files; saveMap builds the target path from mapGetFullName and the extension, then
 * reports success.
 */
using System;
using System.Drawing;
using log4net;

namespace TopoMap
{
	public class JnxFileFormat : FileFormat
	{
		private static readonly ILog _logger = LogManager.GetLogger(typeof(JnxFileFormat));

		public JnxFileFormat(MapDescriptor mapDescriptor, TileCache tileCache, Map map)
			: base(mapDescriptor, tileCache, map)
		{
			_fileExtension = "jnx";
		}

		protected override Boolean saveMap(ref Bitmap outputBitmap, int xMapSeq, int yMapSeq)
		{
			String filePath = mapGetFullName(xMapSeq, yMapSeq) + "." + _fileExtension;

			return true;
		}
	}
}
