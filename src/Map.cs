/*
 * Runs one map job on a worker thread. For each enabled zoom level, from the last descriptor entry
 * to the first, it computes the tile range, can download the missing tiles with a pool of
 * Downloader objects, and can hand the level to the Format for merging. Callbacks that other
 * threads push into a queue are run on the worker thread inside downloadMap. The download loop and
 * Format.processMap share the progress counters through startProgress, updateProgress and
 * stopProgress, called in that order for each step. stop aborts the thread, and threadMethod then
 * removes the pool and tells the window.
 */
using System;
using System.Threading;
using System.Net;
using log4net;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TopoMap
{
	public class Map
	{
    	private static readonly ILog _logger = LogManager.GetLogger(typeof(Map));

        /// <summary>
        /// C runtime memcpy with the cdecl convention; both regions must hold at least count bytes.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr MemCopy(IntPtr dest, IntPtr src, UIntPtr count);

        // Prefixes of the folder and file names of tiles and maps
        public const String ZOOM_PREFIX = "Zoom"; 
        public const String RECTANGLES_PREFIX = "Rectangles";
        public const String ROW_PREFIX = "Row";
        public const String RECTANGLE_PREFIX = "Rectangle";

        public delegate void CallbackDelegate();
        /// <summary>
        /// push fills it from any thread and pop drains it on the worker thread; both lock on this
        /// Map.
        /// </summary>
        private Queue<CallbackDelegate> _callbackQueue = new Queue<CallbackDelegate>();

        // Things common to download and merge
        private Thread _thread;
        /// <summary>
        /// Receives progress, zoom-level, start and stop notifications from the worker thread.
        /// </summary>
        private MainWindow _mainWindow;
        private WebProxy _webProxy;
        protected MapDescriptor _mapDescriptor;
    
        // Things of current zoom level
        private ZoomLevel _zoomLevel;
        private bool _stopRequested;
    
        // Calculated values
        private int _xTileSeqLeft;                // x seq no. of first row (starting at left border of database to get one tile before upper left corners border
        /// <summary>
        /// Exclusive bound: the loops stop before it and cell counts use right - left.
        /// </summary>
        private int _xTileSeqRight;                // x seq no. of last row
        private int _yTileSeqDown;                // y seq no. of first column (starting at upper border of database to get one tile before upper left corners border
        private int _yTileSeqUp;                // y seq no. of last column

        // Things to report progress values
        private int _totalNumber;
        private int _successfullNumber;
        private int _failedNumber;


        // Known from the start
        private int _successfullNumberStartTime;
        /// <summary>
        /// Start of the current step; notifyProgress uses it to estimate the remaining time.
        /// </summary>
        private DateTime _startTime;

        // Others
        private TileCache _tileCache;

        /// <summary>
        /// Pool size, decoded from the setting in the constructor.
        /// </summary>
        private int _numberDownloaders;
        private Downloader[] _downloaders;
        private Format _mapFormat;

        public Map(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;

            _tileCache = new TileCache();
            // A setting of 3 or less is used as it is, a value above 1000 becomes value - 1000
            // (1012 gives 12), and any value from 4 to 1000 falls back to 3.
            _numberDownloaders = Properties.Settings.Default.numberDownloaders;

            // When "numberDownloaders" is not modified, the value is "3".
            if (_numberDownloaders <= 3)
            {
                return;
            }

            // When "numberDownloaders" is modified, the value is "1000 + numberDownloaders"
            // For example, "numberDownloaders = 1012" means _numberDownloaders = 12
            if (_numberDownloaders > 1000)
                _numberDownloaders = _numberDownloaders - 1000;
            else
                _numberDownloaders = 3;
        }

        /// <summary>
        /// Pulse wakes a pop that is waiting, so the callback runs without waiting for its 100 ms
        /// timeout.
        /// </summary>
        public void push(CallbackDelegate callback)
        {
            lock (this)
            {
                _callbackQueue.Enqueue(callback);
                Monitor.Pulse(this);
            }
        }

        /// <summary>
        /// Each call starts a new thread that gets this Map as its argument; the fields set here
        /// are read by that thread.
        /// </summary>
        public void start(MapDescriptor mapDescriptor, WebProxy webProxy)
        {
            _stopRequested = false;
            _webProxy = webProxy;
            _mapDescriptor = mapDescriptor;

            _thread = new Thread(staticThreadMethod);
            _thread.Start(this);
        }

        public void stop()
        {
            setStop(true);
            if (_thread != null)
            {
                try
                {
                    // Raises ThreadAbortException in the worker thread, where threadMethod handles
                    // the cleanup.
                    _thread.Abort();
                }
                catch (Exception e)
                {
                    _logger.ErrorFormat("stop(): Exceptio = {0}", e.ToString());
                }
            }
        }

        public void updateProgress(StepEnum step, Boolean successfull)
        {
            if (successfull)
            {
                _successfullNumber++;
            }
            else
            {
                _failedNumber++;
            }
            notifyProgress(step);
        }

        /// <summary>
        /// successfullNumberStartTime counts items that were done before the step began, such as
        /// tiles already cached. They count as successes, but notifyProgress leaves them out of the
        /// rate.
        /// </summary>
        public void startProgress(StepEnum step, int total, int successfullNumberStartTime)
        {
            _startTime = DateTime.Now;

            _totalNumber = total;
            _successfullNumberStartTime = successfullNumberStartTime;
            _successfullNumber = _successfullNumberStartTime;
            _failedNumber = 0;

            _logger.InfoFormat("startProgress(): The Step {0} is beginning. TotalNumber = {1}, SuccessfullNumber = {2}, FailedNumber = {3}",
                step, _totalNumber, _successfullNumber, _failedNumber);

            notifyProgress(step);
        }

        public void stopProgress(StepEnum step)
        {
            _logger.InfoFormat("stopProgress(): The Step {0} is ending. TotalNumber = {1}, SuccessfullNumber = {2}, FailedNumber = {3}",
                step, _totalNumber, _successfullNumber, _failedNumber);
        }

        /// <summary>
        /// Waits at most 100 ms per wait and returns null when no pulse comes in time, so
        /// downloadMap can still poll its downloaders.
        /// </summary>
        private CallbackDelegate pop()
        {
            lock (this)
            {
                while (_callbackQueue.Count == 0)
                {
                    if (!Monitor.Wait(this, 100))
                        return null;
                }
                return _callbackQueue.Dequeue();
            }
        }

        private void checkDownloadPool()
        {
            foreach (Downloader downloader in _downloaders)
                downloader.checkDownload();
        }

        private void createDownloaderPool()
        {
            // Builds a new array on every call; removeDownloaderPool stops the entries and clears
            // them.
            _downloaders = new Downloader[_numberDownloaders];
            for (int i = 0; i < _numberDownloaders; i++)
            {
                _downloaders[i] = Downloader.createDownloader(
                    _mapDescriptor, _tileCache, _webProxy, _zoomLevel, this);
            }
        }

        private void removeDownloaderPool()
        {
            for (int i = 0; i < _numberDownloaders; i++)
            {
                // The null checks let this run when no pool was ever created or it was already
                // removed, for example on an abort before downloading.
                if ((_downloaders != null) && (_downloaders[i] != null))
                {
                    _downloaders[i].stopDownload();
                    _downloaders[i] = null;
                }
            }
            Downloader.resetCounter();
        }

        private void downloadMap()
        {
            // Tiles already in the cache count as successes; if every cell is cached, no pool is
            // created.
            int alreadyHandled = _tileCache.getTileCount(_xTileSeqLeft, _xTileSeqRight, _yTileSeqDown, _yTileSeqUp);
            int total = (_xTileSeqRight - _xTileSeqLeft)*(_yTileSeqUp - _yTileSeqDown);

            startProgress(StepEnum.STEP1_DOWNLOAD, total, alreadyHandled);
            if (_successfullNumber == _totalNumber)
            {
                stopProgress(StepEnum.STEP1_DOWNLOAD);
                return ;
            }

            createDownloaderPool();
            _tileCache.cleanTempDir();

            int xNextTileSeq = _xTileSeqLeft;
            int yNextTileSeq = _yTileSeqDown;
            // checkRow returns false when no incomplete row is left, so rowComplete true means
            // nothing remains to assign.
            bool rowComplete = !checkRow(ref xNextTileSeq, ref yNextTileSeq);
            for(;;)
            {
                if (!rowComplete)
                {
                    // Gives the next cell to each idle downloader and stops as soon as no cells
                    // remain to hand out.
                    for (int i = 0; i < _numberDownloaders; i++)
                    {
                        if (!_downloaders[i].busy())
                        {
                            _downloaders[i].startDownload(xNextTileSeq, yNextTileSeq);
                            rowComplete = !calculateNextTile(ref xNextTileSeq, ref yNextTileSeq);
                            if (rowComplete)
                                break;
                        }
                    }
                }

            	// The step ends only when successes and failures together reach the total set in
            	// startProgress.
            	if (_successfullNumber + _failedNumber >= _totalNumber)
                {
                    // Everything is downloaded for this area
                	stopProgress(StepEnum.STEP1_DOWNLOAD);
                	removeDownloaderPool();
                    return ;
                }
                
                // Runs at most one queued callback on this thread per pass, then polls every
                // downloader.
                CallbackDelegate callbackDelegate = pop();
                if (callbackDelegate != null)
                    callbackDelegate();
                checkDownloadPool();
            }
        }

        /// <summary>
        /// Moves to the next cell to download and returns false when none remain. At the left edge
        /// it first checks whether the cache already holds the whole row and skips it if so.
        /// Otherwise it steps right and wraps to the next row at the right bound. Example: with
        /// left 0 and right 3, cell (2, y) steps to x 3, so checkRow is asked about (0, y + 1).
        /// </summary>
        private bool calculateNextTile(ref int xNextTileSeq, ref int yNextTileSeq)
        {
            // This function assumes that xNextTileSeq and yNextTileSeq 
			// are pointing onto a complete row when entering this function
            if (xNextTileSeq == _xTileSeqLeft)
            {
            	if (yNextTileSeq == _yTileSeqUp)
            	{
                    return false;
            	}
            	int numberOfExistingTiles = _tileCache.getTileCount(_xTileSeqLeft, _xTileSeqRight, yNextTileSeq, yNextTileSeq + 1);
            	// if complete row exists search for new incompleted row starting with the next one
            	if (numberOfExistingTiles == _xTileSeqRight - _xTileSeqLeft)
            	{
                    yNextTileSeq = yNextTileSeq + 1;
                    return checkRow(ref xNextTileSeq, ref yNextTileSeq);
            	}
            	// else there exists a row with at least one empty cell 	
            	xNextTileSeq = xNextTileSeq + 1;
            	return true;
            }

            // Next cell in the same line
            xNextTileSeq = xNextTileSeq + 1;
            if (xNextTileSeq < _xTileSeqRight)
            {
				return true;
            }

			// End of this line, so seach for the next uncompleted line
			yNextTileSeq = yNextTileSeq + 1;
			xNextTileSeq = _xTileSeqLeft;
			return checkRow(ref xNextTileSeq, ref yNextTileSeq);
		}
    	
		/// <summary>
		/// Skips rows that are complete in the cache, recursing once per complete row, and returns
		/// false when y reaches _yTileSeqUp. It throws unless x is at the start of a row.
		/// </summary>
		private bool checkRow(ref int xNextTileSeq, ref int yNextTileSeq)
		{
			// This function assumes that xNextTileSeq is pointing onto the first cell of the row
			// and yNextTileSeq pointing onto the related row
			if ( xNextTileSeq != _xTileSeqLeft )
			{
				throw new Exception("checkRow: xNextTileSeq is not on the beginning of a row");
			}
			if (yNextTileSeq == _yTileSeqUp)
			{
                return false;
			}
			int numberOfExistingTiles = _tileCache.getTileCount(_xTileSeqLeft, _xTileSeqRight, yNextTileSeq, yNextTileSeq + 1);
			// if complete row exists search for new incompleted row starting with the next one
			if (numberOfExistingTiles == _xTileSeqRight - _xTileSeqLeft)
			{
                yNextTileSeq = yNextTileSeq + 1;
                return checkRow(ref xNextTileSeq, ref yNextTileSeq);
			}
			// else there exists a row with at least one empty cell 	
			return true;
		}

		/// <summary>
		/// Zoom levels run from the last array entry to the first, and disabled ones are skipped.
		/// </summary>
		private void process()
        {
            _tileCache.setMapDescriptor(_mapDescriptor);
            _mapFormat = Format.createFormat(_mapDescriptor.mapFormat, _mapDescriptor, _tileCache, this);

            int n = _mapDescriptor.zoomLevels.Length;

            for (int i = 0; i < n; i++)
            {
                _zoomLevel = _mapDescriptor.zoomLevels[n - 1 - i];
                if (!_zoomLevel.enable)
                    continue;

                // Start processing this map area + zoom level
                _logger.InfoFormat("process(): Start processing map \"{0}\" on zoom level {1}",
                    _mapDescriptor.mapDisplayName, _zoomLevel.level);

                // Clears both progress displays before the new level starts.
                _mainWindow.onProgressInfo(StepEnum.STEP1_DOWNLOAD, 0, 0, 0, 0, 0);
                _mainWindow.onProgressInfo(StepEnum.STEP2_MERGE, 0, 0, 0, 0, 0);
                _mainWindow.onNewZoomLevel(_zoomLevel.level, _zoomLevel.displayName);

                // Must run before downloading, because downloadMap and checkRow read the tile
                // range it sets.
                calculateSequenceNumbers();

                _tileCache.setZoomLevel(_zoomLevel);

                //////////////////
    			// Download //
    			//////////////////
                if (_mapDescriptor.step1Download)
                {
                    int nDownloadRepetitions = Properties.Settings.Default.downloadRepetitions;
                    // downloadMap runs downloadRepetitions times. A later pass sees the tiles
                    // fetched earlier as cached, so it only asks for the cells that are still
                    // missing.
                    for (int j = 0; j < nDownloadRepetitions; j++)
                    {
                        downloadMap();
                    }
                }
    			//////////////////
    			// Merge
    			//////////////////
                if (_mapDescriptor.step2Merge)
                {
                    _mapFormat.processMap(_zoomLevel);
                }
            }
        }

        /// <summary>
        /// Converts both corners into the map's coordinate system and divides by xPixelIn (or
        /// yPixelIn) and by pixelSize; the int cast truncates toward zero. The range then grows by
        /// one tile on each side. Example: with 1000 units per tile, x from 1000 to 2999 gives left
        /// 1 - 1 = 0 and right 2 + 1 = 3.
        /// </summary>
        private void calculateSequenceNumbers()
        {
            // First calculate the upper left and the lower right coordinate according to the map's coordinate system
            Coordinate upperLeftCoordinate = Coordinate.create(
                _mapDescriptor.lonUpperLeft, _mapDescriptor.latUpperLeft, _mapDescriptor.mapDatum);

            Coordinate lowerRightCoordinate = Coordinate.create(
                _mapDescriptor.lonLowerRight, _mapDescriptor.latLowerRight, _mapDescriptor.mapDatum);
			
            _xTileSeqLeft = (int)(upperLeftCoordinate.getXCoord(
                _mapDescriptor.mapDatum, _mapDescriptor.coordinateSystem, _mapDescriptor.zone) /
                _mapDescriptor.xPixelIn /
                _zoomLevel.pixelSize);
            _xTileSeqLeft -= 1;

            _yTileSeqUp = (int)(upperLeftCoordinate.getYCoord(
				_mapDescriptor.mapDatum, _mapDescriptor.coordinateSystem, _mapDescriptor.zone) /
				_mapDescriptor.yPixelIn /
				_zoomLevel.pixelSize);
			_yTileSeqUp += 1;

            _xTileSeqRight = (int)(lowerRightCoordinate.getXCoord(
				_mapDescriptor.mapDatum, _mapDescriptor.coordinateSystem, _mapDescriptor.zone) /
				_mapDescriptor.xPixelIn /
				_zoomLevel.pixelSize);
			_xTileSeqRight += 1;

            _yTileSeqDown = (int)(lowerRightCoordinate.getYCoord(
				_mapDescriptor.mapDatum, _mapDescriptor.coordinateSystem, _mapDescriptor.zone) /
				_mapDescriptor.yPixelIn /
				_zoomLevel.pixelSize);
		    _yTileSeqDown -= 1;
            
            _logger.InfoFormat("calculateSequenceNumbers(): Will process tile sequences in x direction from {0} to {1}", _xTileSeqLeft, _xTileSeqRight);
            _logger.InfoFormat("calculateSequenceNumbers(): Will process tile sequences in y direction from {0} to {1}", _yTileSeqDown, _yTileSeqUp);
        }

        private void setStop(Boolean stopRequested)
        {
            _stopRequested = stopRequested;
        }

        private Boolean getStop()
        {
            return _stopRequested;
        }

        /// <summary>
        /// Thread entry point; it receives the Map that start passes to Thread.Start.
        /// </summary>
        public static void staticThreadMethod(Object map)
        {
            Map downloadEngine = (Map) map;
            downloadEngine.threadMethod();
        }

        public void threadMethod()
        {
            _logger.Info("threadMethod: Started");

            _mainWindow.onStarted();

			try
			{
                process();
			}
			catch (ThreadAbortException)
			{
    			// The runtime raises the abort again at the end of this block, so the cleanup
    			// after the try does not run on abort and is done here instead.
    			_logger.Warn("Thread was aborted");
    			removeDownloaderPool();
    			_mainWindow.onStopped();
    			_logger.Info("threadMethod: Stopped");
    			_thread = null;
            }
            catch (Exception e)
			{
    			// Other exceptions are only logged and fall through to the normal cleanup below.
    			_logger.ErrorFormat("During process the followin exception occurred: {0}", e.ToString());
			}
        	
        	removeDownloaderPool();
        	_mainWindow.onStopped();
            _logger.Info("threadMethod: Stopped");
            _thread = null;
        }

        /// <summary>
        /// Progress is the fraction of items done. Remaining time scales the elapsed seconds by
        /// remaining / processed, counting only items handled since the step began. Example: 100
        /// total and 40 cached; after 10 s, 20 more are done, so 10 * 40 / 20 = 20 s remain. With a
        /// total of 0, the double division gives NaN instead of throwing.
        /// </summary>
        private void notifyProgress(StepEnum step)
        {
            // Progress
            double progress = (double)(_successfullNumber + _failedNumber) / _totalNumber;

            // Remaining Time
            double timePassed = DateTime.Now.Subtract(_startTime).TotalSeconds;
            double remainingTime = 0;
            if (timePassed > 0)
            {
                int numberProcessed = _failedNumber + _successfullNumber - _successfullNumberStartTime;
                int numberRemain = _totalNumber - _successfullNumber - _failedNumber;

                if (numberProcessed != 0)
                    remainingTime = timePassed * numberRemain / numberProcessed;
            }

            _mainWindow.onProgressInfo(step, _successfullNumber, _failedNumber, _totalNumber, progress, remainingTime);
        }

        public enum StepEnum
        {
        	STEP1_DOWNLOAD,
        	STEP2_MERGE
        }
	}
}
