/*
 * Tests the download and site-touch tasks against a real HttpListener on a free loopback port. A
 * background loop records each requested path in order and answers it with "page " plus that path.
 * Dispose closes the listener, which ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using EPiServer.Build.Tasks;
using Xunit;

namespace EPiServer.Build.Tests
{
	public class WebTests : IDisposable
	{
		private TestEngine engine = new TestEngine();
		private HttpListener listener = new HttpListener();
		private List<string> requested = new List<string>();
		private string site;

		public WebTests()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			// Binding to port 0 makes the system pick a free port. It is read and released, then
			// handed to the HttpListener.
			site = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
			free.Stop();
			listener.Prefixes.Add(site);
			listener.Start();
			Task.Run(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext context;
					// Once the listener is closed, GetContext throws HttpListenerException, which
					// ends the loop.
					try { context = listener.GetContext(); }
					catch (HttpListenerException) { return; }
					// The list is filled on the background thread while the test reads it, so
					// writes take the lock.
					lock (requested)
						requested.Add(context.Request.Url.AbsolutePath);
					byte[] body = Encoding.UTF8.GetBytes("page " + context.Request.Url.AbsolutePath);
					context.Response.OutputStream.Write(body, 0, body.Length);
					context.Response.Close();
				}
			});
		}

		public void Dispose()
		{
			listener.Close();
		}

		[Fact]
		public void DownloadFileVisitsTheSiteAndReplacesTheFile()
		{
			string output = TestFiles.Write(TestFiles.NewFolder(), "file.txt", "old");
			DownloadFile task = new DownloadFile { BuildEngine = engine, Url = site + "files/file.txt", OutputFile = output, VisitSite = true };
			Assert.True(task.Execute());
			Assert.Equal("page /files/file.txt", File.ReadAllText(output));
			// With VisitSite the task requests the site root before the file itself.
			Assert.Equal(new[] { "/", "/files/file.txt" }, requested);
		}

		[Fact]
		public void TouchSiteRequestsThePageAndFailsWithoutServer()
		{
			TouchSite task = new TouchSite { BuildEngine = engine, Url = site + "stats" };
			Assert.True(task.Execute());
			Assert.Equal(new[] { "/stats" }, requested);

			listener.Close();
			Assert.False(task.Execute());
			// With the listener closed, the request fails and the task logs exactly "Request
			// failed" as its first error.
			Assert.Equal("Request failed", engine.Errors[0]);
		}
	}
}
