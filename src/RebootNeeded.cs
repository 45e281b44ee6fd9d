using System;
using System.Text;
using BSFrame;
using Microsoft.Win32;


namespace BootStrapper
{
    /// <summary>
    /// This check determines to the user if s/he needs to reboot the system prior to install.
    /// </summary>
    public class RebootNeeded : BSCheck
    {
        public RebootNeeded()
        {
            Action = Resources.GetString("CheckRebootNeeded_Action");
            HelpKeyword = "HELPID_CheckRebootNeeded.htm";

        }

        /// <summary>
        /// Get whether the machine needs to be rebooted or not.
        /// </summary>
        /// <returns>True - if a reboot is needed</returns>
        private bool IsRebootNeeded()
        {
            // Reasons are tested in order and stop at the first hit; any registry exception counts
            // as "no reboot needed".
            bool isRebootNeeded = false;
            try
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Session Manager");

                if (regKey == null)
                {
                    // A missing Session Manager key returns false without checking the Windows
                    // Update key.
                    return false;
                }

                // If the key is present, a restart/reboot is required.
                if (regKey.GetValue("PendingFileRenameOperations") != null)
                {
                    isRebootNeeded = true;
                }

                // Check if automatic reboot is needed after Windows Update
                if (!isRebootNeeded)
                {
                    if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired") != null)
                    {
                        isRebootNeeded = true;
                    }
                }

                if (!isRebootNeeded)
                {
                    // Check if FileRenameOperations key exists.
                    RegistryKey fileRenameKey = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Session Manager\FileRenameOperations");

                    if (fileRenameKey == null)
                    {
                        // Reached only when neither earlier source found a pending reboot; a
                        // missing key means none is pending.
                        return false;
                    }

                    String[] actValues = fileRenameKey.GetValueNames();

                    // Check if FileRenameOperations has any entries
                    if ((actValues != null) && (actValues.Length > 0))
                    {
                        isRebootNeeded = true;
                    }
                }
            }
            catch
            {
                isRebootNeeded = false;
            }

            return isRebootNeeded;
        }

        /// <summary>
        /// Checks if reboot will be needed at the end of setup.  Reboot will be
        /// needed if the installed MDAC is older than 2.71.
        /// </summary>
        /// <returns>True if reboot will be needed.</returns>
        public static bool WillRebootBeNeeded()
        {
            bool willRebootBeNeeded = false;
            try
            {
                // Accepts any "major.minor" string, its minor part read as decimal places; below
                // 2.71 (e.g. 2.70 or 1.5, but not 2.8) means a reboot will be needed. A string that
                // cannot be parsed gives false.
                Version mdacVersion = new Version(OperatingSystemInfo.GetMDACVersion());
                if (decimal.Parse(mdacVersion.Major + "." + mdacVersion.Minor, System.Globalization.CultureInfo.InvariantCulture) < 2.71m)
                {
                    willRebootBeNeeded = true;
                }
            }
            catch
            {
            }

            return willRebootBeNeeded;
        }

        /// <summary>
        /// Run the check.
        /// </summary>
        /// <returns>Result code</returns>
        protected override ErrorCodes Run()
        {
            Result = ErrorCodes.SUCCESS;
            // The Run entry is tested first, so it takes priority over the generic pending-reboot
            // result.
            if (RegistryUtil.ValueExists(RegistryUtil.Root.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "ADMSetup2006") == true)
            {
                Result = ErrorCodes.BS_CANCELLED_ERROR;
                Message = Resources.GetString("PendingRebootNeeded_Message");
                ToolTip = Resources.GetString("PendingRebootNeeded_ToolTip");
                Log.Information += String.Format(Resources.GetString("RESOLUTION_RebootNeeded"),
                                            Arguments.Instance.GetValue("SETUP", "PRODUCT_NAME"));
            }
            else if (IsRebootNeeded())
            {
                Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                Message = Resources.GetString("CheckRebootNeeded_Message");
                // The product name is put into the tooltip and the resolution text.
                ToolTip = String.Format(Resources.GetString("CheckRebootNeeded_ToolTip"),
                                        Arguments.Instance.GetValue("SETUP", "PRODUCT_NAME"));
                Log.Information += String.Format(Resources.GetString("RESOLUTION_RebootNeeded"),
                                            Arguments.Instance.GetValue("SETUP", "PRODUCT_NAME"));
            }
            else if (WillRebootBeNeeded())
            {
                Result = ErrorCodes.BS_CANCELLED_ERROR;
                Message = Resources.GetString("CheckRebootNeeded_MDAC_Message");
                ToolTip = Resources.GetString("CheckRebootNeeded_MDAC_ToolTip");
                Log.Information += Resources.GetString("RESOLUTION_RebootWillBeNeeded");
            }

            return Result;
        }
    }
}
