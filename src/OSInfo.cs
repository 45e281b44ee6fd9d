/*
 * Always succeeds, writing the operating system description from OperatingSystemInfo into this
 * check's log so the setup log records the machine details.
 */
using System;

using BSFrame;

namespace BootStrapper
{

    /// <summary>
    /// Summary description for OSInfo.
    /// </summary>
    /// 
    //The actual class is OperatingSystemInfo

    public class OSInfo : BSCheck
    {
        public OSInfo()
        {
            this.Action = Resources.GetString("CheckOSInfo_Action");
            this.HelpKeyword = "HELPID_CheckGatherLogFiles.htm";
        }

        protected override ErrorCodes Run()
        {
            Result = ErrorCodes.SUCCESS;
            Log.Information = OperatingSystemInfo.GetInstance().ToString();
            return Result;
        }
    }
}
