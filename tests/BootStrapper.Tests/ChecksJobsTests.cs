using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using BSFrame;
using Xunit;

namespace BootStrapper.Tests
{
	/// <summary>
	/// The checks of Checks.cs. Service control (ServiceController) and WMI are Windows-only: the
	/// jobs that reach them end here in their own error path.
	/// </summary>
	public class ChecksJobsTests : Host
	{
		[Fact]
		public void SiteCompatibilityIsSkippedWithoutALocalSqlService()
		{
			Ini("REMOTESQL=0\n[MSDE]\nEDM_MSDE_INSTANCENAME=AUTODESKVAULT");

			AutodeskVaultInstanceSiteCompatibility check = new AutodeskVaultInstanceSiteCompatibility();
			Assert.Equal(ErrorCodes.PREREQ_INSTALL_SKIPPED, check.Execute());
			Assert.Equal(string.Empty, check.Message);
		}

		[Fact]
		public void SiteCompatibilityFailsWhenTheRemoteServerCannotBeReached()
		{
			Ini("REMOTESQL=1\nSQLSERVERNAME=127.0.0.1\n[MSDE]\nEDM_MSDE_INSTANCENAME=AUTODESKVAULT\nSQLUSER=sa\nSQLPASSWORD=Secret1");

			AutodeskVaultInstanceSiteCompatibility check = new AutodeskVaultInstanceSiteCompatibility();
			Assert.Equal(ErrorCodes.PREREQ_INSTALL_FAILURE, check.Execute());
			Assert.Equal(@"Could not connect to 127.0.0.1\AUTODESKVAULT.", check.Message);
		}

		/// <summary>
		/// Under Mono the Administrators role is the root group; the tests run as root.
		/// </summary>
		[Fact]
		public void CreateUserPassesForAnAdministrator()
		{
			CreateUser check = new CreateUser();
			Assert.Equal(ErrorCodes.STATUS_PREREQ_INSTALL_SUCCESS, check.Execute());
			Assert.Equal(string.Empty, check.Message);
		}

		[Fact]
		public void DefaultProxySettingsWarnsOfAProxyAndLogsIt()
		{
			string proxy = Environment.GetEnvironmentVariable("http_proxy");
			Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:3128/");
			try
			{
				DefaultProxySettings check = new DefaultProxySettings();
				Assert.Equal(ErrorCodes.PREREQ_INSTALL_WARNING, check.Execute());
				Assert.Equal("A proxy server is set for this computer.", check.Message);
				Assert.Contains("ProxyURI=http://127.0.0.1:3128/", check.Log.Information);
			}
			finally
			{
				Environment.SetEnvironmentVariable("http_proxy", proxy);
			}
		}

		/// <summary>
		/// In the tests' own network namespace this machine's name resolves to 127.0.0.1.
		/// </summary>
		[Fact]
		public void DNSConnectionLogsTheHostsIPv4Address()
		{
			DNSConnection check = new DNSConnection();
			Assert.Equal(ErrorCodes.STATUS_PREREQ_INSTALL_SUCCESS, check.Execute());
			Assert.Contains("Host name: " + Dns.GetHostName(), check.Log.Information);
			Assert.Contains("\t127.0.0.1", check.Log.Information);
		}

		[Fact]
		public void EventLogInfoSavesTheApplicationLogsErrors()
		{
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "events"));
			try
			{
				EventLog.CreateEventSource("VaultServer", "Application");
				EventLog.WriteEntry("VaultServer", "The vault could not be opened.", EventLogEntryType.Error);
				EventLog.WriteEntry("VaultServer", "The vault was opened.", EventLogEntryType.Information);

				EventLogInfo check = new EventLogInfo();
				Assert.Equal(ErrorCodes.STATUS_PREREQ_INSTALL_SUCCESS, check.Execute());
				string saved = Directory.GetFiles(Path.Combine(Folder, "logs"), "App_Log_*.log")[0];
				Assert.Contains("The application event log was saved to " + saved + ".", check.Log.Information);
				string text = File.ReadAllText(saved);
				Assert.Contains("\tSource: VaultServer", text);
				Assert.Contains("\tEntry: The vault could not be opened.", text);
				Assert.DoesNotContain("The vault was opened.", text);
			}
			finally
			{
				Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
			}
		}

		/// <summary>
		/// Windows-only: listing the services throws here, out of the check, and the host reports it.
		/// </summary>
		[Fact]
		public void FileAndPrintSharingFailsWithoutServiceControl()
		{
			FileAndPrintSharing check = new FileAndPrintSharing();
			Assert.Equal(ErrorCodes.PREREQ_INSTALL_FAILURE, check.Execute());
			Assert.Equal(new NotImplementedException().Message, check.Message);
		}

		/// <summary>
		/// Neither the Security Center (WMI) nor the firewall service (service control) can be asked
		/// here: no firewall is found.
		/// </summary>
		[Fact]
		public void FirewallExistenceIsSkippedWhenNoFirewallIsFound()
		{
			Windows("6.1", "Service Pack 1", "ServerNT");
			Iis(7);
			Ini("IISWEBSITENAME=Default Web Site\nIISPORTNUMBER=80");

			FirewallExistence check = new FirewallExistence();
			Assert.Equal(ErrorCodes.PREREQ_INSTALL_SKIPPED, check.Execute());
			Assert.Equal(string.Empty, check.Message);
		}
	}
}
