using System;
using System.Text;
using BSFrame;
using System.Configuration.Install;
using System.Reflection;


namespace BootStrapper
{
	/// <summary>
	/// This check installs the performance counters and measures any exceptions thrown.
	/// </summary>
	public class PerformanceCounters : BSCheck
	{
        public PerformanceCounters(): base()
        {
            Action = Resources.GetString("CheckPerformanceCounters_Action");
            HelpKeyword = "HELPID_CheckPerformanceCounters.htm";
        }

        /// <summary>
        /// Tests the performance counters installation by installing and
        /// uninstalling the installers of this assembly.
        /// </summary>
        /// <returns>returns true if the performance counter install is succesful.
        /// returns false otherwise</returns>
        private bool TestPerfDllInstall()
        {
            String thisAssemblyPath = Assembly.GetExecutingAssembly().Location;
            bool test = true;
            try
            {
                ManagedInstallerClass.InstallHelper(new string[] { thisAssemblyPath });
            }
            catch (Exception e)
            {
                test = false;
                //Add messages, inner messages to the log
                Log.Information += e.Message;
                // Appends each nested exception message to the log, so the root cause is recorded
                // after the outer message.
                while (e.InnerException != null)
                {
                    e = e.InnerException;
                    Log.Information += e.Message;
                }
            }
            finally
            {
                try
                {
                    // Always uninstalls, even after a partial install, so the test leaves no
                    // counters registered.
                    ManagedInstallerClass.InstallHelper(new string[] { @"/u", thisAssemblyPath });
                }
                catch
                {
                }
            }
            return test;
        }


        /// <summary>
        /// Run test to  validate if perforamance test passed or not.
        /// </summary>
        /// <returns></returns>
        protected override ErrorCodes Run()
        {
            Result = ErrorCodes.SUCCESS;

            if (!TestPerfDllInstall())
            {
                Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                Message = Resources.GetString("CheckPerformanceCounters_Message");
                ToolTip = Resources.GetString("CheckPerformanceCounters_ToolTip");
                Log.Information += Resources.GetString("RESOLUTION_CheckPerformanceCounters");
            }

            return Result;


             
        }

	}
}
