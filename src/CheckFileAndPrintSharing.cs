/*
 * Fails the check when the lanmanserver service is absent or not running. A second helper judges
 * sharing from the output of nbtstat -n, looking for the local machine's name registered with the
 * <20> tag.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;

using BSFrame;

namespace BootStrapper
{
	/// <summary>
	/// Summary description for CheckFileAndPrintSharing.
	/// </summary>
	public class CheckFileAndPrintSharing : BSCheck
	{
		public CheckFileAndPrintSharing()
		{
			Action = Resources.GetString("CheckFileAndPrintSharing_Action");
			HelpKeyword = "HELPID_CheckFileAndPrintSharing.htm";
		}

		private bool IsLanManServerRunning()
		{
			ServiceController[] services = ServiceController.GetServices();
			foreach(ServiceController service in services)
			{
				// Service names are lower-cased before the comparison, and the search stops at the
				// first lanmanserver entry whether it is running or not.
				if (service.ServiceName.ToLower().Equals("lanmanserver"))
				{
					if (service.Status == ServiceControllerStatus.Running)
						return true;
					else
						break;
				}
			}

			return false;
		}

		private bool IsFilePrintSharingEnabled()
		{
			bool bEnable = false;
			try
			{
				Process proc = new Process();
				proc.StartInfo.FileName = "nbtstat";
				proc.StartInfo.Arguments = "-n";
				proc.StartInfo.CreateNoWindow = true;
				proc.StartInfo.UseShellExecute = false;
				proc.StartInfo.RedirectStandardOutput = true;

				proc.Start();
				// The output is read to the end before WaitForExit, so the child process cannot
				// block on a full output pipe.
				StreamReader reader = proc.StandardOutput;
				string strOutput = reader.ReadToEnd();
				proc.WaitForExit();

				// Splitting on both the CR and LF characters leaves empty pieces between them,
				// which the length test below skips.
				string[] strTokens = strOutput.Split(Environment.NewLine.ToCharArray());
				if(strTokens != null && strTokens.Length > 0)
				{
					for(int i=0; i<strTokens.Length; i++)
					{
						string strToken = strTokens[i].Trim();
						if (strToken.Length > 0)
						{
							// A line counts only if it starts with the machine name and contains
							// <20> after position zero. Any exception, such as nbtstat failing to
							// start, gives false.
							if (strToken.StartsWith(Environment.MachineName))
							{
								if (strToken.IndexOf("<20>") > 0)
								{
									bEnable = true;
									break;	
								}
							}
						}
					}
				}
			}
			catch
			{
				bEnable = false;
			}

			return bEnable;
		}

		protected override ErrorCodes Run()
		{
			Result = ErrorCodes.Success;

			Utility.LogMessage(Resources.GetString("Information"), true);

			if (!IsLanManServerRunning())
			{
				Result = ErrorCodes.ValidationFailed;
				Message = Resources.GetString("CheckFileAndPrintSharing_Message");
				ToolTip = Resources.GetString("CheckFileAndPrintSharing_ToolTip");
				Utility.LogMessage(Resources.GetString("RESOLUTION_CheckFileAndPrintSharing"), true);
			}

			Utility.LogMessage("   ");
			return Result;
		}
	}
}
