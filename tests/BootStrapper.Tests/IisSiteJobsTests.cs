/*
 * Runs the IIS-side checks off Windows and pins their result code, Message and log text. Each test
 * stages its input through the Host helpers (registry values, setup ini, IIS version) and through
 * Site, which writes a one-site applicationHost.config and points APPHOST_CONFIG at it. Where a
 * check asks for a page, a Listener answers on loopback. Site and the static-file test set
 * process-wide environment variables, so Dispose clears them before the base cleanup. Iis10 pairs
 * IIS 10 with the metabase component value; with Iis(10) alone the jobs stop with the NoMetabase
 * message.
 */
using System;
using System.IO;
using System.Linq;
using BSFrame;
using Xunit;

namespace BootStrapper.Tests
{
	/// <summary>
	/// The IIS-side jobs of BootStrapperDLL.cs, ASPState and AutodeskPLMWebService. The metabase
	/// (ADSI IIS://) is Windows-only: the jobs that read it end here in their own error path.
	/// </summary>
	public class IisSiteJobsTests : Host
	{
		/// <summary>
		/// Server header for answers meant to come from IIS; the port test expects FAILURE when a
		/// 200 carries any other Server header.
		/// </summary>
		private const string IisServer = "Microsoft-IIS/10.0";
		/// <summary>
		/// Message the jobs give on IIS 7 or 10 when the Metabase component value that Iis10 writes
		/// is absent.
		/// </summary>
		private const string NoMetabase = "The IIS 6 metabase compatibility component is not installed.";
		/// <summary>
		/// Registry key whose InstallLocation value the log-gathering job reads to find
		/// Server\Web\Services\web.config beneath it.
		/// </summary>
		private const string ServerKey = @"SOFTWARE\Autodesk\PLM\Autodesk Data Management Server 5.0\Common";

		/// <summary>
		/// An applicationHost.config with one site bound to http on the port; APPHOST_CONFIG names it.
		/// </summary>
		private void Site(string name, bool started, int port)
		{
			string path = Path.Combine(Folder, "applicationHost.config");
			// The name goes into the XML attribute unescaped, so it must hold no quote, ampersand
			// or angle bracket; bindingInformation "*:port:" means every address on that port with
			// no host name, e.g. "*:80:".
			File.WriteAllText(path, "<configuration><system.applicationHost><sites><site name=\"" + name + "\" id=\"1\" serverAutoStart=\""
				+ (started ? "true" : "false") + "\"><bindings><binding protocol=\"http\" bindingInformation=\"*:" + port
				+ ":\" /></bindings></site></sites></system.applicationHost></configuration>");
			// The variable is process-wide, so it stays set past the test until Dispose clears it.
			Environment.SetEnvironmentVariable("APPHOST_CONFIG", path);
		}

		/// <summary>
		/// IIS 10 with its IIS 6 metabase compatibility installed.
		/// </summary>
		private void Iis10()
		{
			Iis(10);
			// Without this Metabase value under InetStp\Components, the jobs on IIS 7 and 10 fail
			// with NoMetabase, as the theory below shows.
			Reg(@"SOFTWARE\Microsoft\InetStp\Components", "Metabase", 1);
		}

		public override void Dispose()
		{
			// Cleared before base.Dispose because these process-wide values, set by Site and by
			// the static-file test, would otherwise carry into the next test's jobs.
			Environment.SetEnvironmentVariable("APPHOST_CONFIG", null);
			Environment.SetEnvironmentVariable("ProgramFiles(x86)", null);
			base.Dispose();
		}

