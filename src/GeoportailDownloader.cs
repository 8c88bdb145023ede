using System;
using System.Net;
using System.Text;

namespace TopoMap
{
    /// <summary>
    /// Builds portal tile addresses from a zoom letter plus base-62 X and Y codes, and sends a
    /// shared session cookie that only downloader number 0 refreshes.
    /// </summary>
    public class GeoportailDownloader : Downloader
    {
        /// <summary>
        /// Before 62 * 62, there where 2 positions. No you could have up to 62 * 62 * 62
        /// buckets, so 3 positions are now needed.
        /// </summary>
        private const int NUMBER_POSITIONS = 3;
        /// <summary>
        /// Tile sequence number are encoded to BASE62.
        /// </summary>
        protected const string FIXED_CODES = "XuP4NGZ8ngIcjKM7WQTb2qC1ehOotLH9zsmawJSYlAifUvyrkEDx365Fp0VRdB";
        /// <summary>
        /// Zoom code is just a letter code for each zoom level.
        /// </summary>
        private const string ZOOM_CODES = "TQmYIcjKM7W";

        private const int ZERO_X = 40000;
        private const int MAX_X = 80000;
        private const int ZERO_Y = 20000;
        private const int MAX_Y = 40000;
                                           
        /// <summary>
        /// Storage for the X codes, one entry per X tile.
        /// </summary>
        private string[] _codesX = new string[MAX_X];
        /// <summary>
        /// Y map is similar to X but has only 40000 tiles.
        /// <seealso ref="_codesX"/>
        /// </summary>
        private string[] _codesY = new string[MAX_Y];

       static readonly log4net.ILog _logger =
          log4net.LogManager.GetLogger(typeof(GeoportailDownloader));

        public GeoportailDownloader(MapDescriptor mapDescriptor, 
           TileCache tileCache, WebProxy webProxy, ZoomLevel zoomLevel, Map map) :
            base(mapDescriptor, tileCache, webProxy, zoomLevel, map)
        {
        }

        protected override void updateSession()
        {
           _logger.DebugFormat("updateSession({0}): ", _downloaderNumber);
           // Only downloader 0 fetches a cookie. The others reuse whatever is in the shared
           // CookieStore, so parallel downloaders never hit the portal for cookies at the same
           // time.
           if (_downloaderNumber != 0)
           {
              return;
           }
           _logger.Debug("updateSession(): Will now start getting a cookie!");
           CookieStore cookieStore = CookieStore.getCookieStore();
           string newCookie = "";
           // Try ten times to get a cookie.
           for (int retry = 0; retry < 10; retry++)
           {
              newCookie = fetchCookie();
              // A cookie is only accepted if it is non-empty and differs from the stored one. If
              // all ten attempts return empty or the same value, the old cookie stays in place and
              // only the warning below is logged.
              if (newCookie != "" && cookieStore.getCookieString() != newCookie)
              {
                 cookieStore.setCookieString(newCookie);
                 _logger.Debug("updateSession(): Job done!");
                 return;
              }
           }
           _logger.Warn("updateSession: Sorry, there is no way to get a cookie");
        }

        /// <summary>
        /// Go get a new cookie from geoporter. We can access anything on the
        /// geoportail, just to get a new cookie.
        /// </summary>
        private string fetchCookie()
        {
            _logger.Debug("fetchCookie: Time to update the cookie");
            // A fresh container each call means only cookies set by this one response are
            // collected.
            CookieContainer container = new CookieContainer();
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(
                        "http://www.geoportail.fr/5069711/visu2D/afficher-en-2d.htm");
                httpWebRequest.UserAgent =
                   "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-GB; rv:1.9.2.2) " +
                   "Gecko/20100316 Firefox/3.6.2";
                httpWebRequest.Accept =
                   "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                httpWebRequest.Headers.Add("Accept-Language", "en-gb,en;q=0.5");
                httpWebRequest.Headers.Add("Accept-Encoding", "gzip, deflate");
                httpWebRequest.Headers.Add("Accept-Charset", "ISO-8859-1,utf-8;q=0.7,*;q=0.7");
                httpWebRequest.KeepAlive = true;
                httpWebRequest.Headers.Add("Keep-Alive", "115");
                if (_webProxy != null)
                {
                    httpWebRequest.Proxy = _webProxy;
                }

                // CookieContainer is used for remembering cookies automatically
                httpWebRequest.CookieContainer = container;
                _logger.DebugFormat("fetchCookie: Enter GetResponse");
                // Closed at once to free the connection; the cookies are already in the container.
                httpWebRequest.GetResponse().Close();
                _logger.DebugFormat("fetchCookie: Exit GetResponse");

                string cookie = "";
                System.Net.CookieCollection cookieCollection = container.GetCookies(new Uri("http://www.geoportail.fr"));
                // An empty collection does not return here. It yields an empty string from the
                // loop below, which updateSession also treats as a failure.
                if (cookieCollection == null)
                {
                    _logger.Debug("fetchCookie: Shit there is no cookie");
                    return "";
                }
                int count = cookieCollection.Count;
                foreach (Cookie cook in cookieCollection)
                {
                    cookie += cook.Name + "=" + cook.Value;
                    // The separator goes between pairs and not after the last one. For example,
                    // two cookies give "a=1; b=2".
                    if (count-- > 1)
                        cookie += "; ";
                }
                _logger.DebugFormat("fetchCookie: There is a new cookie of length {0}", cookie.Length);
                return cookie;

            }
            catch (Exception e)
            {
               // Every failure is turned into an empty string, so updateSession simply moves on to
               // its next attempt.
               _logger.InfoFormat("fetchCookie(): Exception = {0}", e.ToString());
               return "";
            }
        }

