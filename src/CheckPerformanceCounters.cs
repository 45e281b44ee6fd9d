/*
 * Warns when performance counter registration looks out of step. The Perflib "Last Counter" and
 * "Last Help" values must equal the index found near the end of the Counter and Help lists under
 * the 009 subkey. IsPerformanceCountersValid does the comparison, and Run turns a false result
 * into a warning with a message, a tooltip and a logged resolution.
 */
using System;
using System.Text;
using Microsoft.Win32;
using BSFrame;

namespace BootStrapper
{
    public class CheckPerformanceCounters : BSFrame.BSCheck
    {

        public CheckPerformanceCounters()
            : base()
        {
            this.Action = BootStrapper.Resources.GetString("CheckPerformanceCounters_Action");
            this.HelpKeyword = "HELPID_CheckPerformanceCounters.htm";
        }


        private bool IsPerformanceCountersValid()
        {

            bool retValue = false;

            try
            {
                RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Perflib");

                if (rootKey == null)
                {
                    return false;
                }

                // These casts throw when a value is missing or is not an integer. The catch below
                // then reports the counters as invalid, as it does for a missing 009 subkey.
                int lastCounter = (int)rootKey.GetValue("Last Counter");
                int lastHelp = (int)rootKey.GetValue("Last Help");

                RegistryKey counterKey = rootKey.OpenSubKey(@"009");

                string[] counter = (string[])counterKey.GetValue("Counter");
                string[] help = (string[])counterKey.GetValue("Help");
                counterKey.Close();
                rootKey.Close();

                int countervalue = -1;
                int helpvalue = -1;

                // Takes the entry two from the end. For example, a Counter list ending "1846",
                // "Name" yields 1846, which must equal Last Counter. Lists shorter than two
                // entries leave -1.
                if (counter != null && counter.Length >= 2)
                {
                    countervalue = Int32.Parse(counter[counter.Length - 2]);
                }
                if (help != null && help.Length >= 2)
                {
                    helpvalue = Int32.Parse(help[help.Length - 2]);
                }

                // Both pairs must match; a single mismatch reports the counters as invalid.
                if (lastCounter == countervalue && lastHelp == helpvalue)
                {
                    retValue = true;
                }
            }
            catch
            {
                retValue = false;
            }

            return retValue;
        }

        protected override BSFrame.ErrorCodes Run()
        {
            // Starts as success; only an invalid result downgrades it.
            this.Result = BSFrame.ErrorCodes.SUCCESS;

            BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("Information"), true);

            if (!IsPerformanceCountersValid())
            {
                this.Result = BSFrame.ErrorCodes.CHECK_FAILED_WARN;
                this.Message = BootStrapper.Resources.GetString("CheckPerformanceCounters_Message");
                this.ToolTip = BootStrapper.Resources.GetString("CheckPerformanceCounters_ToolTip");
                BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("RESOLUTION_CheckPerformanceCounters"), true);
            }

            BSFrame.Utility.LogMessage("  ");
            return this.Result;
        }
    }
}
