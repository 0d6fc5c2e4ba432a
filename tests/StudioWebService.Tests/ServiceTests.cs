/*
 * Runs the StudioWebService over HTTP once per test class and calls its ReadTag and WriteTag
 * methods by SOAP, form POST and query-string GET. Each test reads the strValue and numStatus
 * elements of the XML answer. The runtime file the service reads is rewritten before each test,
 * and one theory changes it to force failure statuses.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace StudioWebService.Tests
{
	// Hosts 003_StudioWebService with its ./serve script (nginx + mono-fastcgi-server4) on port 8013,
	// its StudioToolkit stand-in reading a runtime file of the tests' own
	public class HostFixture : IDisposable
	{
		public const string Url = "http://127.0.0.1:8013/StudioWebService/Service.asmx";
		readonly string run = Path.Combine(Path.GetTempPath(), "StudioWebService.Tests");
		readonly string serve;

		public HostFixture()
		{
			var dir = AppDomain.CurrentDomain.BaseDirectory;
			// Climbs parent folders until one holds 003_StudioWebService; the trailing slash is
			// trimmed so each step drops a whole segment. If none holds it, dir ends up null and
			// Path.Combine throws.
			while (!Directory.Exists(Path.Combine(dir, "003_StudioWebService")))
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			serve = Path.Combine(dir, "003_StudioWebService", "serve");
			Directory.CreateDirectory(run);
			SetRuntime("127.0.0.1 1234 1");
			// The fixture fails unless the start script exits with 0.
			Assert.Equal(0, Serve("start"));
		}

		// Runtime address, port (web.config: 1234) and DbSpy write flag, then two tags
		public void SetRuntime(string header) => File.WriteAllText(Path.Combine(run, "runtime"), header + "\nTag1=10\nTag2=Hello\n");

		/// <summary>
		/// Runs the serve script under sh with the given verb, passing port, run folder and runtime
		/// file as environment variables, and returns its exit code after it ends.
		/// </summary>
		int Serve(string verb)
		{
			var start = new ProcessStartInfo("sh", serve + " " + verb) { UseShellExecute = false };
			start.EnvironmentVariables["STUDIO_WEB_PORT"] = "8013";
			start.EnvironmentVariables["STUDIO_WEB_RUN"] = run;
			start.EnvironmentVariables["STUDIO_RUNTIME"] = Path.Combine(run, "runtime");
			using (var process = Process.Start(start)) {
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		/// <summary>
		/// The exit code of stop is ignored.
		/// </summary>
		public void Dispose() => Serve("stop");
	}

	public class ServiceTests : IClassFixture<HostFixture>
	{
		static readonly XNamespace ns = "http://tempuri.org/";
		readonly HostFixture host;

		public ServiceTests(HostFixture host)
		{
			this.host = host;
			// xUnit builds a new instance for each test, so this restores the default runtime that
			// the failure theory overwrites.
			host.SetRuntime("127.0.0.1 1234 1");
		}

		static WebClient Client(string contentType = null)
		{
			var client = new WebClient { Encoding = Encoding.UTF8 };
			if (contentType != null) client.Headers["Content-Type"] = contentType;
			return client;
		}

		/// <summary>
		/// Single throws if an element is missing or repeated, failing the test on a malformed
		/// answer.
		/// </summary>
		static string[] Result(string xml)
		{
			var doc = XDocument.Parse(xml);
			return new[] { (string)doc.Descendants(ns + "strValue").Single(), (string)doc.Descendants(ns + "numStatus").Single() };
		}

		[Fact]
		public void ReadTag_Soap_ReturnsTagValue()
		{
			var client = Client("text/xml; charset=utf-8");
			// The SOAPAction header value keeps its quotes.
			client.Headers["SOAPAction"] = "\"http://tempuri.org/ReadTag\"";
			var xml = client.UploadString(HostFixture.Url, "<Envelope xmlns='http://schemas.xmlsoap.org/soap/envelope/'><Body>"
				+ "<ReadTag xmlns='http://tempuri.org/'><TagName>Tag2</TagName></ReadTag></Body></Envelope>");
			Assert.Equal(new[] { "Hello", "0" }, Result(xml));
		}

		[Fact]
		public void WriteTag_ThenReadTag_ReturnsNewValue()
		{
			var written = Client("application/x-www-form-urlencoded").UploadString(HostFixture.Url + "/WriteTag", "TagName=Tag1&TagValue=20");
			Assert.Equal(new[] { "20", "0" }, Result(written));
			Assert.Equal(new[] { "20", "0" }, Result(Client().DownloadString(HostFixture.Url + "/ReadTag?TagName=Tag1")));
		}

		/// <summary>
		/// Expected statuses: an unknown tag gives -3, a write flag of 0 gives -4 on a write, and
		/// port 1235, unlike web.config's 1234, gives -1.
		/// </summary>
		[Theory]
		[InlineData("127.0.0.1 1234 1", "ReadTag?TagName=Tag3", "-3")]
		[InlineData("127.0.0.1 1234 0", "WriteTag?TagName=Tag1&TagValue=20", "-4")]
		[InlineData("127.0.0.1 1235 1", "ReadTag?TagName=Tag1", "-1")]
		public void Call_Fails_WithStatus(string runtime, string call, string status)
		{
			host.SetRuntime(runtime);
			Assert.Equal(status, Result(Client().DownloadString(HostFixture.Url + "/" + call))[1]);
		}
	}
}