        /// <summary>
        /// Return the zoom letter code.
        /// </summary>
        /// <exception cref="IndexOutOfRangeException">
        /// If the level is not known.
        /// </exception>
        /// <param name="level">
        /// The zoom level that the Geoportail gets from TopoMap. An index of 
        /// the zoom level objects. This level is
        /// used as the Geoportail zoom letter code, so this is not
        /// the resolution level from the Geoportail UI perspective.
        /// That one start from 0.
        /// </param>
        protected char getZoomLetter(int level)
        {
           // Valid levels are 0 to 10, the length of ZOOM_CODES. Any other level throws
           // IndexOutOfRangeException.
           return ZOOM_CODES[level];
        }

        /// <summary>
        /// Return the URL that must be used to go get the specified map tile.
        /// </summary>
        /// <param name="xTileSeq">The X tile sequence number.</param>
        /// <param name="yTileSeq">The Y tile sequence number.</param>
        protected override Uri calculateUri(int xTileSeq, int yTileSeq)
        {
            // The cookie is refreshed on the web client before each request.
            string cookie = CookieStore.getCookieStore().getCookieString();
            // WebHeaderCollection.Add would append to an existing Cookie header, so the old value
            // is removed first. An empty stored cookie leaves the previous header unchanged.
            if (cookie != "")
            {
                _webClient.Headers.Remove("Cookie");
                _webClient.Headers.Add("Cookie", cookie);
            }

           // Get our URI for this tile.
            string tileRef = getZoomLetter(_zoomLevel.level) + getXCode(xTileSeq) +
               getYCode(yTileSeq);
            // uriTemplate must contain a {0} placeholder, which receives the tile name.
            string url = String.Format(_mapDescriptor.uriTemplate, tileRef);
            Uri uri = new Uri(url);

            return uri;
        }

        protected override void init()
        {
            // These headers persist on _webClient for every tile request. Only Cookie is replaced
            // per request.
            _webClient.Headers.Add("User-Agent",
                "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-GB; rv:1.9.2) Gecko/20100115 Firefox/3.6");
            _webClient.Headers.Add("Accept", "image/png,image/*;q=0.8,*/*;q=0.5");
            _webClient.Headers.Add("Accept-Language", "en-gb,en;q=0.5");
            _webClient.Headers.Add("Accept-Encoding", "gzip, deflate");
            _webClient.Headers.Add("Accept-Charset", "ISO-8859-1,utf-8;q=0.7,*;q=0.7");
            _webClient.Headers.Add("Keep-Alive", "115");
        }


        /// <summary>
        /// Compute the Y code of a tile sequence.
        /// </summary>
        /// <param name="tileSeq">The tile sequence to lookup.</param>
        /// <returns>Return the Y code as required by the Geoportail.</returns>
        private string getYCode(int tileSeq)
        {
           // The number of positions grows with the value. For example, 0 to 61 use one position
           // and 62 and up use two or more.
           if (tileSeq >= 0)
           {
              // handling positive Y tile requests
              if (tileSeq >= 0 && tileSeq <= 61)
              {
                 return getCode(tileSeq, 1);
              }
              if (tileSeq >= 62 && tileSeq <= 3905)
              {
                 return getCode(tileSeq - 62, 2);
              }
              if (tileSeq >= 3906 && tileSeq <= 242233)
              {
                 return getCode(tileSeq, 3);
              }
              throw new Exception("getYCode(): Y tile sequence number is too big");
           }
           throw new Exception("getYCode(): Negative Y tile sequence number are not implemented yet");
        }

