/*
 * Logs the operating system description from OperatingSystemInfo and always returns success. It
 * uses the help page keyword of the log-gathering check.
 */
using System;
using BSFrame;


namespace BootStrapper
{
	public class CheckOSInfo : BSCheck
	{
        public CheckOSInfo()
		{
            Action = Resources.GetString("CheckOSInfo_Action");
            HelpKeyword = "HELPID_CheckGatherLogFiles.htm";
		}

		protected override ErrorCodes Run()
		{
			Result = ErrorCodes.DCC_ERROR_SUCCESS;

			Utility.LogMessage(Resources.GetString("Information"), true);
			Utility.LogMessage(OperatingSystemInfo.GetInstance().ToString());
            Utility.LogMessage("  ");

			return Result;
		}
	}
}
