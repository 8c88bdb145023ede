// Stand-in for the map tile servers that TopoMap asks (Geoportail, Iberpix, outdooractive,
// bergfex, mapplus, anyMapServer), which can't be reached here. It listens on 127.0.0.1 as the
// HTTP proxy that TopoMap already supports ('use proxy', http://127.0.0.1:PORT) and answers what
// TopoMap's downloaders ask, computed from each request:
// - a path ending in .jpg or .png: a 256 x 256 image of that type with the path written on a
//   colour taken from it;
// - the www.geoportail.fr page: a response that sets a fresh session cookie;
// - the www.mapplus.ch page: a page with a line holding sessID = '<fresh id>';
// - anything else: 404.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TileServer
{
    public static class Program
    {
        private const int TILE_SIZE = 256;
        private static readonly object _drawLock = new object();

        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, Convert.ToInt32(args[0]));
            listener.Start();
            Console.WriteLine("Tile server stand-in: proxy http://127.0.0.1:{0}", args[0]);
            for (;;)
            {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(state => handleClient((TcpClient)state), client);
            }
        }

        private static void handleClient(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                // Proxy request line: GET http://host/path HTTP/1.1; the headers are not needed.
                string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
                for (string line = reader.ReadLine(); !String.IsNullOrEmpty(line); line = reader.ReadLine())
                {
                }

                Uri uri;
                if (requestLine.Length < 2 || requestLine[0] != "GET" || !Uri.TryCreate(requestLine[1], UriKind.Absolute, out uri))
                {
                    writeResponse(stream, "404 Not Found", "text/plain", null, Encoding.ASCII.GetBytes("Not found"));
                    return;
                }
                Console.WriteLine(uri);

                string path = uri.AbsolutePath.ToLowerInvariant();
                if (path.EndsWith(".jpg") || path.EndsWith(".png"))
                {
                    bool png = path.EndsWith(".png");
                    writeResponse(stream, "200 OK", png ? "image/png" : "image/jpeg", null,
                        drawTile(uri.Host + uri.AbsolutePath, png ? ImageFormat.Png : ImageFormat.Jpeg));
                }
                else if (uri.Host == "www.geoportail.fr")
                {
                    writeResponse(stream, "200 OK", "text/html", "Set-Cookie: JSESSIONID=" + Guid.NewGuid().ToString("N") + "; Path=/",
                        Encoding.UTF8.GetBytes("<html><body>Geoportail</body></html>\n"));
                }
                else if (uri.Host == "www.mapplus.ch")
                {
                    writeResponse(stream, "200 OK", "text/html; charset=utf-8", null,
                        Encoding.UTF8.GetBytes("<html><head><script>\nvar sessID = '" + Guid.NewGuid().ToString("N") + "';\n</script></head></html>\n"));
                }
                else
                {
                    writeResponse(stream, "404 Not Found", "text/plain", null, Encoding.ASCII.GetBytes("Not found"));
                }
            }
        }

        /// <summary>
        /// The colour comes from the text, so two tiles differ, and the text is written on it.
        /// </summary>
        private static byte[] drawTile(string text, ImageFormat imageFormat)
        {
            int hash = 17;
            foreach (char c in text)
            {
                hash = unchecked(hash * 31 + c);
            }
            // One tile at a time: libgdiplus draws text through fontconfig, which is not safe from several threads at once.
            lock (_drawLock)
            using (Bitmap bitmap = new Bitmap(TILE_SIZE, TILE_SIZE, PixelFormat.Format24bppRgb))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, 9))
            using (MemoryStream memoryStream = new MemoryStream())
            {
                graphics.Clear(Color.FromArgb(hash & 0xFF, (hash >> 8) & 0xFF, (hash >> 16) & 0xFF));
                graphics.DrawRectangle(Pens.Black, 0, 0, TILE_SIZE - 1, TILE_SIZE - 1);
                graphics.DrawString(text, font, Brushes.Black, new RectangleF(4, 4, TILE_SIZE - 8, TILE_SIZE - 8));
                bitmap.Save(memoryStream, imageFormat);
                return memoryStream.ToArray();
            }
        }

        private static void writeResponse(Stream stream, string status, string contentType, string extraHeader, byte[] body)
        {
            string header = "HTTP/1.1 " + status + "\r\n"
                + "Content-Type: " + contentType + "\r\n"
                + "Content-Length: " + body.Length + "\r\n"
                + (extraHeader != null ? extraHeader + "\r\n" : "")
                + "Connection: close\r\n\r\n";
            byte[] headerBytes = Encoding.ASCII.GetBytes(header);
            stream.Write(headerBytes, 0, headerBytes.Length);
            stream.Write(body, 0, body.Length);
        }
    }
}
