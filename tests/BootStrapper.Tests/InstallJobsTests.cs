/*
 * Runs install steps with /bin/echo as the installer so the command line each builds can be read
 * back from the log. A test writes the setup ini, may call Check, then runs Install through the
 * helper below, which returns the first log line the install adds, in the form "name: command
 * arguments".
 */
using BSFrame;
using Xunit;

namespace BootStrapper.Tests
{
	/// <summary>
	/// The installs, run as the host does with /bin/echo standing for the installer.
	/// </summary>
	public class InstallJobsTests : Host
	{
		/// <summary>
		/// Runs the install and returns the command line it logged.
		/// </summary>
		private static string Install(BSInstall install)
		{
			// Log length before the install, so Substring keeps this install's lines alone;
			// TrimEnd then drops the \r of a CRLF line.
			int start = LogUtil.Instance.Text.Length;
			Assert.Equal(ErrorCodes.SUCCESS, install.Install());
			return LogUtil.Instance.Text.Substring(start).Split('\n')[0].TrimEnd('\r');
		}

		[Fact]
		public void ProductCodeRunsItsSectionsCommandQuietly()
		{
			// QUIET=yes appends /q, and DISPLAY_NAME replaces the section name in the log prefix,
			// unlike the SERVER test, which sets none.
			Ini("[SETUP]\nQUIET=yes\n[ADDIN]\nDISPLAY_NAME=Add-in\nINSTALL_CMD=/bin/echo\nINSTALL_CMD_ARGS=/i addin.msi /norestart");
			ProductCode install = new ProductCode("ADDIN");
			Assert.True(install.Check());
			Assert.Equal("Add-in: /bin/echo /i addin.msi /norestart /q", Install(install));
			Assert.True(install.DelayReboot);
		}

		[Fact]
		public void AnEmptyCommandFailsTheStep()
		{
			Ini("[ADDIN]\nINSTALL_CMD=");
			// An empty INSTALL_CMD gives INSTALL_FAILED even without a Check first.
			Assert.Equal(ErrorCodes.INSTALL_FAILED, new ProductCode("ADDIN").Install());
		}

		[Theory]
		[InlineData("REMOTESQL=1\nSQLSHARENAME=share\nSQLSERVERNAME=db\n[SETUP]\nPASSIVE=yes\n[MSDE]\nAUTODESKVIRTUALDIR=Vault\nSQLUSER=sa", 0,
			" /qr+ VIRTUALDIRECTORY=Vault EDMWEBSERVER=TRUE SQLUSER=sa SQLPASSWORD=SQL_PASSWORD_PLACEHOLDER REMOTESQL=TRUE SQLSHARENAME=\"share\" SQLSERVERNAME=db")]
		[InlineData("REMOTESQL=0\n[SETUP]\nQUIET=yes", 6, " SQLPASSWORD=SQL_PASSWORD_PLACEHOLDER")]
		[InlineData("[SETUP]\nQUIET=yes\n[MSDE]\nSQLPASSWORD=Secret1", 6, "***")]
		public void ServerBuildsItsCommandLineFromTheSetup(string ini, int iis, string tail)
		{
			// Every row starts with the fixed SETUP=1 ... ADDLOCAL=SERVER part; REMOTESQL=1 with
			// PASSIVE adds /qr+ and the remote SQL properties with the share name quoted, and a
			// password set under [MSDE] shows as *** in the log.
			Ini(ini + "\n[SERVER]\nINSTALL_CMD=/bin/echo\nINSTALL_CMD_ARGS=/i server.msi");
			if (iis != 0)
				Iis(iis);
			Assert.Equal("SERVER: /bin/echo /i server.msi SETUP=1 JALRANIX_SILENT_LICENSE=YES ADDLOCAL=SERVER" + tail, Install(new Server()));
		}

		[Fact]
		public void OFFICERunsOnlyWhereOfficeIsInstalled()
		{
			Ini("[OFFICE]\nINSTALL_CMD=/bin/echo\nINSTALL_CMD_ARGS=/i office.msi");
			Assert.False(new OFFICE().Check());
			// Making the Office 10.0 key exist turns Check to true; this step puts /norestart
			// before the ini's arguments.
			Reg(@"SOFTWARE\Microsoft\Office\10.0", null, null);
			OFFICE install = new OFFICE();
			Assert.True(install.Check());
			Assert.Equal("OFFICE: /bin/echo /norestart /i office.msi", Install(install));
			Assert.True(install.DelayReboot);
		}

		[Theory]
		[InlineData(null, "/i")]
		[InlineData(2, "/i")]
		[InlineData("2.0", " /fa ")]
		public void WSEInstallsOrWithOnlyItsRegistryStringRepairs(object version, string mode)
		{
			Ini("[WSE]\nINSTALL_CMD=/bin/echo\nINSTALL_CMD_ARGS=/i wse.msi\nREGISTRY=SOFTWARE\\Microsoft\\WSE\\2.0\nREGISTRYVAR=Version");
			// No value or an integer 2 keeps the /i install; the string "2.0" swaps /i for /fa, so
			// the line reads "/norestart  /fa  wse.msi" with two spaces on each side.
			if (version != null)
				Reg(@"SOFTWARE\Microsoft\WSE\2.0", "Version", version);
			WSE install = new WSE();
			Assert.True(install.Check());
			Assert.Equal("WSE: /bin/echo /norestart " + mode + " wse.msi", Install(install));
		}

		[Fact]
		public void ASPNETFiltersRunsTheFrameworkToolWhereTheFilterIsNotFound()
		{
			Ini("[ASPFILTER]\nINSTALL_CMD=echo\nINSTALL_CMD_ARGS=-i");
			// InstallRoot /bin/ joined with INSTALL_CMD echo gives /bin/echo; Check is false until
			// Iis(6) stages IIS.
			Reg(@"SOFTWARE\Microsoft\.NETFramework", "InstallRoot", "/bin/");
			Assert.False(new ASPNETFilters().Check());
			Iis(6);
			ASPNETFilters install = new ASPNETFilters();
			Assert.True(install.Check());
			Assert.Equal("ASPFILTER: /bin/echo -i", Install(install));
		}
	}
}
