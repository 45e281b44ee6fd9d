/*
 * Fails the check whenever the system's default web proxy has an address. It logs that address,
 * the bypass list and the bypass-local flag so the user can see what was found.
 */
using System;
using System.Text;
using System.Net;

using BSFrame;


namespace BootStrapper
{
	/// <summary>
	/// Summary description for CheckDefaultProxySettings.
	/// </summary>
	public class CheckDefaultProxySettings : BSCheck
	{
		public CheckDefaultProxySettings()
		{
			Action = Resources.GetString("CheckDefaultProxySettings_Action");
			HelpKeyword = "HELPID_CheckDefaultProxySettings.htm";
		}

		protected override ErrorCodes Run()
		{
			Result = ErrorCodes.Success;

			Utility.LogMessage(Resources.GetString("Information"), true);

			try
			{
				WebProxy defProxy = WebProxy.GetDefaultProxy();
				// A proxy with no address means no proxy is configured, which leaves Result at
				// Success.
				if (defProxy != null && defProxy.Address != null)
				{
					Result = ErrorCodes.InvalidDefaultProxySettings;
					Message = Resources.GetString("CheckDefaultProxySettings_Message");
					ToolTip = Resources.GetString("CheckDefaultProxySettings_ToolTip");
					Utility.LogMessage("ProxyURI=" + defProxy.Address, true);
					if(defProxy.BypassList != null)
					{
						// All bypass entries go on one log line, each preceded by a space, for
						// example ByPassList= *.local 10.*.
						StringBuilder bypassListStr = new StringBuilder("ByPassList=");
						foreach(string uri in defProxy.BypassList)
						{
							bypassListStr.Append(" " + uri);
						}
						Utility.LogMessage(bypassListStr.ToString(), true);
					}
					if(defProxy.BypassProxyOnLocal)
					{
						Utility.LogMessage("BypassProxyOnLocal=true", true);
					}

					Utility.LogMessage(Resources.GetString("RESOLUTION_CheckDefaultProxySettings"), true);
				}
			}
			catch (Exception ex)
			{
                // Any exception while reading the proxy also fails the check, and the exception
                // text becomes the message.
                Result = ErrorCodes.InvalidDefaultProxySettings;
				Message = ex.Message;
				Utility.LogMessage(Resources.GetString("Exception"));
				Utility.LogMessage(ex.Message);
				Utility.LogMessage(ex.StackTrace);
			}

			Utility.LogMessage("");
			return Result;
		}
	}
}
