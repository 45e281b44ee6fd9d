/*
 * Pins how the domain controller and ASP.NET account checks end when their Windows calls can't
 * run. On a ServerNT product type the emulator check is not called; with LanmanNT, the domain
 * controller type, it logs an exception and still returns not called. The account check needs IIS,
 * and with IIS 6 its failing calls give its own code and tool tip.
 */
using BSFrame;
using Xunit;

namespace BootStrapper.Tests
{
	public class SecurityTests : Host
	{
		[Fact]
		public void PrimaryDomainControllerEmulatorIsNotCalledOffADomainController()
		{
			Windows("5.2", "Service Pack 2", "ServerNT");
			Assert.Equal(ErrorCodes.ERROR_FUNCTION_NOT_CALLED, new PrimaryDomainControllerEmulator().Execute());
		}

		[Fact]
		public void PrimaryDomainControllerEmulatorWithNoDirectoryLogsTheErrorAndStaysNotCalled()
		{
			Windows("5.2", "Service Pack 2", "LanmanNT");
			// Log length before the run, so StartsWith tests this run's first line.
			int start = LogUtil.Instance.Text.Length;
			Assert.Equal(ErrorCodes.ERROR_FUNCTION_NOT_CALLED, new PrimaryDomainControllerEmulator().Execute());
			Assert.StartsWith(Resources.GetString("Exception") + ": ", LogUtil.Instance.Text.Substring(start));
		}

		[Fact]
		public void AspNetAccountPermissionNeedsIis()
		{
			Assert.Equal(ErrorCodes.IISDependencyNotFound, new ASPNETAccountPermission().Execute());
		}

		[Fact]
		public void AspNetAccountPermissionFailsWithTheToolTipWhenTheAccountCallsFail()
		{
			Windows("5.2", "Service Pack 2", "ServerNT");
			Iis(6);
			ASPNETAccountPermission check = new ASPNETAccountPermission();
			Assert.Equal(ErrorCodes.EnableAccountPermissionForASP, check.Execute());
			Assert.Equal(Resources.GetString("CheckASPNETAccountPermission_ToolTip"), check.ToolTip);
		}
	}
}
