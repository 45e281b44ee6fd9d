/*
 * Logs every installed service's display name and status as a two-column table and returns
 * success. Failures while listing services are not caught here.
 */
using System;
using System.Text;
using BSFrame;
using System.ServiceProcess;

namespace BootStrapper
{
    public class CheckServicesInfo : BSFrame.BSCheck
    {
        public CheckServicesInfo()
            : base()
        {
            this.Action = BootStrapper.Resources.GetString("CheckServicesInfo_Action");
            this.HelpKeyword = "HELPID_CheckGatherLogFiles.htm";
        }

        /// <summary>
        /// The method to run the CheckServicesInfo function
        /// if success, the result will return as SUCCESS
        /// </summary>
        /// <returns>
        /// Result status will return the status of the check
        /// </returns>
        protected override BSFrame.ErrorCodes Run()
        {
            // Nothing below changes this result.
            this.Result = BSFrame.ErrorCodes.SUCCESS;

            BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("Information"), true);

            ServiceController[] srvcs = ServiceController.GetServices();

            // The header is written only when at least one service exists.
            if (srvcs.Length > 0)
            {
                BSFrame.Utility.LogMessage(String.Format("{0,-50} : {1,-20}",
                    BootStrapper.Resources.GetString("ServiceHeader_DisplayName"),
                    BootStrapper.Resources.GetString("ServiceHeader_Status")));
                BSFrame.Utility.LogMessage("----------------------------------------------------------------------");
            }

            for (int i = 0; i < srvcs.Length; i++)
            {
                // The display name is padded to 50 characters and the status to 20. The status
                // prints as its enum name, such as Running or Stopped.
                BSFrame.Utility.LogMessage(String.Format("{0,-50} : {1,-20}", srvcs[i].DisplayName, srvcs[i].Status));
            }

            BSFrame.Utility.LogMessage("  ");

            return this.Result;
        }
    }
}
