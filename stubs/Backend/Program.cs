// Stand-in for the fee-management backend and WhatsApp Web, so that every job of the service runs on this machine.
// Not the real servers: the hub WhatsAppNotificationHub over classic SignalR 2 (serverSentEvents transport only),
// the scheduled-notification and update endpoints, and WhatsApp Web's send page.
// Usage: Backend.exe [prefix] [--token T] [--offer VERSION ZIP]   (prefix defaults to http://localhost:5080/)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public class Program
    {
        private const string Hub = "WhatsAppNotificationHub";
        private const string Api = "/api/notification-service/";

        private class Connection
        {
            public string Id, ClientId;
            public bool Registered, Leader;
            public HttpListenerResponse Stream;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _prefix, _token, _version, _zip;
        private readonly Dictionary<string, Connection> _connections = new Dictionary<string, Connection>();
        private readonly List<JObject> _scheduled = new List<JObject>();
        private readonly List<object> _sent = new List<object>();

        public static void Main(string[] args)
        {
            Start(args);
            Thread.Sleep(Timeout.Infinite);
        }

        public static Program Start(params string[] args)
        {
            var program = new Program(args);
            program._listener.Prefixes.Add(program._prefix);
            program._listener.Start();
            new Thread(program.Listen) { IsBackground = true }.Start();
            Console.WriteLine($"Backend stand-in listening on {program._prefix}");
            return program;
        }

        private Program(string[] args)
        {
            string Option(string name, int offset = 1)
            {
                int i = Array.IndexOf(args, name);
                return i >= 0 ? args[i + offset] : null;
            }

            _prefix = args.FirstOrDefault(a => a.StartsWith("http")) ?? "http://localhost:5080/";
            _token = Option("--token");
            _version = Option("--offer");
            _zip = Option("--offer", 2);
        }

        public void Stop()
        {
            _listener.Close();
            List<Connection> all;
            lock (_connections)
                all = _connections.Values.ToList();
            all.ForEach(Drop);
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                try
                {
                    var ctx = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
                catch (Exception) { }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath;
            var query = ctx.Request.QueryString;
            var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            try
            {
                switch (path)
                {
                    case "/signalr/negotiate":
                        var id = Guid.NewGuid().ToString();
                        // Real SignalR 2 sets TryWebSockets from the server's WebSocket support
                        // and issues a protected ConnectionToken that differs from the
                        // ConnectionId. This stub always reports false and hands out the bare id
                        // as the token, which the other routes then use directly as the dictionary
                        // key.
                        Reply(ctx, JsonConvert.SerializeObject(new
                        {
                            Url = "/signalr", ConnectionToken = id, ConnectionId = id, KeepAliveTimeout = 20.0,
                            DisconnectTimeout = 30.0, ConnectionTimeout = 110.0, TryWebSockets = false,
                            ProtocolVersion = "2.1", TransportConnectTimeout = 5.0, LongPollDelay = 0.0
                        }));
                        break;
                    case "/signalr/connect":
                    case "/signalr/reconnect":
                        Stream(ctx, query["connectionToken"]);
                        break;
                    case "/signalr/start":
                        Reply(ctx, "{\"Response\":\"started\"}");
                        break;
                    case "/signalr/abort":
                        lock (_connections)
                            if (_connections.TryGetValue(query["connectionToken"] ?? "", out var aborted))
                                Drop(aborted);
                        Reply(ctx, "");
                        break;
                    case "/signalr/send":
                        Reply(ctx, Invoke(query["connectionToken"], JObject.Parse(Form(body)["data"])));
                        break;
                    case "/notify":
                        var job = JObject.Parse(body);
                        List<Connection> registered;
                        lock (_connections)
                            registered = _connections.Values.Where(c => c.Registered).ToList();
                        Reply(ctx, registered.Count(c => Push(c, "Notify", job)).ToString());
                        break;
                    case "/scheduled":
                        lock (_scheduled)
                            _scheduled.Add(JObject.Parse(body));
                        Reply(ctx, "stored");
                        break;
                    case Api + "scheduled":
                        lock (_scheduled)
                            Reply(ctx, JsonConvert.SerializeObject(_scheduled.Where(j =>
                                (string)j["ClientId"] == query["clientId"] && (string)j["NotificationType"] == query["notificationType"])));
                        break;
                    case Api + "check-update":
                        Reply(ctx, _version == null || _version == query["currentVersion"]
                            ? "{\"hasUpdate\":false}"
                            : JsonConvert.SerializeObject(new
                            {
                                hasUpdate = true, newVersion = _version, downloadUrl = _prefix.TrimEnd('/') + Api + "download",
                                changeLog = $"Version {_version} offered by the backend stand-in", fileSize = new FileInfo(_zip).Length
                            }));
                        break;
                    case Api + "download":
                        Reply(ctx, File.ReadAllBytes(_zip), "application/zip");
                        break;
                    case "/send":
                        WhatsApp(ctx, ctx.Request.HttpMethod == "POST" ? Form(body) : query.AllKeys.ToDictionary(k => k, k => query[k]));
                        break;
                    case "/sent":
                        lock (_sent)
                            Reply(ctx, JsonConvert.SerializeObject(_sent));
                        break;
                    default:
                        ctx.Response.StatusCode = 404;
                        Reply(ctx, "not found");
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{path}: {ex.Message}");
                try { ctx.Response.StatusCode = 500; Reply(ctx, ex.Message); } catch { }
            }
        }

        // ------------------------------------------------------------ SignalR hub

        private void Stream(HttpListenerContext ctx, string token)
        {
            Connection conn;
            lock (_connections)
            {
                // A reconnect with a token this process never issued is adopted (the stand-in was restarted)
                if (!_connections.TryGetValue(token, out conn))
                    _connections[token] = conn = new Connection { Id = token };
                conn.Stream = ctx.Response;
            }
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.SendChunked = true;
            if (!Write(conn, "initialized") || !Write(conn, "{\"C\":\"" + Guid.NewGuid() + "\",\"S\":1,\"M\":[]}"))
                return;
            do Thread.Sleep(10000);
            while (Write(conn, "{}"));
        }

        private string Invoke(string token, JObject call)
        {
            Connection conn;
            lock (_connections)
                _connections.TryGetValue(token ?? "", out conn);
            var reply = new JObject { ["I"] = call["I"] };
            var args = (JArray)call["A"];
            switch ((string)call["M"])
            {
                case "Register" when conn == null || (string)args[1] != _token:
                    reply["E"] = "Register refused: unknown connection or invalid token";
                    break;
                case "Register":
                    lock (_connections)
                    {
                        conn.ClientId = (string)args[0];
                        conn.Leader = !_connections.Values.Any(c => c.Leader && c.ClientId == conn.ClientId);
                        conn.Registered = true;
                    }
                    Console.WriteLine($"Registered {conn.ClientId} ({conn.Id}), leader: {conn.Leader}");
                    Push(conn, "onRegistered", new JObject { ["isLeader"] = conn.Leader });
                    break;
                case "Ping":
                    break;
                default:
                    reply["E"] = $"Unknown hub method {call["M"]}";
                    break;
            }
            return reply.ToString(Formatting.None);
        }

        private bool Push(Connection conn, string method, params JToken[] args)
        {
            var message = new JObject { ["H"] = Hub, ["M"] = method, ["A"] = new JArray(args) };
            return Write(conn, new JObject { ["C"] = Guid.NewGuid().ToString(), ["M"] = new JArray(message) }.ToString(Formatting.None));
        }

        private bool Write(Connection conn, string data)
        {
            lock (conn)
            {
                try
                {
                    var bytes = Encoding.UTF8.GetBytes("data: " + data + "\n\n");
                    conn.Stream.OutputStream.Write(bytes, 0, bytes.Length);
                    conn.Stream.OutputStream.Flush();
                    return true;
                }
                catch (Exception)
                {
                    Drop(conn);
                    return false;
                }
            }
        }

        private void Drop(Connection conn)
        {
            Connection next = null;
            lock (_connections)
            {
                if (!_connections.Remove(conn.Id))
                    return;
                if (conn.Leader)
                {
                    next = _connections.Values.FirstOrDefault(c => c.Registered && c.ClientId == conn.ClientId);
                    if (next != null)
                        next.Leader = true;
                }
            }
            try { conn.Stream.Abort(); } catch { }
            Console.WriteLine($"Connection {conn.Id} dropped");
            if (next != null)
                Push(next, "onLeaderPromoted");
        }

        // ------------------------------------------------------------ WhatsApp Web

        private void WhatsApp(HttpListenerContext ctx, Dictionary<string, string> form)
        {
            form.TryGetValue("phone", out var phone);
            form.TryGetValue("text", out var text);
            string page;
            // WhatsApp Web shows a chat only after the browser has been paired with a phone by QR
            // code. This stub needs no session: it serves a plain form on GET and records any POST
            // whose phone contains a digit as sent.
            if (!(phone ?? "").Any(char.IsDigit))
                page = "<p>Phone number shared via url is invalid.</p>";
            else if (ctx.Request.HttpMethod == "POST")
            {
                lock (_sent)
                    _sent.Add(new { phone, text });
                Console.WriteLine($"WhatsApp message to {phone}: {text}");
                page = $"<p>Sent to {WebUtility.HtmlEncode(phone)}: {WebUtility.HtmlEncode(text)}</p>";
            }
            else
                page = $"<form method=\"post\" action=\"/send\"><input type=\"hidden\" name=\"phone\" value=\"{WebUtility.HtmlEncode(phone)}\">" +
                       $"<textarea name=\"text\">{WebUtility.HtmlEncode(text)}</textarea><button aria-label=\"Send\">Send</button></form>";
            Reply(ctx, "<html><body>" + page + "</body></html>", "text/html; charset=utf-8");
        }

        // ------------------------------------------------------------ HTTP

        private static Dictionary<string, string> Form(string body)
        {
            return body.Split('&').Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => WebUtility.UrlDecode(p.Length > 1 ? p[1] : ""));
        }

        private static void Reply(HttpListenerContext ctx, string text, string contentType = "application/json")
        {
            Reply(ctx, Encoding.UTF8.GetBytes(text), contentType);
        }

        private static void Reply(HttpListenerContext ctx, byte[] bytes, string contentType)
        {
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
