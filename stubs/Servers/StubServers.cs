// Stand-in for the servers hsStock calls: Sina's quote server (hq.sinajs.cn) and stock search
// (stock1.sina.cn), the ads config server (config.example, https) and the SOMA ad server. One small
// HTTP server on loopback, reached as a proxy (https through CONNECT, with a certificate it makes at
// start); every answer is computed from the request and the data files stocks.txt and adsconfig.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Servers
{
    public class StubServers : IDisposable
    {
        private static readonly Encoding Gb2312 = CodePagesEncodingProvider.Instance.GetEncoding(936);
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<(string Id, string Name, double YesterdayClose)> stocks;
        private readonly List<string> requests = new List<string>();

        private StubServers()
        {
            stocks = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "stocks.txt"))
                .Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(f => (f[0], f[1], double.Parse(f[2], CultureInfo.InvariantCulture)))
                .ToList();
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=stub servers", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30)))
                    Certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
            }
        }

        public X509Certificate2 Certificate { get; }
        public Uri ProxyUri => new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");

        /// <summary>The addresses asked for so far, in order.</summary>
        public IList<string> Requests { get { lock (requests) return requests.ToList(); } }

        public static StubServers Start()
        {
            var servers = new StubServers();
            servers.listener.Start();
            new Thread(servers.Accept) { IsBackground = true }.Start();
            return servers;
        }

        public void Dispose() => listener.Stop();

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    string[] request = ReadLine(stream).Split(' ');
                    // Only the Host header is kept: the method is never checked and a request body
                    // is never read, so a POST is answered as a GET would be.
                    string host = ReadHeaders(stream);
                    Uri uri;
                    // A real proxy would open a tunnel to the named host; here the stub ends TLS
                    // itself with its own certificate and answers as that host, taking the host
                    // from the CONNECT target with its port dropped and ignoring the inner Host
                    // header.
                    if (request[0] == "CONNECT")
                    {
                        host = request[1];
                        Write(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
                        var tls = new SslStream(stream);
                        tls.AuthenticateAsServer(Certificate);
                        stream = tls;
                        request = ReadLine(stream).Split(' ');
                        ReadHeaders(stream);
                        uri = new Uri("https://" + host.Split(':')[0] + request[1]);
                    }
                    else
                    {
                        uri = request[1].StartsWith("/") ? new Uri("http://" + host + request[1]) : new Uri(request[1]);
                    }
                    // Each connection carries one request, unlike a server that keeps connections
                    // alive: the answer says Connection: close and the client is closed once
                    // Respond returns.
                    Respond(stream, uri);
                    stream.Flush();
                }
                catch (IOException)
                {
                }
            }
        }

        private void Respond(Stream stream, Uri uri)
        {
            lock (requests)
                requests.Add(uri.ToString());
            var query = uri.Query.TrimStart('?').Split('&').Where(p => p.Contains('='))
                .GroupBy(p => p.Substring(0, p.IndexOf('=')))
                .ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First().Substring(g.Key.Length + 1)));
            string path = uri.AbsolutePath;
            if (uri.Host == "hq.sinajs.cn" && path.StartsWith("/list="))
            {
                Send(stream, 200, "text/html; charset=GBK", Gb2312.GetBytes(Quotes(path.Substring("/list=".Length).Split(','))));
                return;
            }
            switch (uri.Host + path)
            {
                case "stock1.sina.cn/prog/wapsite/stock/v2/search.php":
                    Search(stream, query.TryGetValue("keyword", out string keyword) ? keyword : "");
                    break;
                case "stock1.sina.cn/prog/wapsite/stock/item.php":
                    var stock = stocks.FirstOrDefault(s => query.TryGetValue("code", out string code) && s.Id == code);
                    if (stock.Id == null)
                        Send(stream, 404, "text/html", Encoding.UTF8.GetBytes("<html><body>Not found</body></html>"));
                    else
                        Send(stream, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(
                            "<html><body><a href=\"item.php?code=" + stock.Id + "\" title=\"" + stock.Name + "-" + stock.Id + "-行情\">" + stock.Name + "</a></body></html>"));
                    break;
                case "config.example/ads/adsconfig.xml":
                    Send(stream, 200, "text/xml; charset=utf-8", File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "adsconfig.xml")));
                    break;
                case "soma.adserver.example/oapi/reqAd.jsp":
                    Send(stream, 200, "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(SomaAd(query)));
                    break;
                case "soma.adserver.example/oapi/image.gif":
                    Send(stream, 200, "image/gif", Gif());
                    break;
                case "soma.adserver.example/oapi/beacon":
                    Send(stream, 200, "text/plain", new byte[0]);
                    break;
                default:
                    Send(stream, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                    break;
            }
        }

        /// <summary>Sina's quote lines, in request order; the price moves with the clock, in Beijing time.</summary>
        private string Quotes(string[] ids)
        {
            DateTime beijing = DateTime.UtcNow.AddHours(8);
            double seconds = beijing.TimeOfDay.TotalSeconds;
            var sb = new StringBuilder();
            foreach (string id in ids)
            {
                var stock = stocks.FirstOrDefault(s => s.Id == id);
                if (stock.Id == null)
                {
                    sb.Append("var hq_str_" + id + "=\"\";\n");
                    continue;
                }
                double y = stock.YesterdayClose;
                double phase = id.Sum(c => c) % 7;
                double current = y * (1 + 0.02 * Math.Sin(seconds / 60 + phase));
                double open = y * (1 + 0.02 * Math.Sin(phase));
                double volume = Math.Floor(seconds * 100 + phase * 1000);
                // Unlike a live quote, every figure is made from yesterday's close: high and low
                // are fixed at 2% above and below it, and the current price swings between them.
                // With a close of 10.00, the high is 10.20, the low 9.80, and the current price
                // stays from 9.80 to 10.20.
                var fields = new List<string> { stock.Name, F(open), F(y), F(current), F(y * 1.02), F(y * 0.98), F(current - 0.01), F(current + 0.01), F(volume), F(volume * current) };
                for (int i = 1; i <= 5; i++)
                    fields.AddRange(new[] { (100 * i).ToString(), F(current - 0.01 * i) });
                for (int i = 1; i <= 5; i++)
                    fields.AddRange(new[] { (100 * i).ToString(), F(current + 0.01 * i) });
                fields.Add(beijing.ToString("yyyy-MM-dd"));
                fields.Add(beijing.ToString("HH:mm:ss"));
                sb.Append("var hq_str_" + id + "=\"" + string.Join(",", fields) + "\";\n");
            }
            return sb.ToString();
        }

        private static string F(double value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>Stocks whose name or code holds the keyword: several are listed; exactly one redirects to its item page.</summary>
        private void Search(Stream stream, string keyword)
        {
            var found = stocks.Where(s => keyword.Length > 0 && (s.Name.Contains(keyword) || s.Id.Contains(keyword))).ToList();
            if (found.Count == 1)
            {
                Send(stream, 302, "text/html", new byte[0], "http://stock1.sina.cn/prog/wapsite/stock/item.php?code=" + found[0].Id);
                return;
            }
            var sb = new StringBuilder("<html><body><div>搜索结果</div>");
            foreach (var s in found)
                sb.Append("<div><a href=\"/prog/wapsite/stock/item.php?code=" + s.Id + "\">" + s.Name + "(" + s.Id.Substring(2) + ")</a></div>");
            sb.Append("</body></html>");
            Send(stream, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>The SOMA ad answer for the request's ad space: an image ad, a text ad when kws is "text",
        /// an image ad with no link when kws is "nolink" or with a missing image when it is "noimage",
        /// an error when pub or adspace is 0.</summary>
        private static string SomaAd(Dictionary<string, string> query)
        {
            string pub = query.TryGetValue("pub", out string p) ? p : "0";
            string adspace = query.TryGetValue("adspace", out string a) ? a : "0";
            if (pub == "0" || adspace == "0")
                return "<response><status>error</status><error><code>107</code><desc>Unknown publisher or ad space: pub=" + pub + ", adspace=" + adspace + "</desc></error></response>";
            bool text = query.TryGetValue("kws", out string kws) && kws == "text";
            string server = "http://soma.adserver.example";
            string space = "pub=" + pub + "&amp;adspace=" + adspace;
            string target = server + "/landing?" + space;
            string link = text ? target : server + "/oapi/" + (kws == "noimage" ? "missing" : "image") + ".gif?" + space + "&amp;width=" + query.GetValueOrDefault("width") + "&amp;height=" + query.GetValueOrDefault("height");
            return "<response><status>success</status><user><id>" + pub + "</id></user><ads>"
                + "<ad id=\"" + adspace + "\" type=\"" + (text ? "TXT" : "IMG") + "\"><log-id>" + pub + "-" + adspace + "</log-id>"
                + "<valid start=\"0\" end=\"0\" max=\"1\"/>"
                + (kws == "nolink" ? "" : "<link>" + link + "</link>")
                + "<action target=\"" + target + "\" type=\"LINK\" acc=\"1\"/>"
                + (text ? "<adtext>Ad for publisher " + pub + ", ad space " + adspace + "</adtext>" : "")
                + "<beacons><beacon>" + server + "/oapi/beacon?" + space + "</beacon></beacons></ad></ads></response>";
        }

        // A 1 x 1 GIF.
        private static byte[] Gif() => Convert.FromBase64String("R0lGODlhAQABAIAAAP///wAAACH5BAAAAAAALAAAAAABAAEAAAICRAEAOw==");

        private static void Send(Stream stream, int status, string contentType, byte[] body, string location = null)
        {
            string reason = status == 200 ? "OK" : status == 302 ? "Found" : "Not Found";
            Write(stream, "HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: " + contentType + "\r\nContent-Length: " + body.Length
                + (location == null ? "" : "\r\nLocation: " + location) + "\r\nConnection: close\r\n\r\n");
            stream.Write(body, 0, body.Length);
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>Reads the headers; returns the Host header.</summary>
        private static string ReadHeaders(Stream stream)
        {
            string host = null;
            for (string line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
            {
                if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                    host = line.Substring(5).Trim();
            }
            return host;
        }

        private static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r')
                    bytes.Add((byte)b);
            }
            if (b < 0 && bytes.Count == 0)
                throw new IOException("connection closed");
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
