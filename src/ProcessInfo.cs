/*
 * Writes a two-column table of running processes, with name and command line, into
 * Log.Information. For OS types older than WinDesk_WinXP it uses Process.GetProcesses; otherwise
 * it queries WMI Win32_Process for Name and CommandLine. The check returns SUCCESS unless
 * enumeration throws. In that case it sets Message, writes an error log item and returns
 * ERROR_INSTALL_FAILURE.
 */
using System;
using System.Text;
using BSFrame;
using System.Diagnostics;
using System.Management;

namespace BootStrapper
{
    /// <summary>
    /// Class collects the process information on the system and prints it onto logs.
    /// </summary>
    public class ProcessInfo : BSCheck
    {
        public ProcessInfo(): base()
        {
            Action = Resources.GetString("CheckProcessInfo_Action");
            HelpKeyword = "HELPID_CheckGatherLogFiles.htm";
        }

        /// <summary>
        /// Run method which does actual logging.
        /// </summary>
        /// <returns></returns>
        protected override ErrorCodes Run()
        {
            Result = ErrorCodes.SUCCESS;

            //Fetch the all Process information and log it onto logfile.
            try
            {                                
                // "{0,-20} : {1,-50}" left-aligns and pads each column without truncating. For
                // example, "svchost.exe" (11 chars) gets 9 trailing spaces, but a longer name
                // pushes the separator right.
                Log.Information += String.Format("{0,-20} : {1,-50}",
                                Resources.GetString("ProcessHeader_Name"),
                                Resources.GetString("ProcessHeader_CommandLine")) + Environment.NewLine;


                if (OperatingSystemInfo.GetOSType() < OS.WinDesk_WinXP)
                {
                    Process[] allProcesses = Process.GetProcesses();

                    foreach (Process proc in allProcesses)
                    {
                        Log.Information += String.Format("{0,-20} : {1,-50}",
                                                proc.ProcessName, proc.StartInfo.FileName +
                                                " " + proc.StartInfo.Arguments) + Environment.NewLine;

                    }
                }
                else
                {
                    String strName = null;
                    String strCommandLine = null;
                    // The WMI query is used from WinDesk_WinXP on; it returns every Win32_Process
                    // property, of which only Name and CommandLine are read.
                    SelectQuery query = new SelectQuery("Win32_Process");
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                    ManagementObjectCollection processes = searcher.Get();
                    foreach (ManagementObject proc in processes)
                    {
                        // Reset on each row so a missing property prints empty instead of carrying
                        // over the previous process's value; String.Format renders null as an
                        // empty string.
                        strName = null;
                        strCommandLine = null;
                        if (proc["Name"] != null)
                            strName = proc["Name"].ToString();

                        // CommandLine can be null, for example for processes whose details cannot
                        // be read, so each property is null-checked before ToString.
                        if (proc["CommandLine"] != null)
                            strCommandLine = proc["CommandLine"].ToString();

                        Log.Information += String.Format("{0,-20} : {1,-50}",
                                                strName, strCommandLine) + Environment.NewLine;
                        // Each ManagementObject is disposed as soon as its row is logged, and the
                        // collection and searcher after the loop, to release WMI resources.
                        proc.Dispose();
                    }
                    processes.Dispose();
                    searcher.Dispose();
                }
            }

            catch (Exception ex)
            {
                // Rows already appended to Log.Information stay in place; the exception text
                // becomes the check's Message.
                Message = ex.Message;
                ErrorLogItem item = new ErrorLogItem();
                item.Title = Resources.GetString("Exception");
                item.Message = ex.Message;
                item.Trace = ex.StackTrace;
                LogUtil.Instance.WriteMessage(item);
                Result = ErrorCodes.ERROR_INSTALL_FAILURE;
            }
                               
           

            return Result;
        }
        	
    }
}
