// Stand-in for the Ixrivex HTTP API service: one application, its users and their approval
// requests, kept in memory, on an HttpListener bound to 127.0.0.1. It answers the paths that the
// SDK calls, plus the phone's answer: POST .../auth_request/{uuid}/answer?response_type=...
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace IxrivexApi
{
    public class IxrivexApiService
    {
        private const int DefaultTtlSeconds = 60;

        private readonly string accessId;
        private readonly string displayName;
        private readonly HashSet<string> users;
        private readonly Dictionary<string, AuthRequest> requests = new Dictionary<string, AuthRequest>();
        private readonly HttpListener listener = new HttpListener();

        public IxrivexApiService(int port, string accessId, string displayName, IEnumerable<string> users)
        {
            this.accessId = accessId;
            this.displayName = displayName;
            this.users = new HashSet<string>(users);
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        /// <summary>Where the line of each new request goes, so that whoever runs this can answer it.</summary>
        public TextWriter Log { get; set; } = Console.Out;

        public static void Main(string[] args)
        {
            if (args.Length < 3) {
                Console.WriteLine("usage: IxrivexApi.exe PORT ACCESS_ID DISPLAY_NAME [USERNAME ...]");
                return;
            }
            var users = new List<string>(args).GetRange(3, args.Length - 3);
            var service = new IxrivexApiService(int.Parse(args[0]), args[1], args[2], users);
            service.Start();
            Console.WriteLine("Ixrivex API stand-in on http://127.0.0.1:{0}/, application {1}, users: {2}",
                args[0], args[1], string.Join(", ", users));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() => {
                while (listener.IsListening) {
                    HttpListenerContext ctx;
                    try {
                        ctx = listener.GetContext();
                    } catch (Exception) {
                        return;
                    }
                    try {
                        Handle(ctx);
                    } catch (Exception e) {
                        // A request that HttpListener has already answered itself, such as a POST
                        // without Content-Length
                        Log.WriteLine("request not answered: " + e.Message);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext ctx)
        {
            int status = 200;
            object body;
            try {
                body = Route(ctx.Request, ref status);
            } catch (Exception e) {
                status = 500;
                body = new { error = e.Message };
            }
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private object Route(HttpListenerRequest req, ref int status)
        {
            string[] p = req.Url.AbsolutePath.Trim('/').Split('/');
            var query = req.QueryString;
            bool get = req.HttpMethod == "GET", post = req.HttpMethod == "POST";

            if (get && p.Length == 1 && p[0] == "health") {
                return new Dictionary<string, string> { { "status", "ok" }, { "time", DateTime.UtcNow.ToString("o") } };
            }
            if (p.Length < 3 || p[0] != "v2" || p[1] != "application" || p[2] != accessId) {
                return NotFound(ref status);
            }
            if (get && p.Length == 3) {
                return new { access_id = accessId, display_name = displayName, logo_uri = (string)null };
            }
            if (post && p.Length == 6 && p[3] == "application_user" && p[5] == "auth_request") {
                string user = Uri.UnescapeDataString(p[4]);
                if (!users.Contains(user)) {
                    return NotFound(ref status);
                }
                int ttl;
                var request = new AuthRequest {
                    uuid = Guid.NewGuid().ToString(),
                    username = user,
                    action = query["action"],
                    description = query["description"],
                    fingerprint = query["fingerprint"],
                    ttl_seconds = int.TryParse(query["ttl_seconds"], out ttl) ? ttl : DefaultTtlSeconds,
                    created = DateTime.UtcNow
                };
                lock (requests) {
                    requests[request.uuid] = request;
                }
                Log.WriteLine("auth request {0} for {1}: {2} / {3}", request.uuid, user, request.action, request.description);
                return request;
            }
            if (p.Length < 5 || p[3] != "auth_request") {
                return NotFound(ref status);
            }
            lock (requests) {
                AuthRequest request;
                if (!requests.TryGetValue(p[4], out request)) {
                    return NotFound(ref status);
                }
                request.expired = request.response_type == null && DateTime.UtcNow > request.created.AddSeconds(request.ttl_seconds);
                if (get && p.Length == 5) {
                    return request;
                }
                if (post && p.Length == 6 && p[5] == "answer") {
                    string answer = query["response_type"];
                    if (string.IsNullOrEmpty(answer)) {
                        status = 400;
                        return new { error = "response_type is required" };
                    }
                    if (request.expired || request.response_type != null) {
                        status = 409;
                        return new { error = "auth request is expired or already answered" };
                    }
                    request.response_type = answer;
                    request.response_payload_type = "text/plain";
                    request.response_payload_base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(answer + " " + request.uuid));
                    return request;
                }
            }
            return NotFound(ref status);
        }

        private static object NotFound(ref int status)
        {
            status = 404;
            return new { error = "not found" };
        }

        private class AuthRequest
        {
            public string uuid;
            public string username;
            public string action;
            public string description;
            public string fingerprint;
            public int ttl_seconds;
            public DateTime created;
            public bool expired;
            public string response_type;
            public string response_payload_base64;
            public string response_payload_type;
        }
    }
}