		[Fact]
		public void GatherLogFilesCopiesTheNewestDatedServerLog()
		{
			// The web.config written below names the base path serverlogs/vault and the extension
			// .log in its logging keys; the job picks the vault_ dated logs from these and leaves
			// other.log out.
			string install = Path.Combine(Folder, "server");
			string serverLogs = Path.Combine(Folder, "serverlogs");
			Directory.CreateDirectory(Path.Combine(install, "Server", "Web", "Services"));
			Directory.CreateDirectory(serverLogs);
			File.WriteAllText(Path.Combine(install, "Server", "Web", "Services", "web.config"),
				"<configuration><connectivity.core><logging><add key=\"basefilename\" value=\"" + Path.Combine(serverLogs, "vault")
				+ "\" /><add key=\"logfileextension\" value=\".log\" /></logging></connectivity.core></configuration>");
			// Written out of date order (3, 4, 1, 2) so that the newest can't follow from the
			// order of writing; each file's name and last-write time agree, and day 4 is the
			// newest by both.
			foreach (int day in new[] { 3, 4, 1, 2 })
			{
				string log = Path.Combine(serverLogs, "vault_2024010" + day + ".log");
				File.WriteAllText(log, "day " + day);
				File.SetLastWriteTime(log, new DateTime(2024, 1, day));
			}
			File.WriteAllText(Path.Combine(serverLogs, "other.log"), "not a server log");
			Reg(ServerKey, "InstallLocation", install);

			GatherLogFiles check = new GatherLogFiles();
			Assert.Equal(ErrorCodes.SUCCESS, check.Execute());
			// The oldest matching log is listed too, so the job lists the matching logs while the
			// copy below is of the newest alone.
			Assert.Contains("vault_20240101.log", check.Log.Information);
			Assert.DoesNotContain("other.log", check.Log.Information);
			string newest = Path.Combine(serverLogs, "vault_20240104.log");
			// Single fails on none or several copies; the wildcard covers whatever the job appends
			// after the date before .log.
			string copy = Directory.GetFiles(Path.Combine(Folder, "logs"), "CopyOfvault_20240104_*.log").Single();
			Assert.Contains("Copied " + newest + " to " + copy + ".", check.Log.Information);
			Assert.Equal("day 4", File.ReadAllText(copy));
		}

		[Fact]
		public void GatherLogFilesWithoutWebConfigFails()
		{
			Reg(ServerKey, "InstallLocation", Folder);

			GatherLogFiles check = new GatherLogFiles();
			Assert.Equal(ErrorCodes.DATAPROVISIONING_FAILED, check.Execute());
			Assert.Equal("The server log files could not be collected.", check.Message);
			// The path is checked in two parts around its separators, which differ between
			// platforms.
			Assert.Contains("The configuration file " + Folder, LogUtil.Instance.Text);
			Assert.Contains("web.config was not found.", LogUtil.Instance.Text);
		}

		[Theory]
		[InlineData("5.5", ErrorCodes.FAILURE, "Internet Explorer 6.0 or later is required.")]
		[InlineData("8.0", ErrorCodes.SUCCESS, "")]
		public void IEVersionNeedsVersionSix(string version, ErrorCodes expected, string message)
		{
			// Versions below 6 fail with the message shown, 8.0 passes with an empty Message, and
			// the version is logged in both rows.
			Reg(@"SOFTWARE\Microsoft\Internet Explorer", "Version", version);

			IEVersion check = new IEVersion();
			Assert.Equal(expected, check.Execute());
			Assert.Equal(message, check.Message);
			Assert.Contains("Internet Explorer version: " + version, check.Log.Information);
		}

		[Theory]
		[InlineData(typeof(IISAnonymousAuth), 0, ErrorCodes.IIS_ISNT_INSTALLED, "")]
		[InlineData(typeof(IISAutodeskDMMissing), 0, ErrorCodes.IIS_ISNT_INSTALLED, "")]
		[InlineData(typeof(IISAutodeskPLMExistence), 0, ErrorCodes.IIS_ISNT_INSTALLED, "")]
		[InlineData(typeof(IISConnectionTimeOut), 0, ErrorCodes.IIS_ISNT_INSTALLED, "")]
		[InlineData(typeof(IISDefaultPort), 0, ErrorCodes.IIS_ISNT_INSTALLED, "")]
		[InlineData(typeof(IISAnonymousAuth), 10, ErrorCodes.FAILURE, NoMetabase)]
		[InlineData(typeof(IISAutodeskDMMissing), 7, ErrorCodes.FAILURE, NoMetabase)]
		[InlineData(typeof(IISAutodeskDMMissing), 10, ErrorCodes.FAILURE, NoMetabase)]
		[InlineData(typeof(IISAutodeskPLMExistence), 10, ErrorCodes.FAILURE, NoMetabase)]
		[InlineData(typeof(IISConnectionTimeOut), 10, ErrorCodes.FAILURE, NoMetabase)]
		[InlineData(typeof(IISDefaultPort), 10, ErrorCodes.FAILURE, NoMetabase)]
		[InlineData(typeof(AutodeskPLMWebService), 10, ErrorCodes.FAILURE, NoMetabase)]
		public void IisJobsStopWithoutIisOrItsMetabaseCompatibility(Type job, int iis, ErrorCodes expected, string message)
		{
			// An iis of 0 stands for no IIS at all: Iis is not called, and the five jobs tried
			// that way return IIS_ISNT_INSTALLED; IIS 7 or 10 without the Metabase value gives
			// FAILURE with NoMetabase.
			if (iis > 0)
				Iis(iis);
			Ini("IISWEBSITEID=1\nIISPORTNUMBER=80");

			// The job type needs a public parameterless constructor and must derive from BSCheck,
			// or this line throws instead of asserting.
			BSCheck check = (BSCheck)Activator.CreateInstance(job);
			Assert.Equal(expected, check.Execute());
			Assert.Equal(message, check.Message);
		}

