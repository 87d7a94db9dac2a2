/*
 * Runs an IxrivexApiService on a loopback port and drives it over HTTP, reading and answering auth
 * requests by uuid. The service writes its log into an in-memory buffer. WaitForRequestOf polls
 * that buffer for the uuid of a user's request, which a test then passes to GetRequest or Answer.
 * Dispose stops the service.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using IxrivexApi;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>
    /// The API stand-in started in-process on a free port, with the phone's side of a request.
    /// </summary>
    public sealed class TestApi : IDisposable
    {
        public const string AccessId = "test-app";
        public const string DisplayName = "Test application";

        private static readonly HttpClient Http = new HttpClient();
        private readonly IxrivexApiService service;
        private readonly StringWriter text = new StringWriter();
        private readonly TextWriter log;

        public TestApi(params string[] users)
        {
            // Binding to port 0 lets the system pick a free port, which is read and released so
            // the service can listen on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            // The service writes through this wrapper, and WaitForRequestOf reads the buffer under
            // a lock on it.
            log = TextWriter.Synchronized(text);
            service = new IxrivexApiService(port, AccessId, DisplayName, users) { Log = log };
            service.Start();
        }

        public string Url { get; private set; }

        public JObject GetRequest(string uuid)
        {
            // Blocks until the body arrives and parses it as a JSON object.
            return JObject.Parse(Http.GetStringAsync(Url + "/v2/application/" + AccessId + "/auth_request/" + uuid + "?include_response=1").Result);
        }

        public void Answer(string uuid, string responseType)
        {
            var answer = Http.PostAsync(Url + "/v2/application/" + AccessId + "/auth_request/" + uuid + "/answer?response_type=" + responseType, new StringContent("")).Result;
            // Throws HttpRequestException unless the answer gets a 2xx status.
            answer.EnsureSuccessStatusCode();
        }

        /// <summary>Waits for the line that the stand-in prints for a new request of the user.</summary>
        public string WaitForRequestOf(string user)
        {
            // Polls up to 100 times at 100 ms, about ten seconds in all, before giving up.
            for (int i = 0; i < 100; i++) {
                string printed;
                lock (log) {
                    printed = text.ToString();
                }
                // The match runs over the whole log so far, so the earliest request line for that
                // user is returned every time.
                var m = Regex.Match(printed, "auth request (\\S+) for " + user + ":");
                if (m.Success) {
                    return m.Groups[1].Value;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("no request for " + user);
        }

        public void Dispose()
        {
            service.Stop();
        }
    }
}
