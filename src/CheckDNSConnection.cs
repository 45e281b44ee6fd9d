/*
 * Passes when the local host name resolves through DNS and the first address returned is IPv4,
 * logging the host name and every resolved address along the way.
 */
using System;
using System.Net;
using System.Net.Sockets;

using BSFrame;


namespace BootStrapper
{
	/// <summary>
	/// Summary description for CheckDNSConnection.
	/// </summary>
	public class CheckDNSConnection : BSCheck
	{
		public CheckDNSConnection()
		{
			Action = Resources.GetString("CheckDNSConnection_Action");
			HelpKeyword = "HELPID_CheckDNSConnection.htm";
		}

		protected override ErrorCodes Run()
		{
			Result = ErrorCodes.Success;

			Utility.LogMessage(Resources.GetString("Information"), true);

			try
			{	
				Utility.LogMessage(string.Format(Resources.GetString("LOG_HostNameFromDNS"), Dns.GetHostName()), true);
			
				IPHostEntry ipInfo = Dns.Resolve(Dns.GetHostName());
				if (ipInfo == null ||  ipInfo.AddressList.Length == 0)
				{
					// An empty result and a first address that is not IPv4 both throw a bare
					// exception, so every failure, resolver errors included, ends in the single
					// catch below.
					throw new Exception();
				}

                Utility.LogMessage(string.Format(Resources.GetString("LOG_HostIPAddressesFromDNS"), Dns.GetHostName()), false);
				foreach(IPAddress addr in ipInfo.AddressList)
				{
					Utility.LogMessage("\t" + addr.ToString());
				}

				IPAddress ip = ipInfo.AddressList[0];
				if (ip.AddressFamily != AddressFamily.InterNetwork)
				{
					throw new Exception();
				}

			}
			catch (Exception)
			{
				// This failure reports InvalidDefaultProxySettings as its result code, and the
				// resolution text names the product from the PRODUCTNAME boot argument.
				Result = ErrorCodes.InvalidDefaultProxySettings;
				Message = Resources.GetString("CheckDNSConnection_Message");
				ToolTip = Resources.GetString("CheckDNSConnection_ToolTip");	
				Utility.LogMessage(string.Format(Resources.GetString("RESOLUTION_CheckDNSConnection"), Utility.Arguments.GetValue(IniUtil.BOOTSECTION, "PRODUCTNAME")), true);
			}

			Utility.LogMessage("  ");
			return Result;
		}
	}
}
