/*
 * Fails when the virtual directory named in the INI file, or the default name, requires SSL.
 * IsSSLRequired is also used by CheckIISDefaultPort on the site root to choose between https and
 * http. IIS 1.0 and 2.0 report an unsupported version.
 */
using System;
using System.DirectoryServices;
using BSFrame;

namespace BootStrapper
{
	public class CheckIISSSLEnabled : BSCheck
    {
        public CheckIISSSLEnabled()
        {
            Action = Resources.GetString("CheckIISSSLEnabled_Action");
            HelpKeyword = "HELPID_CheckIISSSLEnabled.htm";
        }

        /// <summary>
        /// Reads AccessSSLFlags from the given metabase path and treats any value other than 0 as
        /// requiring SSL, whichever bits are set. A path or property that cannot be read returns
        /// false, so an absent directory counts as not requiring SSL.
        /// </summary>
        public static bool IsSSLRequired(string strVirtualDirPath)
        {
            bool bRequireSSL = false;

            try
            {
                DirectoryEntry dir = new DirectoryEntry(strVirtualDirPath);
                string strAccessSSLFlags = dir.Properties["AccessSSLFlags"][0].ToString();

                if(strAccessSSLFlags != "0")
                {
                    bRequireSSL = true;
                }
            }
            catch
            {
            }

            return bRequireSSL;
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
                try
                {
                    string autodeskVirtualDir = Utility.Arguments.GetValue(IniUtil.MSDESECTION, "AUTODESKVIRTUALDIR");
                    if (autodeskVirtualDir == null || autodeskVirtualDir.Length == 0)
                    {
                        autodeskVirtualDir = "AutodeskDM";
                    }

                    // IsSSLRequired catches its own errors, so the catch below sees only failures
                    // from reading the INI values, the resources or the log.
                    if (IsSSLRequired("IIS://LocalHost/W3SVC/1/ROOT/" + autodeskVirtualDir))
                    {
                        Result = ErrorCodes.PMP_ERROR_IISSSLENABLED;
                        Message = Resources.GetString("CheckIISSSLEnabled_Message");
                        ToolTip = Resources.GetString("CheckIISSSLEnabled_ToolTip");
                        Utility.LogMessage(string.Format(Resources.GetString("RESOLUTION_CheckIISSSLEnabled"), 
                            Utility.Arguments.GetValue(IniUtil.BOOTSECTION, "PRODUCTNAME")), true);
                    }
                }
                catch (Exception Ex)
                {
                    Result = ErrorCodes.PMP_ERROR_IISSSLENABLED;
                    Message = Ex.Message;
                    Utility.LogMessage(Resources.GetString("Exception"));
                    Utility.LogMessage(Ex.Message);
                    Utility.LogMessage(Ex.StackTrace);
                }
            }

            Utility.LogMessage("   ");

			return Result;
		}			
	}
}
