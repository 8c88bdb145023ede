using System;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Text;
using log4net;

namespace TopoMap
{
	/// <summary>
	/// Google-style tile downloader that adds a session-bound Referer header to each request and
	/// computes tile addresses in the server's centred grid.
	/// </summary>
	public class MapplusGoogleDownloader : GoogleDownloader
	{
		private static readonly ILog _logger = LogManager.GetLogger(typeof(MapplusGoogleDownloader));

        public MapplusGoogleDownloader(MapDescriptor mapDescriptor, TileCache tileCache, WebProxy webProxy, ZoomLevel zoomLevel, Map map) :
            base(mapDescriptor, tileCache, webProxy, zoomLevel, map)
        {
		}

        /// <summary>
        /// Maps the internal tile sequence into the server grid, whose origin is the centre. With
        /// level 14, gridSize = 4, so xTileSeq -1 gives x 1 and yTileSeq 0 gives y 1.
        /// </summary>
        protected override Uri calculateUri(int xTileSeq, int yTileSeq)
        {
            // Removed before adding, because Add on an existing header name appends a second value
            // rather than replacing it.
            _webClient.Headers.Remove("Referer");
            String sessionId = CookieStore.getCookieStore().getSessionId();
            String referer = String.Format("http://www.mapplus.ch/NeapoljsMapPage.php?uid=public&group=public&sessID={0}",
                    sessionId);
            _webClient.Headers.Add("Referer", referer);

            // The server zoom is 16 minus the internal level, so the grid holds 2^(16-level) tiles
            // per side.
            int gridSize = (1 << (16 - _zoomLevel.level));

            int x = xTileSeq + (gridSize / 2);
            // The y axis is flipped: internal y grows upward, server y grows downward from the top
            // edge.
            int y = (gridSize / 2) - yTileSeq - 1;
            // Spreads requests over servers 1 to 3. A negative x+y would give a negative
            // remainder and a server of 0 or below.
            int server = ((x + y) % 3) + 1;

            String path = "";
            // Below level 3 the template gets an extra path segment made of the leading digits of
            // x. Substring throws when x has fewer than 4 - level digits.
            if (_zoomLevel.level < 3)
            {
                path = Convert.ToString(x).Substring(0, 4 - _zoomLevel.level) + "/";
            }

            // Template placeholders: {0} zoom, {1} x, {2} y, {3} extra path segment, {4} server
            // number.
            String uriString = String.Format(_mapDescriptor.uriTemplate, 
                16 - _zoomLevel.level, x, y, path, server);
            Uri uri = new Uri(uriString);

            return uri;
        }

        protected override void init()
        {
            // Nothing to do here
        }
		
        /// <summary>
        /// Only downloader number 0 fetches a session. The others keep using whatever session id
        /// the shared CookieStore holds, including an empty one.
        /// </summary>
        protected override void updateSession()
        {
            _logger.DebugFormat("updateSession({0}): ", _downloaderNumber);
            if (_downloaderNumber != 0)
                return;

            _logger.Debug("updateSession(): Will now start getting a sessionId!");
			
        	CookieStore cookieStore = CookieStore.getCookieStore();
            // Only initialize if not already done
            if (cookieStore.getSessionId() != "")
                return;

            String sessionId = "";

            // Up to 10 attempts. An attempt counts only when the id is non-empty and differs from
            // the stored one.
            for (int i = 0; i < 10; i++)
            {
                sessionId = getSessionId();

                if (sessionId != "" && cookieStore.getSessionId() != sessionId)
                {
                    // Changing session id
                    cookieStore.setSessionId(sessionId);
                    _logger.Debug("updateSession(): Job done!");
                    return ;
                }
            }

            _logger.Warn("updateSession: Sorry, there is no way to get a sessionId");
        }

        /// <summary>
        /// Returns the first sessID found in the home page, or "" on failure or when none is found.
        /// The response and reader are closed on every return.
        /// </summary>
        private String getSessionId()
        {
            try
            {
                HttpWebRequest webRequest = 
                    (HttpWebRequest) WebRequest.Create("http://www.mapplus.ch");
            	if (_webProxy != null)
            		webRequest.Proxy = _webProxy;
                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    Stream resStream = webResponse.GetResponseStream();

                    Encoding encode = System.Text.Encoding.GetEncoding("utf-8");
                    using (StreamReader streamReader = new StreamReader(resStream, encode))
                    {
                        // Is there a sessId inside that line?
                        String line;
                        do
                        {
                            line = streamReader.ReadLine();
                            if (line != null && line.Contains("sessID"))
                            {
                                String sessId = parseSessionId(line);
                                // parseSessionId returns "" when the line has no id, so the scan
                                // goes on with the next line.
                                if (sessId != "")
                                {
                                    _logger.InfoFormat("getSessionId() sessId of length {0}", sessId.Length);
                                    return sessId;
                                }
                            }
                        } while (line != null);
                    }
                }

                return "";
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("getSessionId(): Exception = {0}", e.ToString());
                return "";
            }
        }

        /// <summary>
        /// Returns the text between "sessID = '" and the next single quote, or "" when either
        /// marker is absent.
        /// </summary>
        private String parseSessionId(String line)
        {
            String key = "sessID = '";
            int ix = line.IndexOf(key);
            if (ix < 0)
                return "";

            String rest = line.Substring(ix + key.Length, line.Length - ix - key.Length);
            ix = rest.IndexOf('\'');
            if (ix < 0)
                return "";

            rest = rest.Substring(0, ix);
            return rest;
        }
    }
}
