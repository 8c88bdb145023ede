/*
 * Checks that the store reached through CookieStore.getCookieStore hands back the session cookie
 * and session id it was given, while none of the log messages it writes contains either value.
 */
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository;
using Xunit;

namespace TopoMap.Tests
{
    public class CookieStoreTests
    {
        [Fact]
        public void debugLogHoldsNoSessionSecret()
        {
            ILoggerRepository repository = LogManager.GetRepository(typeof(CookieStore).Assembly);
            MemoryAppender appender = new MemoryAppender();
            // Every logger in the repository of TopoMap's assembly now writes into the memory
            // appender, so the events the store logs during the test can be read back.
            BasicConfigurator.Configure(repository, appender);
            try
            {
                CookieStore cookieStore = CookieStore.getCookieStore();
                cookieStore.setCookieString("JSESSIONID=cookie4711");
                cookieStore.setSessionId("session4711");

                Assert.Equal("JSESSIONID=cookie4711", cookieStore.getCookieString());
                Assert.Equal("session4711", cookieStore.getSessionId());

                // Without this check the next assertion would also pass when the store logs
                // nothing at all.
                Assert.NotEmpty(appender.GetEvents());
                // Both values end in 4711, so this one check covers the cookie and the session id.
                Assert.DoesNotContain(appender.GetEvents(), e => e.RenderedMessage.Contains("4711"));
            }
            finally
            {
                repository.ResetConfiguration();
                // The store is fetched through a static method on each call here, so its values
                // are set back to null so that later tests start without a session.
                CookieStore.getCookieStore().setCookieString(null);
                CookieStore.getCookieStore().setSessionId(null);
            }
        }
    }
}
