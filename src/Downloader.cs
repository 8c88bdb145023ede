/*
 * Fetches map tiles one at a time into a temporary file, checks each, and hands the bitmap to a
 * TileCache. createDownloader picks the concrete subclass from the map type; subclasses supply the
 * tile URL through calculateUri, setup through init, and may refresh a session in updateSession on
 * a timer. startDownload either finds a readable tile in the cache and returns, or marks the
 * instance busy and starts an asynchronous WebClient download. The completion lands in
 * asyncDownloadFileCompleted, which stores the tile and reports progress to the Map or retries.
 * While busy() is true the caller polls checkDownload, which cancels stalled downloads and, after
 * a longer timeout, replaces the WebClient and forces a retry.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Timers;

namespace TopoMap
{
    public abstract class Downloader
    {
        public delegate void AsyncDownloadFileCompleted(object sender, AsyncCompletedEventArgs arg);

        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(Downloader));

        /// <summary>
        /// Shared by all instances; each constructor takes the next number for log messages until
        /// resetCounter sets it back to 0.
        /// </summary>
        private static int _downloaderCounter = 0;

        /// <summary>
        /// _repeatCounter must exceed this before a tile is given up, so a failing tile is tried 6
        /// times in all.
        /// </summary>
        private const int NR_DOWNLOAD_TRIALS = 5;

        private TileCache _tileCache;

        protected WebClient _webClient;

        private Uri _uri;

        private string _fileName;

        /// <summary>
        /// True from a real download start until success or final give-up; checkDownload does
        /// nothing while it is false.
        /// </summary>
        private bool _busy;

        protected WebProxy _webProxy;

        protected ZoomLevel _zoomLevel;

        private Map _map;
 
        /// <summary>
        /// Managed id of the constructing thread; completions raised on any other thread are
        /// rerouted through the Map.
        /// </summary>
        private int _threadId;

        private int _xTileSeq;

        private int _yTileSeq;

        private int _repeatCounter;

        /// <summary>
        /// DateTime ticks taken right after the request starts; checkDownload measures whole
        /// seconds from it.
        /// </summary>
        private long _downloadStartTicks;

        /// <summary>
        /// Both timeouts are seconds from the settings: past the first the request gets one
        /// CancelAsync, past the second the WebClient is replaced.
        /// </summary>
        private int _cancelDownloadTimeout;

        private int _forceCancelDownloadTimeout;

        /// <summary>
        /// Limits CancelAsync to one call per attempt; startDownload clears it.
        /// </summary>
        private bool _cancelled;

        private Timer _sessionTimer;

        protected MapDescriptor _mapDescriptor;

        protected int _downloaderNumber;

        protected abstract Uri calculateUri(int xTileSeq, int yTileSeq);

        protected abstract void init();

        /// <summary>
        /// updateSession and init are virtual and run from here, before the derived class's
        /// constructor body, so overrides cannot rely on state that body sets.
        /// </summary>
        public Downloader(MapDescriptor mapDescriptor, TileCache tileCache, WebProxy webProxy, ZoomLevel zoomLevel, Map map)
        {
            _downloaderNumber = _downloaderCounter; _downloaderCounter++;

            _mapDescriptor = mapDescriptor;
            _tileCache = tileCache;
            _zoomLevel = zoomLevel;
            _webProxy = webProxy;
            _map = map;
            _busy = false;
            _webClient = new WebClient();
            _threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            _repeatCounter = 0;
            _cancelled = false;
            _cancelDownloadTimeout = Properties.Settings.Default.cancelDownloadTimeout;
            _forceCancelDownloadTimeout = Properties.Settings.Default.forceCancelDownloadTimeout;

            if (_webProxy != null)
            {
                _webClient.Proxy = _webProxy;
            }
            _webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(asyncDownloadFileCompleted);

            // setup session timer (mapplus only)
            if (_mapDescriptor.sessionTimeout == 0)
            {
                _sessionTimer = null;
            }
            else
            {
                _sessionTimer = new Timer();
                _sessionTimer.Elapsed += onSessionTimerEllapsed;
                // Refreshes the session once before the first tick; sessionTimeout is assigned to
                // Timer.Interval, which System.Timers.Timer counts in milliseconds.
                updateSession();
                _sessionTimer.Interval = _mapDescriptor.sessionTimeout;
                _logger.DebugFormat("Downloader({0}): Will start the session timer with {1} sec", _downloaderNumber, _sessionTimer.Interval);
                _sessionTimer.Start();
            }
            init();
        }

        /// <summary>
        /// A map type without a case throws.
        /// </summary>
        public static Downloader createDownloader( MapDescriptor mapDescriptor, TileCache tileCache, WebProxy webProxy, ZoomLevel zoomLevel, Map map)
        {

            switch (mapDescriptor.mapType)
            {
                case MapDescriptor.MapType.GEOPORTAIL:
                    return new GeoportailDownloader(mapDescriptor, tileCache, webProxy, zoomLevel, map);

                case MapDescriptor.MapType.GOOGLE:
                    return new GoogleDownloader(mapDescriptor, tileCache, webProxy, zoomLevel, map);

                case MapDescriptor.MapType.GOOGLE_MAPPLUS:
                    return new MapplusGoogleDownloader(mapDescriptor, tileCache, webProxy, zoomLevel, map);

                case MapDescriptor.MapType.IBERPIX:
                    return new IberpixDownloader(mapDescriptor, tileCache, webProxy, zoomLevel, map);

                default:
                    throw new Exception("createDownloader(): Not yet supported");

            }
        }

        /// <summary>
        /// Handles both real WebClient completions and the synthetic one from checkDownload. A
        /// readable image is stored and counted as a success; otherwise the attempt is retried
        /// through startDownload until _repeatCounter passes NR_DOWNLOAD_TRIALS, then counted as a
        /// failure. Either final outcome clears _busy and resets the counter.
        /// </summary>
        protected void asyncDownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs arg)
        {
            // The body runs only on the constructing thread; from any other thread the same call
            // is handed to _map.push and this invocation returns without touching state.
            if (_threadId != System.Threading.Thread.CurrentThread.ManagedThreadId)
            {
                _map.push(() => asyncDownloadFileCompleted(sender, arg));   // Note: This event comes now from a  GUI thread. Therefore its needed to push this event into another thread (queued thread)
                return;
            }
            // A late completion of a client that checkDownload gave up by force belongs to no attempt.
            if (sender is WebClient && sender != _webClient)
            {
                return;
            }

            // checkDownload passes this Downloader as sender, not a WebClient, so its synthetic
            // completion gets past the check above. A transfer without error still counts only if
            // the temporary file exists.
            bool success = arg.Error == null;
            
            if( success)
            {
                success = System.IO.File.Exists(_fileName);
                if( !success)
                {
                    _logger.WarnFormat("asyncDownloadFileCompleted(): File not found! url={0}", _uri);
                }
            }
            else
            {
                _logger.WarnFormat("asyncDownloadFileCompleted(): url={0}, exception={1}", _uri, arg.Error.ToString());
                deleteFile();

                // get status code
                try
                {
                    // If the error is no WebException with an HTTP response, the cast or the null
                    // response throws and is only logged, leaving the normal retry count.
                    WebException webException = (WebException)arg.Error;
                    HttpWebResponse webResponse = (HttpWebResponse)webException.Response;
                    HttpStatusCode statusCode = webResponse.StatusCode;

                    if( statusCode == HttpStatusCode.NotFound)
                    {
                        // Set to 5 here and raised to 6 below, which exceeds the limit, so a 404
                        // tile is given up without retrying.
                        _repeatCounter = NR_DOWNLOAD_TRIALS;   // Don't download this tile anymore
                    }
                }
                catch (System.Threading.ThreadAbortException tae)
                {
                    // Rethrown so the general catch below does not swallow a thread abort.
                    throw tae;
                }
                catch (Exception e)
                {
                    _logger.ErrorFormat("asyncDownloadFileCompleted(): Can't find out StatusCode. Exception={0}", e.ToString());
                }

            }

            System.Drawing.Bitmap image = null;
            
            if( success)
            {
                try
                {
                    // Loading the file as a bitmap is the integrity check; a truncated or
                    // non-image file throws and counts as a failed attempt.
                    image = new System.Drawing.Bitmap(_fileName);
                }
                catch (System.Threading.ThreadAbortException tae)
                {
                    throw tae;
                }
                catch (Exception e)
                {
                    _logger.WarnFormat("asyncDownloadFileCompleted(): File is corrupt! url={0}, exception={1}", _uri, e.ToString());
                    deleteFile();
                    success = false;
                }
            }

            if (success)
            {
                _logger.DebugFormat("asyncDownloadFileCompleted(): xTileSeq={0}, yTileSeq={1}, url={2}", _xTileSeq, _yTileSeq, _uri);

                _tileCache.tileSet(_xTileSeq, _yTileSeq, image);
                // Disposed before deleteFile because a Bitmap built from a file keeps that file
                // open.
                image.Dispose();
                System.GC.Collect();
                deleteFile();
                _map.updateProgress(Map.StepEnum.STEP1_DOWNLOAD, true);
                _repeatCounter = 0;
                _busy = false;
            }
            else
            {
                // Failures 1 to 5 each retry; the sixth exceeds NR_DOWNLOAD_TRIALS and reports the
                // tile as failed.
                _repeatCounter++;
                
                if( _repeatCounter > NR_DOWNLOAD_TRIALS)
                {
                    _map.updateProgress(Map.StepEnum.STEP1_DOWNLOAD, false);
                    _repeatCounter = 0;
                    _busy = false;
                }
                else
                {
                    // Retries the same tile with a new temporary file name and a fresh start time.
                    startDownload(_xTileSeq, _yTileSeq);
                }
            }
        }

        // This event is often called in a thread context. Therefore no calls of webcliend.DownloadFileAsync( ...) and _busy flag allowed here!
        // The call of these operations is performed by fct checkDownload
        void onSessionTimerEllapsed(object source, ElapsedEventArgs e)
        {
            _logger.DebugFormat("onSessionTimerEllapsed({0}):", _downloaderNumber);
            // Stopping the timer while updateSession runs keeps a slow refresh from overlapping
            // the next tick.
            _sessionTimer.Stop();
            updateSession();
            _sessionTimer.Interval = _mapDescriptor.sessionTimeout;
            _logger.DebugFormat("onSessionTimerEllapsed({0}): Will start the session timer with {1} sec", _downloaderNumber, _sessionTimer.Interval);
            _sessionTimer.Start();
        }

        /// <summary>
        /// Empty by default; subclasses that use a session timer override it.
        /// </summary>
        protected virtual void updateSession()
        {
        }

        public bool busy()
        {
            return _busy;
        }

        /// <summary>
        /// Only stops the session timer; a running transfer is not cancelled.
        /// </summary>
        public void stopDownload()
        {
            if( _sessionTimer != null)
            {
                _sessionTimer.Stop();
            }
        }

        public void startDownload(int xTileSeq, int yTileSeq)
        {
            // is the tile already in the cache and valid?
            if (_tileCache.tileExists(xTileSeq, yTileSeq))
            {
                // A cached tile counts as valid only if it loads; a load failure deletes it and
                // falls through to a fresh download. The early return leaves _busy unchanged.
                try
                {
                    // Disposed at once, so the tile file is not kept open.
                    using (_tileCache.tileGet(xTileSeq, yTileSeq, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                    {
                    }
                    return;
                }
                catch (Exception)
                {
                    _tileCache.tileDelete( xTileSeq, yTileSeq);
                    _logger.ErrorFormat( "startDownload() Tile {0}/{1} is corrupt", xTileSeq, yTileSeq);
                }
            }

            _busy = true;
            _cancelled = false;
            _xTileSeq = xTileSeq;
            _yTileSeq = yTileSeq;
            _uri = calculateUri(xTileSeq, yTileSeq);
            // Each attempt gets a new GUID-named .jpg in the cache's temp directory, so an
            // abandoned attempt cannot write into the current file.
            _fileName = String.Format("{0}\\{1}.jpg", _tileCache.getTempDir(), System.Guid.NewGuid().ToString());
            _logger.DebugFormat("startDownload(): xTileSeq={0}, yTileSeq={1}, url={2}", xTileSeq, yTileSeq, _uri);
            _webClient.DownloadFileAsync(_uri, _fileName);
            // Ticks are taken after the call returns, so timeouts count from when the request was
            // issued.
            _downloadStartTicks = System.DateTime.Now.Ticks;
        }

        public void checkDownload()
        {
            if (!_busy)
            {
                return;
            }

            // Whole seconds by integer division: 2.9 s counts as 2.
            long ellapsedSeconds = ((System.DateTime.Now.Ticks - _downloadStartTicks) / TimeSpan.TicksPerSecond);

            if (ellapsedSeconds > _cancelDownloadTimeout && !_cancelled)
            {
                _logger.ErrorFormat("checkDownload(): Download will be cancelled!");

                _webClient.CancelAsync();
                _cancelled = true;
            }
            if( ellapsedSeconds > _forceCancelDownloadTimeout)
            {
                _logger.ErrorFormat("checkDownload(): Download will be cancelled by force!");

                // The hung client stays busy, so the retry gets a fresh one with the same proxy and headers.
                WebClient webClient = new WebClient();
                webClient.Proxy = _webClient.Proxy;
                webClient.Headers = _webClient.Headers;
                webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(asyncDownloadFileCompleted);
                _webClient = webClient;

                // A Timeout WebException without a response, so the completion handler logs that
                // the status code is unknown and counts an ordinary failed attempt.
                Exception e = new WebException( "Request was cancelled by force", WebExceptionStatus.Timeout);
                AsyncCompletedEventArgs arg = new AsyncCompletedEventArgs(e, true, this);
                asyncDownloadFileCompleted(this, arg);
            }

        }


        public static void resetCounter()
        {
            // Only renumbers instances created afterwards.
            _downloaderCounter = 0;
        }

        /// <summary>
        /// Delete failures are ignored so a leftover temporary file never stops the download flow.
        /// </summary>
        private void deleteFile()
        {
            // delete the temporaly file
            if (System.IO.File.Exists(_fileName))
            {
                try
                {
                    System.IO.File.Delete(_fileName);
                }
                catch (System.Threading.ThreadAbortException tae)
                {
                    throw tae;
                }
                catch (Exception)
                {
                }
            }
        }

    }
}