		/// <summary>
		/// Windows-only: the metabase can't be read here, which each job takes its own way.
		/// </summary>
		[Theory]
		[InlineData(typeof(IISAnonymousAuth), ErrorCodes.FAILURE, "The IIS settings could not be read.")]
		[InlineData(typeof(IISConnectionTimeOut), ErrorCodes.DATAPROVISIONING_FAILED, "The IIS connection timeout could not be read or changed.")]
		[InlineData(typeof(IISAutodeskPLMExistence), ErrorCodes.SUCCESS, "")]
		public void MetabaseJobsWhenTheMetabaseCannotBeRead(Type job, ErrorCodes expected, string message)
		{
			// IIS 6 stages no compatibility value, and these jobs go on to the metabase read
			// without it.
			Iis(6);
			Ini("IISWEBSITEID=1\nIISWEBSITENAME=Default Web Site\n[MSDE]\nAUTODESKVIRTUALDIR=AutodeskDM");

			BSCheck check = (BSCheck)Activator.CreateInstance(job);
			Assert.Equal(expected, check.Execute());
			Assert.Equal(message, check.Message);
		}

		[Theory]
		[InlineData("Vault Site", ErrorCodes.FAILURE, "The web site Vault Site was not found.")]
		[InlineData(null, ErrorCodes.SUCCESS, "")]
		public void IISAutodeskDMMissingLooksForTheProductsSiteInIis(string installedSite, ErrorCodes expected, string message)
		{
			Iis(6);
			Site("Default Web Site", true, 80);
			// CurVersion 5.0 selects PLM\5.0\Install as the key that may hold the product's site
			// name.
			Reg(@"SOFTWARE\Autodesk\PLM", "CurVersion", "5.0");
			// A site name there that the config lacks (it holds only Default Web Site) makes the
			// job fail naming it; with none, the ini's IISWEBSITENAME is used and found.
			if (installedSite != null)
				Reg(@"SOFTWARE\Autodesk\PLM\5.0\Install", "IISWEBSITENAME", installedSite);
			Ini("IISWEBSITEID=1\nIISWEBSITENAME=Default Web Site\n[MSDE]\nAUTODESKVIRTUALDIR=AutodeskDM");

			// With the site there, the virtual directory is looked up in the metabase: that throws
			// here, not as the COMException the job expects, so it is only logged.
			IISAutodeskDMMissing check = new IISAutodeskDMMissing();
			Assert.Equal(expected, check.Execute());
			Assert.Equal(message, check.Message);
		}

		/// <summary>
		/// Without the PLM key, or without the site name under its Install key, the setup's site
		/// name is looked for.
		/// </summary>
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void IISAutodeskDMMissingTakesTheSetupsSiteWithoutThePlmSiteName(bool plmKey)
		{
			Iis(6);
			Site("Default Web Site", true, 80);
			if (plmKey)
			{
				Reg(@"SOFTWARE\Autodesk\PLM", "CurVersion", "5.0");
				// Creates the Install key with no site-name value, the same call the Office test
				// uses to make a key exist; in both rows the job falls back to the ini's site
				// name, which the config holds.
				Reg(@"SOFTWARE\Autodesk\PLM\5.0\Install", null, null);
			}
			Ini("IISWEBSITEID=1\nIISWEBSITENAME=Default Web Site\n[MSDE]\nAUTODESKVIRTUALDIR=AutodeskDM");

			IISAutodeskDMMissing check = new IISAutodeskDMMissing();
			Assert.Equal(ErrorCodes.SUCCESS, check.Execute());
			Assert.Equal("", check.Message);
		}

