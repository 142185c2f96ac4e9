// Stand-in: the small HTTP/1.1 server of an Ethernet-to-serial device's firmware. Plain
// TcpListeners and a thread per connection; persistent connections as HTTP/1.1 has them, closed
// by the client, after IdleSeconds, or by Stop. The program's CGI calls send
// "GET /x.cgi?... HTTP/1.1\r\n" and no blank line, so, like the device, it answers once the
// request line has come and nothing more arrives for a moment; such a connection is closed after
// the answer. Requests on different connections are answered in the order they came.
// Handlers are looked up by path; anything else is 404.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EDDeviceSim
{
    internal sealed class HttpRequest
    {
        private readonly Dictionary<string, string> _Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Method { get; set; } = "";
        public string Target { get; set; } = "";
        public string Path { get; set; } = "";
        public string Version { get; set; } = "";
        public IPEndPoint RemoteEndPoint { get; set; }
        public int LocalPort { get; set; }

        /// <summary>Query arguments, URL-decoded ('+' is a space); the first of a repeated name wins.</summary>
        public Dictionary<string, string> Query
        {
            get { return this._Query; }
        }

        public Dictionary<string, string> Headers
        {
            get { return this._Headers; }
        }

        /// <summary>The argument's value, or Default when it is absent.</summary>
        public string Arg(string Name, string Default)
        {
            string value;
            return this._Query.TryGetValue(Name, out value) ? value : Default;
        }

        public string Header(string Name)
        {
            string value;
            return this._Headers.TryGetValue(Name, out value) ? value : "";
        }
    }

    internal sealed class HttpResponse
    {
        public int Status { get; set; } = 200;
        public string ContentType { get; set; } = "text/html";
        public byte[] Body { get; set; } = new byte[0];

        /// <summary>Close the connection after this answer (e.g. a CGI that restarts the device).</summary>
        public bool Close { get; set; }

        public static HttpResponse Text(int Status, string ContentType, string Body)
        {
            HttpResponse response = new HttpResponse();
            response.Status = Status;
            response.ContentType = ContentType;
            response.Body = Encoding.UTF8.GetBytes(Body);
            return response;
        }

        public static HttpResponse Xml(string Body)
        {
            return Text(200, "text/xml", Body);
        }

        public static HttpResponse NotFound()
        {
            return Text(404, "text/html", "<html><body>404 Not Found</body></html>\n");
        }

        public string Reason
        {
            get
            {
                switch (this.Status)
                {
                    case 200: return "OK";
                    case 400: return "Bad Request";
                    case 403: return "Forbidden";
                    case 404: return "Not Found";
                    case 501: return "Not Implemented";
                    default: return "Error";
                }
            }
        }
    }

    internal delegate HttpResponse HttpHandler(HttpRequest Request);

    internal sealed class HttpServer
    {
        private const int HeaderQuietMilliseconds = 300;
        private const int RequestTimeoutMilliseconds = 5000;
        private const int IdleSeconds = 60;
        private const int MaxHeadBytes = 16384;

        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly IPAddress _BindAddress;
        private readonly int[] _Ports;
        private readonly Dictionary<string, HttpHandler> _Handlers = new Dictionary<string, HttpHandler>(StringComparer.OrdinalIgnoreCase);
        private readonly List<TcpListener> _Listeners = new List<TcpListener>();
        private readonly HashSet<Socket> _Connections = new HashSet<Socket>();
        private readonly Dictionary<Socket, long> _Arrivals = new Dictionary<Socket, long>();
        private readonly object _Sync = new object();
        private long _NextArrival;

        public HttpServer(IPAddress BindAddress, params int[] Ports)
        {
            this._BindAddress = BindAddress;
            this._Ports = Ports;
        }

        public bool IsRunning
        {
            get
            {
                lock (this._Sync)
                {
                    return this._Listeners.Count > 0;
                }
            }
        }

        /// <summary>Serves Path ("/devinfo.xml", "/restart.cgi") with Handler on every port.</summary>
        public void Map(string Path, HttpHandler Handler)
        {
            lock (this._Sync)
            {
                this._Handlers[Path] = Handler;
            }
        }

        /// <summary>Starts listening on every port (no-op when already running).</summary>
        public void Start()
        {
            lock (this._Sync)
            {
                if (this._Listeners.Count > 0)
                {
                    return;
                }
                foreach (int port in this._Ports)
                {
                    if (this._Listeners.Exists(l => ((IPEndPoint)l.LocalEndpoint).Port == port))
                    {
                        continue;
                    }
                    TcpListener listener = new TcpListener(this._BindAddress, port);
                    listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    listener.Start(32);
                    this._Listeners.Add(listener);
                    Thread thread = new Thread(this.AcceptLoop);
                    thread.IsBackground = true;
                    thread.Name = "http " + port.ToString(CultureInfo.InvariantCulture);
                    thread.Start(listener);
                }
            }
        }

        /// <summary>Stops listening and drops every open connection, as a device going away does.</summary>
        public void Stop()
        {
            lock (this._Sync)
            {
                foreach (TcpListener listener in this._Listeners)
                {
                    listener.Stop();
                }
                this._Listeners.Clear();
                foreach (Socket connection in this._Connections)
                {
                    connection.Close();
                }
                this._Connections.Clear();
            }
        }

        /// <summary>
        /// Accepts under the lock, so a connection is always either waiting in the listener or
        /// known in _Connections (see WaitForEarlierRequests).
        /// </summary>
        private void AcceptLoop(object State)
        {
            TcpListener listener = (TcpListener)State;
            while (true)
            {
                try
                {
                    listener.Server.Poll(500000, SelectMode.SelectRead);
                    lock (this._Sync)
                    {
                        if (!this._Listeners.Contains(listener))
                        {
                            return;
                        }
                        this.AcceptPending(listener);
                    }
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private void AcceptPending(TcpListener Listener)
        {
            while (Listener.Pending())
            {
                Socket client = Listener.AcceptSocket();
                this._Connections.Add(client);
                Thread thread = new Thread(this.Serve);
                thread.IsBackground = true;
                thread.Name = "http connection";
                thread.Start(client);
            }
        }

        /// <summary>Answers the requests of one connection until it is to be closed.</summary>
        private void Serve(object State)
        {
            Socket client = (Socket)State;
            StringBuilder pending = new StringBuilder();
            try
            {
                client.SendTimeout = RequestTimeoutMilliseconds;
                IPEndPoint remote = (IPEndPoint)client.RemoteEndPoint;
                int localPort = ((IPEndPoint)client.LocalEndPoint).Port;
                bool first = true;
                while (true)
                {
                    bool complete;
                    string head = this.ReadHead(client, pending, first ? RequestTimeoutMilliseconds : IdleSeconds * 1000, out complete);
                    first = false;
                    if (head == null)
                    {
                        break;
                    }
                    HttpRequest request = new HttpRequest();
                    request.RemoteEndPoint = remote;
                    request.LocalPort = localPort;
                    this.WaitForEarlierRequests(client);
                    HttpResponse response = this.Answer(head, request);

                    string connection = request.Header("Connection").ToLowerInvariant();
                    bool keepAlive = complete && !response.Close && request.Method == "GET" &&
                                     ((request.Version == "HTTP/1.1" && connection != "close") ||
                                      (request.Version == "HTTP/1.0" && connection == "keep-alive"));
                    this.Send(client, request, response, keepAlive);
                    lock (this._Sync)
                    {
                        this._Arrivals.Remove(client);
                    }
                    if (!keepAlive)
                    {
                        client.Shutdown(SocketShutdown.Send);
                        Drain(client);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                if (!(e is SocketException || e is ObjectDisposedException))
                {
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff} http error: {1}", DateTime.Now, e));
                }
            }
            finally
            {
                lock (this._Sync)
                {
                    this._Connections.Remove(client);
                    this._Arrivals.Remove(client);
                }
                client.Close();
            }
        }

        private HttpResponse Answer(string Head, HttpRequest Request)
        {
            if (!ParseHead(Head, Request))
            {
                return HttpResponse.Text(400, "text/html", "<html><body>400 Bad Request</body></html>\n");
            }
            if (Request.Method != "GET" && Request.Method != "HEAD")
            {
                return HttpResponse.Text(501, "text/html", "<html><body>501 Not Implemented</body></html>\n");
            }
            HttpHandler handler;
            lock (this._Sync)
            {
                this._Handlers.TryGetValue(Request.Path, out handler);
            }
            return (handler != null ? handler(Request) : null) ?? HttpResponse.NotFound();
        }

        private void Send(Socket Client, HttpRequest Request, HttpResponse Response, bool KeepAlive)
        {
            string header = "HTTP/1.1 " + Response.Status.ToString(CultureInfo.InvariantCulture) + " " + Response.Reason + "\r\n" +
                            "Server: EDDeviceSim\r\n" +
                            "Content-Type: " + Response.ContentType + "\r\n" +
                            "Content-Length: " + Response.Body.Length.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                            "Cache-Control: no-cache\r\n" +
                            (KeepAlive ? "Keep-Alive: timeout=" + IdleSeconds.ToString(CultureInfo.InvariantCulture) + "\r\n" : "Connection: close\r\n") +
                            "\r\n";
            byte[] headerBytes = Encoding.ASCII.GetBytes(header);
            byte[] all = new byte[headerBytes.Length + (Request.Method == "HEAD" ? 0 : Response.Body.Length)];
            Buffer.BlockCopy(headerBytes, 0, all, 0, headerBytes.Length);
            Buffer.BlockCopy(Response.Body, 0, all, headerBytes.Length, all.Length - headerBytes.Length);
            Client.Send(all);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff} http {1} -> :{2} {3} {4} {5} {6}{7}",
                DateTime.Now, Request.RemoteEndPoint, Request.LocalPort, Request.Method, Request.Target, Response.Status,
                Response.Body.Length, KeepAlive ? "" : " close"));
        }

        /// <summary>
        /// The device answers its requests one at a time in the order they came. When a request is
        /// first seen, the requests that are already waiting (unread on another connection, or on
        /// a connection not accepted yet) are numbered before it.
        /// </summary>
        private void NoteArrival(Socket Client)
        {
            lock (this._Sync)
            {
                if (this._Arrivals.ContainsKey(Client))
                {
                    return;
                }
                foreach (TcpListener listener in this._Listeners)
                {
                    this.AcceptPending(listener);
                }
                foreach (Socket other in this._Connections)
                {
                    if (other != Client && !this._Arrivals.ContainsKey(other) && IsReadable(other))
                    {
                        this._Arrivals[other] = ++this._NextArrival;
                    }
                }
                this._Arrivals[Client] = ++this._NextArrival;
            }
        }

        /// <summary>
        /// Waits until the requests numbered before this one are answered. The program relies on
        /// the order: it sends a CGI and at once reloads description.xml on another connection.
        /// </summary>
        private void WaitForEarlierRequests(Socket Client)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(RequestTimeoutMilliseconds);
            while (DateTime.UtcNow < until)
            {
                bool earlier = false;
                lock (this._Sync)
                {
                    long own;
                    this._Arrivals.TryGetValue(Client, out own);
                    foreach (long arrival in this._Arrivals.Values)
                    {
                        earlier |= arrival < own;
                    }
                }
                if (!earlier)
                {
                    return;
                }
                Thread.Sleep(1);
            }
        }

        private static bool IsReadable(Socket Connection)
        {
            try
            {
                return Connection.Poll(0, SelectMode.SelectRead);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the next request head from Pending and the socket: up to the blank line
        /// (Complete), or the request line alone when nothing more comes for a moment. Null when
        /// the connection ends or stays silent for FirstByteTimeout ms before any byte.
        /// </summary>
        private string ReadHead(Socket Client, StringBuilder Pending, int FirstByteTimeout, out bool Complete)
        {
            Complete = false;
            byte[] buffer = new byte[4096];
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(FirstByteTimeout);
            while (true)
            {
                string sofar = Pending.ToString().TrimStart('\r', '\n');
                if (sofar.Length > 0)
                {
                    this.NoteArrival(Client);
                }
                int end = sofar.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                int endLength = 4;
                int bare = sofar.IndexOf("\n\n", StringComparison.Ordinal);
                if (bare >= 0 && (end < 0 || bare < end))
                {
                    end = bare;
                    endLength = 2;
                }
                if (end >= 0 || sofar.Length > MaxHeadBytes)
                {
                    Complete = (end >= 0);
                    int length = (end >= 0 ? end + endLength : sofar.Length);
                    Pending.Clear().Append(sofar.Substring(length));
                    return sofar.Substring(0, length);
                }
                bool haveLine = sofar.Contains("\n");
                if (sofar.Length > 0 && deadline > DateTime.UtcNow.AddMilliseconds(RequestTimeoutMilliseconds))
                {
                    deadline = DateTime.UtcNow.AddMilliseconds(RequestTimeoutMilliseconds);
                }
                int waitMs = haveLine ? HeaderQuietMilliseconds : (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
                int count = 0;
                if (Client.Poll(waitMs * 1000, SelectMode.SelectRead))
                {
                    count = Client.Receive(buffer);
                }
                else if (!haveLine && DateTime.UtcNow < deadline)
                {
                    continue;
                }
                if (count == 0)
                {
                    Pending.Clear();
                    return haveLine ? sofar : null;
                }
                Pending.Clear().Append(sofar).Append(Latin1.GetString(buffer, 0, count));
            }
        }

        /// <summary>
        /// Reads what the client still sends until it closes (at most two seconds), so that
        /// closing with unread bytes does not reset the connection before the answer is read.
        /// </summary>
        private static void Drain(Socket Client)
        {
            byte[] buffer = new byte[1024];
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(2000);
            while (DateTime.UtcNow < deadline && Client.Poll(200000, SelectMode.SelectRead))
            {
                if (Client.Receive(buffer) == 0)
                {
                    return;
                }
            }
        }

        private static bool ParseHead(string Head, HttpRequest Request)
        {
            string[] lines = Head.Replace("\r\n", "\n").Split('\n');
            string[] parts = lines[0].Split(' ');
            if (parts.Length < 2 || parts[0].Length == 0 || !parts[1].StartsWith("/"))
            {
                return false;
            }
            Request.Method = parts[0].ToUpperInvariant();
            Request.Target = parts[1];
            Request.Version = (parts.Length > 2 ? parts[2].Trim().ToUpperInvariant() : "HTTP/1.0");
            int question = parts[1].IndexOf('?');
            Request.Path = Decode(question < 0 ? parts[1] : parts[1].Substring(0, question));
            if (question >= 0)
            {
                foreach (string pair in parts[1].Substring(question + 1).Split('&'))
                {
                    if (pair.Length == 0)
                    {
                        continue;
                    }
                    int equals = pair.IndexOf('=');
                    string name = Decode(equals < 0 ? pair : pair.Substring(0, equals));
                    string value = (equals < 0 ? "" : Decode(pair.Substring(equals + 1)));
                    if (!Request.Query.ContainsKey(name))
                    {
                        Request.Query[name] = value;
                    }
                }
            }
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    Request.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }
            return true;
        }

        private static string Decode(string Text)
        {
            try
            {
                return Uri.UnescapeDataString(Text.Replace('+', ' '));
            }
            catch (Exception)
            {
                return Text;
            }
        }
    }
}
