using System;
using System.Text;
using BSFrame;
using System.ServiceProcess;

namespace BootStrapper
{
    /// <summary>
    /// Class collects the services information on the system and prints it onto logs.
    /// </summary>
    public class ServicesInfo : BSCheck
    {
        public ServicesInfo()
            : base()
        {
            Action = Resources.GetString("CheckServicesInfo_Action");
            HelpKeyword = "HELPID_CheckGatherLogFiles.htm";

        }

        /// <summary>
        /// Run method which does actual logging.
        /// </summary>
        /// <returns></returns>
        protected override ErrorCodes Run()
        {
            Result = ErrorCodes.SUCCESS;

            // Fetch the all Services information and log it onto logfile.
            ServiceController[] services = ServiceController.GetServices();
            // The header is logged only when at least one service exists.
            if (services.Length != 0)
            {
                Log.Information += String.Format("{0,-50} : {1,-20}", Resources.GetString("ServiceHeader_DisplayName"),
                                Resources.GetString("ServiceHeader_Status")) + Environment.NewLine;
            }

            for (int i = 0; i < services.Length; i++)
            {
                Log.Information += String.Format("{0,-50} : {1,-20}", services[i].DisplayName,
                                services[i].Status) + Environment.NewLine;

                // Close service controll object.
                services[i].Close();
            }
            return Result;
        }
    }
}