		[Theory]
		[InlineData("200 OK", IisServer, ErrorCodes.SUCCESS, "")]
		[InlineData("200 OK", "Apache/2.4.57", ErrorCodes.FAILURE, "Another web server is using the port.")]
		[InlineData("500 Internal Server Error", IisServer, ErrorCodes.DATAPROVISIONING_FAILED, "IIS returned an unexpected response.")]
		public void IISDefaultPortAsksTheSitesPort(string status, string server, ErrorCodes expected, string message)
		{
			// Port 0 lets the system pick a free port; the site binding and IISPORTNUMBER both
			// take web.Port, so the job asks this listener. A 200 from IIS passes, a 200 from
			// another server fails and a 500 from IIS is a data error, so both status and Server
			// header count.
			using (Listener web = new Listener(0, request => Listener.Response(status, server, "text/html", "<html></html>")))
			{
				Iis10();
				Site("Default Web Site", true, web.Port);
				Ini("IISWEBSITEID=1\nIISWEBSITENAME=Default Web Site\nIISPORTNUMBER=" + web.Port);

				IISDefaultPort check = new IISDefaultPort();
				Assert.Equal(expected, check.Execute());
				Assert.Equal(message, check.Message);
				// One request for the root path in every row.
				Assert.Equal(new[] { "GET / HTTP/1.1" }, web.Requests);
			}
		}

		[Fact]
		public void IISDefaultPortFailsWhenNothingAnswers()
		{
			// Nothing listens on this port, so the connection attempt gets no server and the
			// message names the port.
			int port = Listener.FreePort();
			Iis10();
			Site("Default Web Site", true, port);
			Ini("IISWEBSITEID=1\nIISWEBSITENAME=Default Web Site\nIISPORTNUMBER=" + port);

			IISDefaultPort check = new IISDefaultPort();
			Assert.Equal(ErrorCodes.FAILURE, check.Execute());
			Assert.Equal("No web server answered on port " + port + ".", check.Message);
		}

		[Fact]
		public void IISDefaultPortFailsWhenTheSiteIsStopped()
		{
			Iis10();
			// serverAutoStart="false" in the config is what marks the site as not running; no
			// listener is started.
			Site("Default Web Site", false, 80);
			Ini("IISWEBSITEID=1\nIISWEBSITENAME=Default Web Site\nIISPORTNUMBER=80");

			IISDefaultPort check = new IISDefaultPort();
			Assert.Equal(ErrorCodes.FAILURE, check.Execute());
			Assert.Equal("The web site Default Web Site is not running.", check.Message);
		}

		/// <summary>
		/// On IIS 6 and later the page is asked of this machine's name on the default port (80 in
		/// the test's own network namespace).
		/// </summary>
		[Theory]
		[InlineData("200 OK", ErrorCodes.SUCCESS, false)]
		[InlineData("301 Moved Permanently", ErrorCodes.FAILURE, true)]
		public void AutodeskPLMWebServiceAsksTheWebServicePage(string status, ErrorCodes expected, bool badResponse)
		{
			// Port 80 is fixed because the URL the job builds carries no port and uses the machine
			// name, which must resolve to loopback for the request to land here; ReuseAddress lets
			// the two rows bind it back to back.
			using (Listener web = new Listener(80, request => Listener.Response(status, IisServer, "text/html", "<html></html>")))
			{
				Iis(6);
				// AUTODESKVIRTUALDIR gives the first path segment of the request, as the expected
				// request line shows.
				Ini("IISWEBSITEID=1\n[MSDE]\nAUTODESKVIRTUALDIR=AutodeskDM");

				AutodeskPLMWebService check = new AutodeskPLMWebService();
				Assert.Equal(expected, check.Execute());
				Assert.Equal(new[] { "GET /AutodeskDM/Services/KnowledgeVaultService.asmx HTTP/1.1" }, web.Requests);
				Assert.Contains("The web application in AutodeskDM responded:", check.Log.Information);
				// A 301 counts as an invalid response, while a 200 leaves Message empty; the
				// response is logged in both rows.
				Assert.Equal(badResponse ? "The web application at http://" + Environment.MachineName
					+ "/AutodeskDM/Services/KnowledgeVaultService.asmx did not return a valid response." : "", check.Message);
			}
		}

