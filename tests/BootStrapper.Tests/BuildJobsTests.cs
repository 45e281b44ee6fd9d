using BSFrame;
using Xunit;

namespace BootStrapper.Tests
{
	public class BuildJobsTests : Host
	{
		[Fact]
		public void OSInfoLogsTheWindowsFacts()
		{
			Windows("6.1", "Service Pack 1", "ServerNT");
			OSInfo check = new OSInfo();
			Assert.Equal(ErrorCodes.SUCCESS, check.Execute());
			Assert.Contains("WinServ_Win2008x64", check.Log.Information);
			Assert.Contains("Service Pack 1", check.Log.Information);
		}
	}
}
