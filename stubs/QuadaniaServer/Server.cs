// Stand-in for the vendor's management server, for local runs and tests: it answers the
// REST calls of the client repositories from a JSON data file, logs every request and
// serves a folder as the HTTP/WebDAV distribution point.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuadaniaServer
{
    /// <summary>
    /// HttpListener on http://127.0.0.1:port/. Requests under /dp/ are served from the
    /// distribution-point folder (GET with Range, PROPFIND); any other request is a method
    /// call named by the last path segment, answered from the answers file (re-read on every
    /// request) or 404 when the file does not name it.
    /// </summary>
    public class Server : IDisposable
    {
        private readonly string _answersFile;
        private readonly string _logFile;
        private readonly string _dpFolder;
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _logLock = new object();
        private Thread _thread;

        public Server(int port, string answersFile, string logFile, string dpFolder = null)
        {
            Port = port;
            _answersFile = answersFile;
            _logFile = logFile;
            _dpFolder = string.IsNullOrEmpty(dpFolder) ? null : Path.GetFullPath(dpFolder).TrimEnd(Path.DirectorySeparatorChar);
            _listener.Prefixes.Add(BaseAddress);
        }

        public int Port { get; private set; }

        public string BaseAddress
        {
            get { return string.Format("http://127.0.0.1:{0}/", Port); }
        }

        /// <summary>A TCP port that is free on 127.0.0.1 right now.</summary>
        public static int FreePort()
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Listen) { IsBackground = true, Name = "QuadaniaServer" };
            _thread.Start();
        }

        public void Stop()
        {
            if (_listener.IsListening)
            {
                _listener.Stop();
            }
        }

        public void Dispose()
        {
            Stop();
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
                catch (Exception)
                {
                    // Stop() ends GetContext with an exception.
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                var path = request.Url.AbsolutePath;
                var isDp = _dpFolder != null && (path + "/").StartsWith("/dp/", StringComparison.Ordinal);
                var method = isDp ? null : Uri.UnescapeDataString(path.TrimEnd('/').Substring(path.TrimEnd('/').LastIndexOf('/') + 1));
                Log(request, path, method, body);

                if (isDp)
                {
                    ServeDistributionPoint(request, response, Uri.UnescapeDataString(path.Length > 4 ? path.Substring(4) : ""));
                }
                else
                {
                    Answer(response, method);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Request failed: " + ex);
                try
                {
                    response.StatusCode = 500;
                }
                catch (Exception)
                {
                    // Headers already sent.
                }
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                    // The client went away.
                }
            }
        }

        private void Answer(HttpListenerResponse response, string method)
        {
            JObject answers;
            using (var stream = new FileStream(_answersFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                answers = JObject.Parse(reader.ReadToEnd());
            }

            JToken answer;
            if (!answers.TryGetValue(method, out answer))
            {
                response.StatusCode = 404;
                return;
            }

            WriteBytes(response, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(answer.ToString(Formatting.None)));
        }

        private void ServeDistributionPoint(HttpListenerRequest request, HttpListenerResponse response, string relative)
        {
            var local = Path.GetFullPath(Path.Combine(_dpFolder, relative.TrimStart('/'))).TrimEnd(Path.DirectorySeparatorChar);
            if (!(local + Path.DirectorySeparatorChar).StartsWith(_dpFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                response.StatusCode = 403;
                return;
            }

            if (request.HttpMethod == "PROPFIND")
            {
                if (!Directory.Exists(local) && !File.Exists(local))
                {
                    response.StatusCode = 404;
                    return;
                }

                var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<D:multistatus xmlns:D=\"DAV:\">\n");
                AppendEntry(xml, request, local);
                if (Directory.Exists(local))
                {
                    foreach (var entry in Directory.GetFileSystemEntries(local, "*", SearchOption.AllDirectories))
                    {
                        AppendEntry(xml, request, entry);
                    }
                }

                xml.Append("</D:multistatus>\n");
                WriteBytes(response, 207, "application/xml; charset=utf-8", Encoding.UTF8.GetBytes(xml.ToString()));
                return;
            }

            if (!File.Exists(local))
            {
                response.StatusCode = 404;
                return;
            }

            var bytes = File.ReadAllBytes(local);
            var start = 0L;
            var range = request.Headers["Range"];
            if (range != null && range.StartsWith("bytes=", StringComparison.Ordinal) && range.IndexOf(',') < 0)
            {
                var parts = range.Substring(6).Split('-');
                if (parts.Length == 2 && long.TryParse(parts[0], out start) && parts[1] == "")
                {
                    if (start >= bytes.Length)
                    {
                        response.AddHeader("Content-Range", "bytes */" + bytes.Length);
                        response.StatusCode = 416;
                        return;
                    }

                    var rest = new byte[bytes.Length - start];
                    Array.Copy(bytes, start, rest, 0, rest.Length);
                    response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", start, bytes.Length - 1, bytes.Length));
                    WriteBytes(response, 206, "application/octet-stream", rest);
                    return;
                }
            }

            WriteBytes(response, 200, "application/octet-stream", bytes);
        }

        /// <summary>One WebDAV response element; folder hrefs end in "/".</summary>
        private void AppendEntry(StringBuilder xml, HttpListenerRequest request, string local)
        {
            var isFolder = Directory.Exists(local);
            var relative = local.Length > _dpFolder.Length ? local.Substring(_dpFolder.Length + 1) : "";
            var href = new StringBuilder("http://" + request.Url.Authority + "/dp/");
            foreach (var segment in relative.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
            {
                href.Append(Uri.EscapeDataString(segment)).Append('/');
            }

            if (!isFolder && relative.Length > 0)
            {
                href.Length--;
            }

            xml.Append("<D:response><D:href>").Append(SecurityElement.Escape(href.ToString())).Append("</D:href>");
            xml.Append("<D:propstat><D:prop><D:displayname>").Append(SecurityElement.Escape(Path.GetFileName(local))).Append("</D:displayname>");
            xml.Append(isFolder
                ? "<D:resourcetype><D:collection/></D:resourcetype>"
                : "<D:resourcetype/><D:getcontentlength>" + new FileInfo(local).Length + "</D:getcontentlength>");
            xml.Append("</D:prop><D:status>HTTP/1.1 200 OK</D:status></D:propstat></D:response>\n");
        }

        private static void WriteBytes(HttpListenerResponse response, int status, string contentType, byte[] bytes)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>Prints the request and appends it as one JSON line to the log file.</summary>
        private void Log(HttpListenerRequest request, string path, string method, string body)
        {
            var query = new JObject();
            foreach (string key in request.QueryString.AllKeys)
            {
                query[key ?? ""] = request.QueryString[key];
            }

            var headers = new JObject();
            foreach (string key in request.Headers.AllKeys)
            {
                headers[key] = request.Headers[key];
            }

            var entry = new JObject
            {
                ["time"] = DateTime.UtcNow.ToString("o"),
                ["httpMethod"] = request.HttpMethod,
                ["path"] = path,
                ["method"] = method,
                ["query"] = query,
                ["computerId"] = request.Headers["ComputerId"],
                ["uuId"] = request.Headers["UuId"],
                ["headers"] = headers,
                ["body"] = body
            };
            var line = entry.ToString(Formatting.None);

            lock (_logLock)
            {
                Console.WriteLine(line);
                File.AppendAllText(_logFile, line + "\n");
            }
        }
    }
}