		[Fact]
		public void ASPStatePassesTheStaticFilePageAndWebService()
		{
			// The SOAP reply whose TestReturnStringResult the web service test reads; with it the
			// job logs that the test web service passed.
			const string soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
				+ "<TestReturnStringResponse xmlns=\"http://tempuri.org/\"><TestReturnStringResult>ASPWebserviceString</TestReturnStringResult>"
				+ "</TestReturnStringResponse></soap:Body></soap:Envelope>";
			// Routes on the request line; the trailing space in each prefix makes the path match
			// in full, and anything else gets a 404.
			using (Listener web = new Listener(0, request =>
				request.StartsWith("GET /TestASP/TestASPNetStatic.txt ") ? Listener.Response("200 OK", IisServer, "text/plain", "Static File\r\n")
				: request.StartsWith("GET /TestASP/TestASPNet.aspx ") ? Listener.Response("200 OK", IisServer, "text/html", "\r\n")
				: request.StartsWith("POST /TestASP/TestASPNet.asmx ") ? Listener.Response("200 OK", IisServer, "text/xml; charset=utf-8", soap)
				: Listener.Response("404 Not Found", IisServer, "text/plain", "")))
			{
				Iis10();
				Site("Default Web Site", true, web.Port);
				// The test web service is installed, its files are in place and the ASP.NET filter
				// tool (InstallRoot + INSTALL_CMD) runs.
				Reg(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{09BD1315-B92A-485F-9439-DBE37C80B2E7}", "DisplayVersion", "1.0");
				// InstallRoot /bin/ joined with INSTALL_CMD=true runs /bin/true, which exits 0;
				// the ASP.NET filter test shows the same join giving /bin/echo.
				Reg(@"SOFTWARE\Microsoft\.NETFramework", "InstallRoot", "/bin/");
				string files = Path.Combine(Folder, "Program Files (x86)", "Autodesk Test");
				Directory.CreateDirectory(files);
				foreach (string name in new[] { "TestASPNetStatic.txt", "TestASPNet.aspx", "TestASPNet.asmx" })
					File.WriteAllText(Path.Combine(files, name), string.Empty);
				// Points ProgramFiles(x86) at the parent of the test folder so the job finds its
				// three page files there; Dispose clears it.
				Environment.SetEnvironmentVariable("ProgramFiles(x86)", Path.GetDirectoryName(files));
				Ini("IISWEBSITENAME=Default Web Site\nIISPORTNUMBER=" + web.Port + "\n[ASPFILTER]\nINSTALL_CMD=true\nINSTALL_CMD_ARGS=");

				ASPState check = new ASPState();
				Assert.Equal(ErrorCodes.SUCCESS, check.Execute());
				Assert.Contains("The static file test passed.", check.Log.Information);
				Assert.Contains("The ASP.NET test page ran successfully.", check.Log.Information);
				Assert.Contains("The test web service passed.", check.Log.Information);
				// Three requests: the static file GET, the page GET and the service POST.
				Assert.Equal(3, web.Requests.Count);
			}
		}

		[Fact]
		public void ASPStateFailsWithoutTheTestInstaller()
		{
			// No uninstall entry and no test files are staged, so the job stops at the installer
			// lookup with INSTALL_FAILED.
			Iis(6);
			Ini("IISWEBSITENAME=Default Web Site\nIISPORTNUMBER=80");

			ASPState check = new ASPState();
			Assert.Equal(ErrorCodes.INSTALL_FAILED, check.Execute());
			// The path in the middle depends on the environment, so just its start and end are
			// checked.
			Assert.StartsWith("Could not find the test installer ", check.Message);
			Assert.EndsWith("TestASPNet.msi.", check.Message);
		}
	}
}
