/*
 * Pins three results: the web service check on IIS 5 asks the ini's IISPORTNUMBER, the patch
 * checks succeed when a later product/version pair meets its minimum though an earlier one does
 * not, and the OS check judges the server edition by EditionID rather than by suite flags.
 */
using System;
using BSFrame;
using Xunit;

namespace BootStrapper.Tests
{
	/// <summary>
	/// Results that were once wrong, each pinned by a test.
	/// </summary>
	public class RegressionTests : Host
	{
		[Fact]
		public void AutodeskPLMWebServiceOnIis5AsksTheSitePort()
		{
			using (Listener web = new Listener(0, request => Listener.Response("200 OK", "Microsoft-IIS/5.0", "text/html", "<html></html>")))
			{
				Iis(5);
				Ini("IISWEBSITEID=1\nIISPORTNUMBER=" + web.Port);

				AutodeskPLMWebService check = new AutodeskPLMWebService();
				Assert.Equal(ErrorCodes.SUCCESS, check.Execute());
				Assert.Contains("StatusCode=OK", check.Log.Information);
			}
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

			// Suite flags including Enterprise don't decide it: EditionID ServerEnterprise passes,
			// while on 6.0 ServerMediumBusinessManagement was cancelled.
			Windows("5.2", "Service Pack 2", "ServerNT", "Enterprise", "BackOffice", "CommunicationServer", "Terminal Server");
			Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID", "ServerEnterprise");
			Assert.Equal(ErrorCodes.SUCCESS, new OSRequirement().Execute());
		}
	}
}
