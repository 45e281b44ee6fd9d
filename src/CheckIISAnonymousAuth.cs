/*
 * On IIS versions from IIS_51WINXP up, reads the AuthFlags metabase property of the first web
 * site. The check fails when the anonymous bit is clear. IIS 1.0 and 2.0 report an unsupported
 * version, and any other older version leaves success. An error while reading the property is
 * reported with the same failure code as a clear bit, using the exception text as the message.
 */
using System;
using System.DirectoryServices;
using BSFrame;

namespace BootStrapper
{
	public class CheckIISAnonymousAuth : BSCheck
	{
		public CheckIISAnonymousAuth()
        {
            Action = Resources.GetString("CheckIISAnonymousAuth_Action");
            HelpKeyword = "HELPID_CheckIISAnonymousAuth.htm";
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
                    DirectoryEntry w3svc = new DirectoryEntry("IIS://LocalHost/W3SVC/1");

                    //Check Anonymous Access is disabled
                    int iAnonymousAccess = (int) w3svc.Properties["AuthFlags"][0];
                    
                    // Only bit 0x1 is tested: AuthFlags 5 has it set and passes, while 4 lacks it
                    // and fails.
                    if( !(( iAnonymousAccess & 0x1 ) > 0) )
                    {
                        Result = ErrorCodes.PMP_ERROR_IISANONYMOUSAUTH_FAIL;
                        Message = Resources.GetString("CheckIISAnonymousAuth_Message");
                        ToolTip = Resources.GetString("CheckIISAnonymousAuth_ToolTip");
                        Utility.LogMessage(Resources.GetString("RESOLUTION_CheckIISAnonymousAuth"), true);
                    }
                }
                catch (Exception Ex)
                {
                    Result = ErrorCodes.PMP_ERROR_IISANONYMOUSAUTH_FAIL;
                    Message = Ex.Message;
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
