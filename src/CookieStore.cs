/*
 * Keeps one process-wide cookie string and session id in a single instance that getCookieStore
 * creates lazily. Each getter and setter enters the instance's monitor, so threads that share the
 * instance read and write the values one at a time. The setters store "" in place of null, so the
 * getters never return null, and the getters log only the length of a value.
 */
using System;
using System.Threading;
using log4net;

namespace TopoMap
{
    public class CookieStore
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(CookieStore));

        private static readonly object _creationLock = new object();
        /// <summary>
        /// Created on the first call to getCookieStore and kept from then on.
        /// </summary>
        private static CookieStore _cookieStore = null;
        /// <summary>
        /// Never null: the constructor and setCookieString store "" instead, so getCookieString can
        /// read Length without a check.
        /// </summary>
        private String _cookieString = "";
        private String _sessionId = "";

        /// <summary>
        /// Private, so getCookieStore is the only way to get an instance.
        /// </summary>
        private CookieStore()
        {
            _cookieString = "";
            _sessionId = "";
        }

        /// <summary>
        /// Lazy creation is locked, so two threads calling this first at the same time get the
        /// same instance.
        /// </summary>
        public static CookieStore getCookieStore()
        {
            lock (_creationLock)
            {
                if (_cookieStore == null)
                {
                    _cookieStore = new CookieStore();
                }
            }
        	
            return _cookieStore;
        }

        public void setCookieString(String cookieString)
        {
            // Locks on the instance itself, the same monitor that the getters take.
            Monitor.Enter(this);
            
            if (cookieString == null)
            {
                _cookieString = "";
            }
            else
            {
                _cookieString = cookieString;
            }

            Monitor.Exit(this);
        }
        
        public void setSessionId(String sessionId)
        {
            Monitor.Enter(this);
            
            if (sessionId == null)
            {
                _sessionId = "";
            }
            else
            {
            	_sessionId = sessionId;
            }

            Monitor.Exit(this);
        }

        public String getCookieString()
        {
        	Monitor.Enter(this);
        	
    		String result = _cookieString;
    		// Logs only the length, so the cookie value does not reach the log.
    		_logger.DebugFormat("getCookieString(): cookie length = {0}", result.Length);
    		
    		Monitor.Exit(this);
    		
    		return result;
        }
        
        public String getSessionId()
        {
        	Monitor.Enter(this);
            
        	String result = _sessionId;
    		_logger.DebugFormat("getSessionId(): sessionId length = {0}", result.Length);
    		
    		Monitor.Exit(this);
    		
    		return result;
        }
    }
}
