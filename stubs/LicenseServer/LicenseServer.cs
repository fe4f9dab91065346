// Stand-in for the vendor's licence server (LicenseSettings.ServerUrl, asked by 002 LicenseUpdater).
// A small HTTP server on 127.0.0.1 that refuses every request with a message: it never issues a
// licence. Start: mono LicenseServer.exe [prefix], the prefix defaulting to http://127.0.0.1:8780/.
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs.LicenseServer
{
	public class LicenseServer : IDisposable
	{
		public const string DefaultPrefix = "http://127.0.0.1:8780/";

		private readonly HttpListener listener = new HttpListener();

		public LicenseServer(string prefix)
		{
			this.listener.Prefixes.Add(prefix);
		}

		public void Start()
		{
			this.listener.Start();
			new Thread(this.Serve) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			this.listener.Close();
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = this.listener.GetContext();
				}
				catch (Exception)
				{
					// The listener was closed.
					return;
				}

				var request = context.Request;
				var answer = $"refused by the licence server stand-in: {request.Url.AbsolutePath} issues no licence here";
				Console.WriteLine("{0:HH:mm:ss} {1} {2} -> 403", DateTime.Now, request.HttpMethod, request.Url.PathAndQuery);
				var body = Encoding.UTF8.GetBytes(answer);
				context.Response.StatusCode = 403;
				context.Response.ContentType = "text/plain; charset=utf-8";
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}

		private static void Main(string[] args)
		{
			var prefix = args.Length > 0 ? args[0] : DefaultPrefix;
			using (var server = new LicenseServer(prefix))
			{
				server.Start();
				Console.WriteLine("licence server stand-in on {0}, refusing every request", prefix);
				Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}
