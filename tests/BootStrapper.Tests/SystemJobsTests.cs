/*
 * Tests for bootstrapper checks. Each test arranges its inputs with the inherited Host helpers
 * Windows, Reg and Ini, constructs one check and calls Execute. It then asserts on the returned
 * ErrorCodes value and on the check's Message, ToolTip or Log.Information text. Tests that arrange
 * nothing record what a check reports when the call it relies on (WMI, service control, an
 * installer) does not succeed in the test host.
 */
using System.Diagnostics;
using BSFrame;
using Xunit;

namespace BootStrapper.Tests
{
	public class SystemJobsTests : Host
	{
		private const string SessionManager = @"SYSTEM\CurrentControlSet\Control\Session Manager";
		/// <summary>
		/// Ends with a backslash so a product code such as {C1} can be appended directly to form
		/// the subkey path.
		/// </summary>
		private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

		[Fact]
		public void OSInfoLogsTheWindowsFacts()
		{
			Windows("6.1", "Service Pack 1", "ServerNT");
			OSInfo check = new OSInfo();
			Assert.Equal(ErrorCodes.SUCCESS, check.Execute());
			Assert.Contains("WinServ_Win2008x64", check.Log.Information);
			Assert.Contains("Service Pack 1", check.Log.Information);
		}

		[Fact]
		public void SystemInfoReportsTheWmiFailure()
		{
			SystemInfo check = new SystemInfo();
			Assert.Equal(ErrorCodes.BSCHECK_SYSTEM_INFO, check.Execute());
			Assert.NotEmpty(check.Message);
			Assert.Equal(string.Empty, check.Log.Information);
		}

		[Fact]
		public void ProcessInfoBeforeXPListsTheProcesses()
		{
			ProcessInfo check = new ProcessInfo();
			Assert.Equal(ErrorCodes.SUCCESS, check.Execute());
			// The trailing space means a longer process name that merely starts with the current
			// one does not satisfy the assertion.
			Assert.Contains(Process.GetCurrentProcess().ProcessName + " ", check.Log.Information);
		}

		[Fact]
		public void ProcessInfoFromXPOnFailsWithoutWmi()
		{
			// Unlike the previous test, which arranges no Windows version, 5.1 selects the path
			// that needs WMI and fails here.
			Windows("5.1", "Service Pack 2", "WinNT");
			ProcessInfo check = new ProcessInfo();
			Assert.Equal(ErrorCodes.ERROR_INSTALL_FAILURE, check.Execute());
			Assert.NotEmpty(check.Message);
		}

		[Fact]
		public void ServicesInfoFailsWithoutServiceControl()
		{
			ServicesInfo check = new ServicesInfo();
			Assert.Equal(ErrorCodes.FAILURE, check.Execute());
			Assert.Equal(string.Empty, check.Log.Information);
		}

		[Fact]
		public void MSDTCServiceFailsWithoutServiceControl()
		{
			MSDTCService check = new MSDTCService();
			Assert.Equal(ErrorCodes.FAILURE, check.Execute());
			// Only asserts the message differs from the resource text, so the test holds whatever
			// other text the failure sets.
			Assert.NotEqual(Resources.GetString("CheckMSDTCService_Message"), check.Message);
		}

		[Fact]
		public void PerformanceCountersFailsWhenTheInstallerCannotRun()
		{
			PerformanceCounters check = new PerformanceCounters();
			Assert.Equal(ErrorCodes.ERROR_INSTALL_FAILURE, check.Execute());
			Assert.Equal(Resources.GetString("CheckPerformanceCounters_Message"), check.Message);
			Assert.EndsWith(Resources.GetString("RESOLUTION_CheckPerformanceCounters"), check.Log.Information);
		}

