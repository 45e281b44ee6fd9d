/*
 * Drives the IIS and web server checks through their result codes, messages, tooltips, help
 * keywords and logs; each test inherits Host, so the setup INI is reloaded and every registry key
 * it writes is removed afterwards. The IIS major version a test writes with Iis decides the
 * expected branch: no key, version 7, or version 6, where the metabase cannot be reached. The
 * Scanport tests instead aim the configured port at a free port or at a Listener that answers with
 * a chosen Server header.
 */
using System;
using BSFrame;
using Xunit;

namespace BootStrapper.Tests
{
	/// <summary>
	/// The IIS and web server checks. The IIS 6 metabase (ADSI IIS://), WinNT:// and WMI cannot be
	/// reached here, so on an installed IIS each check runs its own error path.
	/// </summary>
	public class IisJobsTests : Host
	{
		[Theory]
		[InlineData(typeof(IISFilters), ErrorCodes.ERROR_INSTALL_SUSPEND)]
		[InlineData(typeof(IISIPAddress), ErrorCodes.ERROR_INSTALL_SUSPEND)]
		[InlineData(typeof(IISRootPathExistence), ErrorCodes.ERROR_INSTALL_SUSPEND)]
		[InlineData(typeof(IISSSLEnabled), ErrorCodes.ERROR_INSTALL_SUSPEND)]
		[InlineData(typeof(IISDotNetInterop), ErrorCodes.ERROR_INSTALL_SUSPEND)]
		[InlineData(typeof(AnonymousUser), ErrorCodes.FUNCTION_NOT_CALLED)]
		[InlineData(typeof(AutodeskPLMAnonymousAuth), ErrorCodes.SUCCESS_NO_ACTION)]
		public void IisCheckStandsAsideWithoutIis(Type checkType, ErrorCodes expected)
		{
			// Each type is built through its public parameterless constructor, so a type added to
			// InlineData needs one and must derive from BSCheck, else the cast throws.
			BSCheck check = (BSCheck)Activator.CreateInstance(checkType);
			Assert.Equal(expected, check.Execute());
			// No IIS registry key was written, so every check here is expected to stand aside
			// without a message.
			Assert.Equal(string.Empty, check.Message);
		}

		[Theory]
		[InlineData(typeof(IISFilters))]
		[InlineData(typeof(IISIPAddress))]
		[InlineData(typeof(IISRootPathExistence))]
		[InlineData(typeof(IISSSLEnabled))]
		[InlineData(typeof(AutodeskPLMAnonymousAuth))]
		public void IisCheckOnIis7WantsTheMetabaseCompatibility(Type checkType)
		{
			// MajorVersion 7 makes these checks need the metabase compatibility layer, so each is
			// expected to give the same resource message and help page.
			Iis(7);
			BSCheck check = (BSCheck)Activator.CreateInstance(checkType);
			Assert.Equal(ErrorCodes.FAILURE, check.Execute());
			Assert.Equal(Resources.GetString("VistaIIS7MetabaseAccessFailure"), check.Message);
			Assert.Equal("HELPID_VistaIIS7.htm", check.HelpKeyword);
		}

		[Fact]
		public void IISFiltersFailsWhenTheMetabaseCannotBeRead()
		{
			// Version 6 sends the check to the metabase, which cannot be read here, so its
			// exception path sets the message.
			Iis(6);
			IISFilters check = new IISFilters();
			Assert.Equal(ErrorCodes.ERROR_INSTALLFILTER, check.Execute());
			Assert.Equal(Resources.GetString("DirectoryEntry_Exception"), check.Message);
		}

		[Fact]
		public void IISIPAddressFailsWhenTheBindingsCannotBeRead()
		{
			Iis(6);
			IISIPAddress check = new IISIPAddress();
			Assert.Equal(ErrorCodes.ERROR_INSTALL_FAILURE, check.Execute());
			Assert.Equal(Resources.GetString("DirectoryEntry_Exception"), check.Message);
		}

