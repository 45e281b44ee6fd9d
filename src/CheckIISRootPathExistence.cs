/*
 * Fails when the physical folder behind the first web site's root does not exist. The root's Path
 * property is read and its environment variables are expanded, so %SystemDrive%\inetpub\wwwroot
 * becomes a real drive path. If the read fails, the fixed default folder is tested instead. IIS
 * 1.0 and 2.0 report an unsupported version.
 */
using System;
using System.IO;
using System.DirectoryServices;
using BSFrame;

namespace BootStrapper
{
	public class CheckIISRootPathExistence : BSCheck
	{
		public CheckIISRootPathExistence()
		{
            Action = Resources.GetString("CheckIISRootPathExistence_Action");
            HelpKeyword = "HELPID_CheckIISRootPathExistence.htm";
		}

		protected override ErrorCodes Run()
		{
			Result = ErrorCodes.DCC_ERROR_SUCCESS;
			Utility.LogMessage(Resources.GetString("Information"), true);

			IISVer iisVersion = IISVersion;
            if (iisVersion == IISVer.IIS_10 || iisVersion == IISVer.IIS_20WIN2K)
            {
                Result = ErrorCodes.PMP_ERROR_IISVER_NOTSUPPORTED;
            }
            else if (iisVersion >= IISVer.IIS_51WINXP)
            {
                string defaultRootDir = @"c:\Inetpub\wwwroot";

                try
                {
                    DirectoryEntry w3svc = new DirectoryEntry("IIS://LocalHost/W3SVC/1/ROOT");

                    //Check root path
                    defaultRootDir = Environment.ExpandEnvironmentVariables(w3svc.Properties["Path"][0].ToString());
                }
                catch
                {
                    // Default if can't get the value of the web server's root path
                }

                // The folder actually tested, whether the default or the value read, is logged
                // before the test so that a failure can be traced to it.
                Utility.LogMessage(string.Format(Resources.GetString("LOG_IISDefaultRootDir"), defaultRootDir), true);
                if (!Directory.Exists(defaultRootDir))
                {
                    Result = ErrorCodes.PMP_ERROR_IISROOTPATHNODIR;
                    Message = Resources.GetString("CheckIISRootPathExistence_Message");
                    ToolTip = Resources.GetString("CheckIISRootPathExistence_ToolTip");
                    Utility.LogMessage(Resources.GetString("RESOLUTION_CheckIISRootPathExistence"), true);
                }
            }

            Utility.LogMessage("  ");

			return Result;
		}			
	}
}