		/// <summary>
		/// Three different key and value-name pairs, all expected to produce the same failure and
		/// message.
		/// </summary>
		[Theory]
		[InlineData(SessionManager, "PendingFileRenameOperations")]
		[InlineData(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired", null)]
		[InlineData(SessionManager + @"\FileRenameOperations", "1")]
		public void RebootNeededFailsOnAPendingRestart(string key, string name)
		{
			Ini("[SETUP]\nPRODUCT_NAME=Vault");
			Reg(SessionManager, null, null);
			Reg(key, name, "x");
			RebootNeeded check = new RebootNeeded();
			Assert.Equal(ErrorCodes.ERROR_INSTALL_FAILURE, check.Execute());
			Assert.Equal(Resources.GetString("CheckRebootNeeded_Message"), check.Message);
			// The product name comes from the PRODUCT_NAME line of the ini text.
			Assert.Contains("Vault", check.ToolTip);
		}

		[Fact]
		public void RebootNeededPutsAnEarlierSetupAtStartupFirst()
		{
			Ini("[SETUP]\nPRODUCT_NAME=Vault");
			// A setup entry under Run changes the outcome: with a pending rename also present, the
			// result is cancellation with PendingRebootNeeded_Message rather than the install
			// failure above.
			Reg(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "ADMSetup2006", "setup.exe");
			Reg(SessionManager, "PendingFileRenameOperations", new[] { "a" });
			RebootNeeded check = new RebootNeeded();
			Assert.Equal(ErrorCodes.BS_CANCELLED_ERROR, check.Execute());
			Assert.Equal(Resources.GetString("PendingRebootNeeded_Message"), check.Message);
			Assert.EndsWith("Restart the computer and run Vault setup again.", check.Log.Information);
		}

		[Theory]
		[InlineData("2.70.7713.0", ErrorCodes.BS_CANCELLED_ERROR)]
		[InlineData("2.81.1117.0", ErrorCodes.SUCCESS)]
		[InlineData("2.8", ErrorCodes.SUCCESS)]
		public void RebootNeededWantsMdac271(string mdac, ErrorCodes expected)
		{
			Reg(@"SOFTWARE\Microsoft\DataAccess", "FullInstallVer", mdac);
			Assert.Equal(expected, new RebootNeeded().Execute());
		}

		/// <summary>
		/// A missing value or any value other than 0 or 1 cancels, 0 passes and 1 fails; Message is
		/// empty only on success.
		/// </summary>
		[Theory]
		[InlineData(null, ErrorCodes.BS_CANCELLED_ERROR)]
		[InlineData(0, ErrorCodes.SUCCESS)]
		[InlineData(1, ErrorCodes.ERROR_INSTALL_FAILURE)]
		[InlineData(2, ErrorCodes.BS_CANCELLED_ERROR)]
		public void SecurityPolicyReadsEnableLUA(int? enableLua, ErrorCodes expected)
		{
			Windows("6.0", string.Empty, "ServerNT");
			// Null skips the Reg call, so the value is absent rather than set.
			if (enableLua != null)
				Reg(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA", enableLua.Value);
			SecurityPolicy check = new SecurityPolicy();
			Assert.Equal(expected, check.Execute());
			Assert.Equal(expected == ErrorCodes.SUCCESS ? string.Empty : Resources.GetString("CheckUAC_Message"), check.Message);
		}

		[Fact]
		public void SecurityPolicySkipsWindows7()
		{
			// With 6.1 the check does not run at all, so EnableLUA set to 1 has no effect.
			Windows("6.1", "Service Pack 1", "WinNT");
			Reg(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA", 1);
			Assert.Equal(ErrorCodes.FUNCTION_NOT_CALLED, new SecurityPolicy().Execute());
		}

		[Theory]
		[InlineData("10.1.0.0", "#10.0.5.0", ErrorCodes.SUCCESS)]
		[InlineData("10.0.1.0", "#10.0.1.0", ErrorCodes.SUCCESS)]
		[InlineData("10.0.0.9", "#10.0.1.0", ErrorCodes.ERROR_INSTALL_FAILURE)]
		[InlineData("9.0", "", ErrorCodes.SUCCESS)]
		[InlineData(null, "", ErrorCodes.ERROR_INSTALL_FAILURE)]
		public void Inventor10SP2ComparesTheInstalledVersion(string installed, string minimum, ErrorCodes expected)
		{
			Ini("[BOOTSTRAP]\nINVENTOR_PATCH={C1}" + minimum);
			if (installed != null)
				Reg(Uninstall + "{C1}", "DisplayVersion", installed);
			Inventor10SP2 check = new Inventor10SP2();
			Assert.Equal(expected, check.Execute());
			// ToolTip is empty on success and holds the Inventor10SP2_ToolTip resource otherwise.
			Assert.Equal(expected == ErrorCodes.SUCCESS ? string.Empty : Resources.GetString("Inventor10SP2_ToolTip"), check.ToolTip);
		}

		[Fact]
		public void MagnumSP2PassesOnTheRequiredVersion()
		{
			Ini("[BOOTSTRAP]\nMAGNUM_PATCH={M1}#2.0.0.0");
			Reg(Uninstall + "{M1}", "DisplayVersion", "2.0.1.0");
			Assert.Equal(ErrorCodes.SUCCESS, new MagnumSP2().Execute());
		}
	}
}
