/*
 * Checks whether the virtual directory named in the INI file, or the default name, already exists
 * under the first IIS web site. An existing directory is reported as a conflict. Run builds the
 * metabase path and forces a bind. A successful bind sets the exists code, plus a message and
 * tooltip naming the directory and the product. IIS 1.0 and 2.0 report an unsupported version, and
 * a directory that is absent leaves success.
 */
using System;
using System.DirectoryServices;
using BSFrame;

namespace BootStrapper
{
	public class CheckIISAutodeskPLMExistence : BSCheck
	{
		public CheckIISAutodeskPLMExistence()
		{
            // The action text uses the raw INI value, without the default name that Run falls back
            // to when the value is empty.
            Action = string.Format(Resources.GetString("CheckIISAutodeskPLMExistence_Action"),
                Utility.Arguments.GetValue(IniUtil.MSDESECTION, "AUTODESKVIRTUALDIR"));
            HelpKeyword = "HELPID_CheckIISAutodeskPLMExistence.htm";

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
                string autodeskVirtualDir = Utility.Arguments.GetValue(IniUtil.MSDESECTION, "AUTODESKVIRTUALDIR");
                if (autodeskVirtualDir == null || autodeskVirtualDir.Length == 0)
                {
                    autodeskVirtualDir = "AutodeskDM";
                }

                DirectoryEntry dir;
                try
                {
                    dir = new DirectoryEntry("IIS://LocalHost/W3SVC/1/ROOT/" + autodeskVirtualDir);

                    // DirectoryEntry binds lazily, so reading NativeObject is what tests whether
                    // the path exists. A missing path raises a COMException, which the first catch
                    // swallows, so success stands as the passing result.
                    if (dir != null && dir.NativeObject != null)
                    {
                        Result = ErrorCodes.PMP_ERROR_IISAUTODESKPLM_EXISTS;
                        Message = string.Format(Resources.GetString("CheckIISAutodeskPLMExistence_Message"), autodeskVirtualDir);
                        ToolTip = string.Format(Resources.GetString("CheckIISAutodeskPLMExistence_ToolTip"),
                            autodeskVirtualDir, Utility.Arguments.GetValue(IniUtil.BOOTSECTION, "PRODUCTNAME"));
                        Utility.LogMessage(string.Format(Resources.GetString("RESOLUTION_CheckIISAutodeskPLMExistence"), 
                            autodeskVirtualDir, Utility.Arguments.GetValue(IniUtil.BOOTSECTION, "PRODUCTNAME")), true);
                    }
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                }
                catch (Exception Ex)
                {
                    // Any other error is only logged, and the result stays success.
                    Utility.LogMessage(Resources.GetString("Exception"));
                    Utility.LogMessage(Ex.Message);
                    Utility.LogMessage(Ex.StackTrace);
                }
            }
            
            Utility.LogMessage("  ");

            return Result;
		}			
	}
}
