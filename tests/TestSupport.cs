using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

// The tests share the registry, AppData and the temp folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelnoTro.Sherlock.Tests {
	public static class TestSupport {
		public static HttpListener StartListener(out string url) {
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
			probe.Stop();
			var listener = new HttpListener();
			listener.Prefixes.Add(url);
			listener.Start();
			return listener;
		}

		/// <summary>
		/// Answers the next request with the status that its path gets.
		/// </summary>
		public static Task ReplyOnce(HttpListener listener, Func<string, int> statusOfPath) =>
			listener.GetContextAsync().ContinueWith(t => {
				t.Result.Response.StatusCode = statusOfPath(t.Result.Request.Url.AbsolutePath);
				t.Result.Response.Close();
			});
	}
}