		[Fact]
		public void IISRootPathExistenceFailsWhenTheRootCannotBeRead()
		{
			Ini("IISWEBSITENAME=Web");
			Iis(6);
			IISRootPathExistence check = new IISRootPathExistence();
			Assert.Equal(ErrorCodes.ERROR_INSTALL_FAILURE, check.Execute());
			// The expected message is the resource text with the INI's site name "Web" filled in.
			Assert.Equal(string.Format(Resources.GetString("CheckIISRootPathExistence_Message"), "Web"), check.Message);
		}

		[Fact]
		public void IISSSLEnabledPassesWhenTheSslFlagsCannotBeRead()
		{
			Iis(6);
			IISSSLEnabled check = new IISSSLEnabled();
			// Unreadable SSL flags are expected to count as success, unlike the other version 6
			// checks.
			Assert.Equal(ErrorCodes.SUCCESS, check.Execute());
			Assert.Equal(string.Empty, check.Message);
		}

		[Fact]
		public void IISDotNetInteropFailsWithoutWmiAndAdvapi32()
		{
			Iis(6);
			IISDotNetInterop check = new IISDotNetInterop();
			Assert.Equal(ErrorCodes.FAILURE, check.Execute());
			Assert.Equal(Resources.GetString("CheckIISDotNetInterop_ToolTip"), check.ToolTip);
			Assert.Contains("advapi32", check.Message);
		}

		[Fact]
		public void AnonymousUserFailsWhenTheAccountsCannotBeListed()
		{
			Iis(6);
			AnonymousUser check = new AnonymousUser();
			Assert.Equal(ErrorCodes.INSTALL_ENVIRONMENT_INCORRECT, check.Execute());
			Assert.Equal(Resources.GetString("CheckAnonymousUser_ToolTip"), check.ToolTip);
			Assert.Contains("IUSR_" + Environment.MachineName, check.Log.Information);
		}

		[Fact]
		public void AutodeskPLMAnonymousAuthFailsWhenTheVirtualDirectoryCannotBeRead()
		{
			Ini("IISWEBSITEID=3\n[MSDE]\nAUTODESKVIRTUALDIR=Vault");
			Iis(6);
			AutodeskPLMAnonymousAuth check = new AutodeskPLMAnonymousAuth();
			Assert.Equal(ErrorCodes.FAILURE, check.Execute());
			// The log must start with the ADSI path built from IISWEBSITEID 3 and
			// AUTODESKVIRTUALDIR Vault.
			Assert.StartsWith("IIS://LocalHost/W3SVC/3/ROOT/Vault properties -", check.Log.Information);
			Assert.NotEmpty(check.Message);
		}

		[Theory]
		[InlineData(0, ErrorCodes.SUCCESS)]
		[InlineData(6, ErrorCodes.FUNCTION_NOT_CALLED)]
		public void ScanportPassesAClosedPortBelowIis6(int iis, ErrorCodes expected)
		{
			// Nothing listens on a free port; with no IIS key the closed port passes, while
			// MajorVersion 6 gives FUNCTION_NOT_CALLED.
			Ini("IISPORTNUMBER=" + Listener.FreePort());
			if (iis != 0)
				Iis(iis);
			Assert.Equal(expected, new Scanport().Execute());
		}

		[Theory]
		[InlineData("EdmWS/1.0", ErrorCodes.SUCCESS)]
		[InlineData("Microsoft-IIS/5.0", ErrorCodes.ERROR_INSTALL_FAILURE)]
		public void ScanportAsksTheServerOnAnOpenPort(string server, ErrorCodes expected)
		{
			Scanport check;
			// Port 0 lets the listener take a port, read back through web.Port, and every request
			// gets a 404 carrying the given Server header.
			using (Listener web = new Listener(0, request => Listener.Response("404 Not Found", server, "text/html", string.Empty)))
			{
				Ini("IISPORTNUMBER=" + web.Port);
				check = new Scanport();
				Assert.Equal(expected, check.Execute());
			}
			Assert.Contains("Server=" + server, check.Log.Information);
			// The log must name the server with its placeholder filled in, not a raw {0}.
			Assert.DoesNotContain("{0}", check.Log.Information);
			// Only the server "Microsoft-IIS/5.0" is expected to give the other-web-server
			// message.
			Assert.Equal(expected == ErrorCodes.SUCCESS ? string.Empty : Resources.GetString("CheckScanportOtherWS_Message"), check.Message);
		}
	}
}
