using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BSFrame;
using Xunit;

namespace BootStrapper.Tests
{
	/// <summary>
	/// Slips that gave wrong results, each pinned by a test that failed before its mend.
	/// </summary>
	public class SlipsTests : Host
	{
		[Fact]
		public void AutodeskPLMWebServiceOnIis5AsksTheSitePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			Task answer = Task.Run(() =>
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					NetworkStream stream = client.GetStream();
					stream.Read(new byte[4096], 0, 4096);
					byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
					stream.Write(reply, 0, reply.Length);
				}
			});
			Iis(5);
			Ini("IISWEBSITEID=1\nIISPORTNUMBER=" + port);

			AutodeskPLMWebService check = new AutodeskPLMWebService();
			Assert.Equal(ErrorCodes.SUCCESS, check.Execute());
			Assert.Contains("StatusCode=OK", check.Log.Information);
			answer.Wait(5000);
			listener.Stop();
		}

		[Theory]
		[InlineData(typeof(Inventor10SP2), "INVENTOR_PATCH")]
		[InlineData(typeof(MagnumSP2), "MAGNUM_PATCH")]
		public void PatchCheckReadsALongerVersionAfterAShorterOne(Type checkType, string key)
		{
			Reg(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{A}", "DisplayVersion", "9.0");
			Reg(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B}", "DisplayVersion", "11.0.2.123");
			Ini("[BOOTSTRAP]\n" + key + "={A}#10.0.0.0;{B}#11.0.0.0");

			BSCheck check = (BSCheck)Activator.CreateInstance(checkType);
			Assert.Equal(ErrorCodes.SUCCESS, check.Execute());
		}

		[Fact]
		public void OSRequirementTellsEssentialBusinessServerByItsEditionNotItsSuiteBits()
		{
			Windows("6.0", "Service Pack 1", "ServerNT");
			Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID", "ServerMediumBusinessManagement");
			Assert.Equal(ErrorCodes.BS_CANCELLED_ERROR, new OSRequirement().Execute());

			Windows("5.2", "Service Pack 2", "ServerNT", "Enterprise", "BackOffice", "CommunicationServer", "Terminal Server");
			Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID", "ServerEnterprise");
			Assert.Equal(ErrorCodes.SUCCESS, new OSRequirement().Execute());
		}
	}
}
