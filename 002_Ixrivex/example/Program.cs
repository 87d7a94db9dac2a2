/*
 * Command-line walk-through of the SDK that blocks on each call in turn: it binds to the API,
 * reads the bound application and its health, then sends two approval requests to one user and
 * prints each answer.
 */
using System;
using System.Reactive.Linq;
using Ixrivex.SDK;

namespace IxrivexExample
{
	/// <summary>
	/// The SDK's short example: bind, send an approval request and wait for the user's answer.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			if (args.Length < 3) {
				Console.WriteLine("usage: IxrivexExample.exe API_URL ACCESS_ID USERNAME [TTL_SECONDS]");
				return;
			}
			string username = args[2];
			// A fourth argument must be an integer, or int.Parse throws; without it the TTL stays
			// null.
			int? ttl = args.Length > 3 ? int.Parse(args[3]) : (int?)null;

			var api = new SimpleApi();
			Console.WriteLine("Bound to " + api.Bind(args[0], args[1]).Wait());
			var app = api.GetBoundApplication().Wait();
			Console.WriteLine("Application: " + app.AccessId + ", " + app.DisplayName);
			foreach (var entry in api.PerformHealthCheck().Wait()) {
				Console.WriteLine("Health: " + entry.Key + " = " + entry.Value);
			}

			string uuid = api.CreateAuthRequest(username, "Example sign-in", "Approve the example's request?", "", ttl).Wait();
			Console.WriteLine("Request " + uuid + ": " + api.CheckResponse(uuid).Wait());
			Console.WriteLine("Waiting for the answer...");
			// Wait blocks until the observable completes, gives its last value and rethrows any
			// error, so this line returns only once the request is answered or the poll ends.
			Console.WriteLine("Answer: " + api.Poll(uuid).Wait());

			Console.WriteLine("Once more through PerformFullVerification, waiting for the answer...");
			Console.WriteLine("Answer: " + api.PerformFullVerification(username, "Example sign-in", "Approve the second request?", "", ttl).Wait());
		}
	}
}
