/*
 * Fails when the first IIS web site has ISAPI filters configured directly under it. Run walks the
 * children of the W3SVC/1 metabase node. Inside each child whose schema class is IIsFilters, it
 * logs every filter's name. One filter is enough to set the found code, after which the message
 * and tooltip are set and the scan stops. IIS 1.0 and 2.0 report an unsupported version, and any
 * metabase error is reported with the same found code and the exception's message.
 */
using System;
using System.DirectoryServices;
using BSFrame;

namespace BootStrapper
{
	public class CheckIISFilters : BSCheck
	{
		public CheckIISFilters()
		{
			Action = Resources.GetString("CheckIISFilters_Action");
            HelpKeyword = "HELPID_CheckIISFilters.htm";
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

                    //Look for ISAPI Filters
                    foreach (DirectoryEntry entry in w3svc.Children)
                    {
                        // Only children of this schema class are searched for filters; all other
                        // children are closed and skipped.
                        if (entry.SchemaClassName == "IIsFilters")
                        {
                            foreach (DirectoryEntry filter in entry.Children)
                            {
                                Utility.LogMessage(filter.Name);
                                filter.Close();
                                Result = ErrorCodes.PMP_ERROR_IISFILTERS_FOUND;
                            }

                            // An IIsFilters node with no children leaves Result at success, so the
                            // outer loop goes on to the remaining children.
                            if (Result == ErrorCodes.PMP_ERROR_IISFILTERS_FOUND)
                            {
                                Message = Resources.GetString("CheckIISFilters_Message");
                                ToolTip = string.Format(Resources.GetString("CheckIISFilters_ToolTip"), 
                                    Utility.Arguments.GetValue(IniUtil.BOOTSECTION, "PRODUCTNAME"));
                                Utility.LogMessage(Resources.GetString("RESOLUTION_CheckIISFilters"), true);
                                entry.Close();
                                break;
                            }
                        }
                        entry.Close();
                    }
                    w3svc.Close();
                }
                catch (Exception Ex)
                {
                    Result = ErrorCodes.PMP_ERROR_IISFILTERS_FOUND;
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
