/*
 * Writes a table of running processes to the log, one name and command line per row. The result
 * stays success unless listing throws, in which case it becomes a warning carrying the exception
 * text. Below the LH level the list comes from Process.GetProcesses; from LH on it comes from a
 * WMI query on Win32_Process, whose CommandLine property gives the command line directly.
 */
using System;
using System.Text;
using BSFrame;
using System.Diagnostics;

namespace BootStrapper
{
    public class CheckProcessInfo : BSFrame.BSCheck
    {
        public CheckProcessInfo()
            : base()
        {
            this.Action = BootStrapper.Resources.GetString("CheckProcessInfo_Action");
            this.HelpKeyword = "HELPID_CheckGatherLogFiles.htm";
        }

        /// <summary>
        /// The method to run the CheckProcessInfo function
        /// if success, the result will return as SUCCESS
        /// If error , the error code will be return
        /// </summary>
        /// <returns>
        /// Result status will return the status of the check
        /// </returns>
        protected override BSFrame.ErrorCodes Run()
        {
            this.Result = BSFrame.ErrorCodes.SUCCESS;

            BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("Information"), true);

            try
            {
                // Both columns are left-aligned and padded, the name to 20 characters and the
                // command line to 50. Longer values are not cut, so columns can shift.
                BSFrame.Utility.LogMessage(String.Format("{0,-20} : {1,-50}",
                    BootStrapper.Resources.GetString("ProcessHeader_Name"),
                    BootStrapper.Resources.GetString("ProcessHeader_CommandLine")));
                BSFrame.Utility.LogMessage("----------------------------------------------------------------------");

                // a kind of tough issue
                // Win32_process has a property called commandline
                // use this property to get commandline through WMI
                if (OSType < BSFrame.OS.LH)
                {
                    Process[] pss = Process.GetProcesses();

                    foreach (Process p in pss)
                    {
                        // Here the second column is built from StartInfo's file name and arguments
                        // joined by a space.
                        BSFrame.Utility.LogMessage(String.Format("{0,-20} : {1,-50}", p.ProcessName, p.StartInfo.FileName + " " + p.StartInfo.Arguments));
                    }
                }
                else
                {
                    string name = null;
                    string commandline = null;

                    System.Management.SelectQuery selectQuery =
                        new System.Management.SelectQuery(@"Win32_Process");
                    System.Management.ManagementObjectSearcher searcher =
                        new System.Management.ManagementObjectSearcher(selectQuery);

                    System.Management.ManagementObjectCollection processes = searcher.Get();
                    foreach (System.Management.ManagementObject process in processes)
                    {
                        // Both values are reset for each process, so a null property logs as an
                        // empty column instead of repeating the previous process's value.
                        name = null;
                        commandline = null;

                        if (process["Name"] != null)
                        {
                            name = process["Name"].ToString();
                        }


                        if (process["CommandLine"] != null)
                        {
                            commandline = process["CommandLine"].ToString();
                        }


                        BSFrame.Utility.LogMessage(String.Format("{0,-20} : {1,-50}", name, commandline));
                        // Each ManagementObject is disposed once its row is written, and the
                        // collection and searcher follow after the loop.
                        process.Dispose();
                    }
                    processes.Dispose();
                    searcher.Dispose();
                }
            }
            catch (Exception e)
            {
                // An exception stops the listing partway; rows already logged remain, and the
                // exception text becomes the check's message.
                Message = e.Message;

                BSFrame.Utility.LogMessage(e.Message);
                BSFrame.Utility.LogMessage(e.StackTrace);

                this.Result = BSFrame.ErrorCodes.CHECK_FAILED_WARN;
            }

            // A blank line separates this check's output from the next one in the log.
            BSFrame.Utility.LogMessage("  ");

            return this.Result;
        }
    }
}
