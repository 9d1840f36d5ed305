// Stand-in for the hotel's Logus PMS server: the four calls that Get.Front.Logus makes, served on
// 127.0.0.1 from a JSON data file of accounts and guests (key cards, folios, reservations).
// Tokens live in memory, so a restarted server makes the plugin sign in again. A wrong login gets
// 400, or the status given as "WrongLoginStatus" in the data file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs.Logus
{
    public sealed class LogusServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JsonNode _data;
        private readonly HashSet<string> _tokens = new HashSet<string>();

        public LogusServer(int port, string dataJson)
        {
            _data = JsonNode.Parse(dataJson);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Task.Run(Serve);
        }

        public static void Main(string[] args)
        {
            var port = int.Parse(args[0]);
            var dataPath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.json");
            using (new LogusServer(port, File.ReadAllText(dataPath)))
            {
                Console.WriteLine($"Logus stand-in on http://127.0.0.1:{port}/ with {dataPath}; Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                {
                    return;
                }

                var (status, body) = Answer(context.Request);
                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} -> {status}");
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private (int status, string body) Answer(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var query = request.QueryString;
            if (path.Equals("/api/Account", StringComparison.OrdinalIgnoreCase))
            {
                var account = _data["Accounts"].AsArray().FirstOrDefault(a =>
                    (string)a["UserName"] == query["userName"] && (string)a["Password"] == query["password"]);
                if (account == null)
                    return ((int?)_data["WrongLoginStatus"] ?? 400, "\"Wrong user name or password.\"");
                var token = Guid.NewGuid().ToString("N");
                lock (_tokens)
                    _tokens.Add(token);
                return (200, new JsonObject { ["Token"] = token }.ToJsonString());
            }

            lock (_tokens)
            {
                if (!_tokens.Contains(request.Headers["Authorization"] ?? string.Empty))
                    return (401, string.Empty);
            }

            if (path.Equals("/api/Account/PingAuth", StringComparison.OrdinalIgnoreCase))
                return (200, string.Empty);

            if (path.Equals("/api/Post/Search", StringComparison.OrdinalIgnoreCase))
            {
                var guest = _data["Guests"].AsArray().FirstOrDefault(g =>
                    g["KeyCards"].AsArray().Any(c => (string)c == query["request.query"]));
                if (guest == null)
                    return (404, string.Empty);
                var found = guest["Folios"].AsArray().Select(f => (JsonNode)new JsonObject { ["FolioNo"] = (string)f["FolioNo"] });
                return (200, new JsonObject { ["Folios"] = new JsonArray(found.ToArray()) }.ToJsonString());
            }

            const string reservation = "/api/Reservation/";
            if (path.StartsWith(reservation, StringComparison.OrdinalIgnoreCase))
            {
                var folioNo = Uri.UnescapeDataString(path.Substring(reservation.Length));
                var folio = _data["Guests"].AsArray().SelectMany(g => g["Folios"].AsArray()).FirstOrDefault(f => (string)f["FolioNo"] == folioNo);
                return folio?["Reservation"] == null ? (404, string.Empty) : (200, folio["Reservation"].ToJsonString());
            }

            return (404, string.Empty);
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
