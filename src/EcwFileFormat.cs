/*
 * Reports merge progress for a rectangular range of tiles at one zoom level.
 * calculateSequenceNumbers runs first, and its tile sequence bounds give one progress step per
 * tile. Each step in the loop is reported as successful, and the progress is closed after the last
 * row.
 */
using System.Drawing.Imaging;
using ICSharpCode.SharpZipLib.Zip;
using log4net;

namespace TopoMap
{
    public class EcwFileFormat : FileFormat
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(EcwFileFormat));
        public EcwFileFormat(MapDescriptor mapDescriptor, TileCache tileCache, Map map)
            : base(mapDescriptor, tileCache, map)
        {
            _fileExtension = "ecw";
        }

        public override void processMap(ZoomLevel zoomLevel)
        {
            _zoomLevel = zoomLevel;
            calculateSequenceNumbers();
            int stepCounter = 0;
            // The upper bounds are exclusive, as in the loops below, so left 2, right 5, down 1,
            // up 4 gives 3 * 3 = 9 steps.
            int endCounter = (_xTileSeqRight - _xTileSeqLeft) * (_yTileSeqUp - _yTileSeqDown);
            _map.startProgress(Map.StepEnum.STEP2_MERGE, endCounter, stepCounter);


            for (int ySeq = _yTileSeqDown; ySeq < _yTileSeqUp; ySeq++)
            {
                for (int xSeq = _xTileSeqLeft; xSeq < _xTileSeqRight; xSeq++)
                {
                    bool ret = true;
                    _map.updateProgress(Map.StepEnum.STEP2_MERGE, ret);
                }
            }
            _map.stopProgress(Map.StepEnum.STEP2_MERGE);
        }
    }
}
