using System;
using System.Text;
using Microsoft.Win32;
using BSFrame;
using System.Management;

namespace BootStrapper
{
    public class CheckRebootNeeded : BSFrame.BSCheck
    {
        // Methods begin
        ///<summary>
        /// The constructor of the check
        ///</summary>
        public CheckRebootNeeded()
            : base()
        {
            this.Action = BootStrapper.Resources.GetString("CheckRebootNeeded_Action");
            this.HelpKeyword = "HELPID_CheckRebootNeeded.htm";
        }

        /// <summary>
        /// Check if we need to reboot system based on registry
        /// at HKLM\System\CurrentControlSet\Control\Session Manager, value PendingFileRenameOperations
        /// we want to detect that we really updated files during installation and 
        /// Windows has put something in queue that files are going to be renamed on next reboot. 
        /// </summary>
        /// <returns></returns>
        private bool IsRebootNeeded()
        {
            // A registry read failure is treated as "no reboot pending".
            bool retVal = false;

            try
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Session Manager");

                // Consider it is not set if no key is found.
                if (regKey == null)
                {
                    return false;
                }

                // The queued renames are the PendingFileRenameOperations value, whatever its contents.
                if (regKey.GetValue("PendingFileRenameOperations") != null)
                {
                    retVal = true;
                }
            }
            catch
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Predicts a reboot when the MDAC version is below 2.71. For example, 2.70 returns true
        /// and 2.71 or 2.8 returns false. A version string that cannot be parsed returns false.
        /// </summary>
        public static bool WillRebootBeNeeded()
        {
            bool retVal = false;

            try
            {
                System.Version curMDACversion = new System.Version(BSFrame.Utility.GetMDACVersion());

                if (decimal.Parse(curMDACversion.Major + "." + curMDACversion.Minor,
                    System.Globalization.CultureInfo.InvariantCulture) < 2.71m)
                {
                    retVal = true;
                }
            }
            catch
            {
            }

            return retVal;
        }

        // Methods begin
        /// <summary>
        /// The method to run the CheckRebootNeeded function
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

            // The RunOnce entry is checked first and wins over the other causes. Each branch sets
            // its own message, and only the first match is reported.
            if (RegistryUtil.ValueExists(RegistryUtil.Root.ROOT_HKLM, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", "ADMSetup"))
            {
                this.Result = BSFrame.ErrorCodes.CHECK_FAILED_WARN;
                this.Message = BootStrapper.Resources.GetString("PendingRebootNeeded_Message");
                this.ToolTip = BootStrapper.Resources.GetString("PendingRebootNeeded_ToolTip");
                BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("RESOLUTION_RebootNeeded"), true);
            }
            else if (IsRebootNeeded())
            {
                this.Result = BSFrame.ErrorCodes.CHECK_FAILED_WARN;
                this.Message = BootStrapper.Resources.GetString("CheckRebootNeeded_Message");
                this.ToolTip = string.Format(
                    BootStrapper.Resources.GetString("CheckRebootNeeded_ToolTip"),
                    BSFrame.Utility.Arguments.GetValue(IniUtil.BOOTSECTION, "PRODUCTNAME"));
                BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("RESOLUTION_RebootNeeded"), true);
            }
            else if (WillRebootBeNeeded())
            {
                this.Result = BSFrame.ErrorCodes.CHECK_FAILED_INFORMATION_EXCLAMATION;
                this.Message = BootStrapper.Resources.GetString("CheckRebootNeeded_MDAC_Message");
                this.ToolTip = BootStrapper.Resources.GetString("CheckRebootNeeded_MDAC_ToolTip");
                BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("RESOLUTION_RebootWillBeNeeded"), true);
            }

            BSFrame.Utility.LogMessage("  ");

            return this.Result;
        }
        // method ends

    }
}