        /// <summary>
        /// Compute the X code of a tile sequence.
        /// </summary>
        /// <param name="tileSeq">The tile sequence to lookup.</param>
        /// <returns>Return the X code as required by the Geoportail.</returns>
        private string getXCode(int tileSeq)
        {
           // Zero takes this positive branch, so the negative branch below only ever sees values
           // of 1 or more.
           if (tileSeq >= 0)
           {
              // handling positive X tile requests
              if (tileSeq >= 0 && tileSeq <= 61)
              {
                 // The X code adds a fixed offset before encoding, so even small X sequences
                 // produce three or four positions.
                 return getCode(tileSeq + 77190, 3);
              }
              if (tileSeq >= 62)
              {
                 return getCode(tileSeq + 4966510 - 62, 4);
              }
           }
           else
           {
              // handling negative X tile request but do it as a positive number
              // it is just easier to compute bucket when negative numbers are
              // positivised.
              int val = -tileSeq;
              if (val >= 1 && val <= 61)
              {
                 return getCode(val + 119474, 3);
              }
              if (val >= 62)
              {
                 return getCode(val + 7588118 - 62, 4);
              }
           }
            throw new Exception("getXCode(): X tile sequence number are not implemented yet");
        }

        /// <summary>
        /// Return the base 62 code of a sequence number by positions according
        /// to the total positions requested.
        /// 
        /// This function only works for positive value.
        /// </summary>
        /// <param name="tileSeq">The tile sequence number to convert</param>
        /// <param name="numberPositions">
        /// The number of positions requested. Could be 1, 2, 3 or 4
        /// </param>
        private string getCode(int tileSeq, int numberPositions)
        {
           // Big-endian fixed width: position 0 carries the highest power. For example,
           // getCode(62, 2) gives weights 1 and 0, so the result is FIXED_CODES[1] followed by
           // FIXED_CODES[0]. Weight 0 pads with FIXED_CODES[0].
           string code = "";
           int val = tileSeq;
           for (int i = 0; i < numberPositions; i++)
           {
              int power = power62(numberPositions - i - 1);
              // Each weight must be below 62, so tileSeq must be under 62 to the power
              // numberPositions. Otherwise FIXED_CODES[weight] throws IndexOutOfRangeException.
              int weight = (val)/power;
              val -= weight*power;
              code += FIXED_CODES[weight];
           }
           return code;
        }

        /// <summary>
        /// Return the power 62 times.
        /// </summary>
        private int power62(int power)
        {
           // With int, results stay exact up to 62^5. Powers of 6 or more overflow.
           int value = 1;
           for (int i = 0; i < power; i++)
           {
              value *= 62;
           }
           return value;
        }

        /// <summary>
        /// Lookup to remove all leading zeros. This is not anymore needed
        /// since the new naming mechanism.
        /// </summary>
        private string cleanLeadingZeros(string code)
        {
            for (int i = 0; i < code.Length; i++)
            {
                // 'X' is FIXED_CODES[0], the zero digit, so this strips the padding that getCode
                // adds. A code made only of 'X' is returned unchanged.
                if (code[i] != 'X')
                {
                    return code.Substring(i, code.Length - i);
                }
            }
            return code;
        }

        /// <summary>
        /// Convert a code into a base 62 number. Thanks to the fixed size
        /// code adopted.
        /// </summary>
        protected int getSequence(string code)
        {
            // This is the inverse of getCode. The width comes from code.Length, so padded and
            // unpadded codes with the same digits decode to the same value.
            int val = 0;
            for (int i = 0; i < code.Length; i++)
            {
                val += getWeight(code[i]) * power62(code.Length - i - 1);
            }
            return val;
        }

        /// <summary>
        /// Lookup for a character in the fixed code table to determine its
        /// code value.
        /// </summary>
        private int getWeight(char ch)
        {
            // Linear search over the 62 entries. Any character outside FIXED_CODES throws.
            for (int i = 0; i < FIXED_CODES.Length; i++)
            {
                if (FIXED_CODES[i] == ch)
                {
                    return i;
                }
            }
            throw new Exception("getWeight(): Impossible character");
        }
    }
}
