/*
 * Fails when the first IIS web site is bound to a specific IP address rather than to all
 * addresses. The result starts as the not-admin code. That code stays when IIS is older than
 * IIS_51WINXP and is restored on any metabase error. GetComputerDomainName returns the name of the
 * parent of the machine's WinNT directory entry, or an empty string on any error.
 */
using System;
using System.DirectoryServices;
using BSFrame;

namespace BootStrapper
{
	public class CheckIISIPAddress : BSCheck
	{
		public CheckIISIPAddress()
		{
			Action = Resources.GetString("CheckIISIPAddress_Action");
			HelpKeyword = "HELPID_CheckIISIPAddress.htm";
		}

        public static string GetComputerDomainName()
        {
            string strDomainName = string.Empty;
            try
            {
                DirectoryEntry dirEnt = new DirectoryEntry("WinNT://" + Environment.MachineName);
                strDomainName = dirEnt.Parent.Name;
            }
            catch
            {
            }

            return strDomainName;
        }

		protected override ErrorCodes Run()
		{
            //If we don't find IIS, we should fail
            Result = ErrorCodes.PMP_ERROR_IISNOTADMIN;
			Utility.LogMessage(Resources.GetString("Information"), true);
			
            if(IISVersion >= IISVer.IIS_51WINXP)
			{
				Result = ErrorCodes.DCC_ERROR_SUCCESS;
				try
				{
					DirectoryEntry w3svc = new DirectoryEntry("IIS://LocalHost/W3SVC/1");
					// Only the first ServerBindings entry is examined, and any further bindings on
					// the site are not checked.
					string strServerBindingTag = w3svc.Properties["ServerBindings"][0].ToString();
					w3svc.Close();

                    Utility.LogMessage(string.Format(Resources.GetString("LOG_IISDefaultServerBindings"), strServerBindingTag), true);

					//Look for IP Address by finding first colon
					string[] arrValues = strServerBindingTag.Split(':'); //Find the IP Address
					// A binding of :80: has an empty first part and passes. An entry with an
					// address before the first colon fails.
					if( (arrValues != null) && (arrValues.Length > 0) && (arrValues[0].Length > 0) )
					{
                        Result = ErrorCodes.PMP_ERROR_IISHASIPADDRESS;
                        Message = Resources.GetString("CheckIISIPAddress_Message");
                        ToolTip = Resources.GetString("CheckIISIPAddress_ToolTip");
					}
				}
				catch(Exception Ex)
				{	
                    Result = ErrorCodes.PMP_ERROR_IISNOTADMIN;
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
