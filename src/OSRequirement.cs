using System;
using System.Text;
using BSFrame;
using Microsoft.Win32;

namespace BootStrapper
{
    /// <summary>
    /// Checks for common bootstrapper parameters. Also checks if OS supplied in the setup file is valid
    /// </summary>
    public class OSRequirement : BSCheck
    {
        public OSRequirement() : base()
        {
            Action = Resources.GetString("CheckOS_Action");
            HelpKeyword = "HELPID_CheckOS.htm";
        }

        /// <summary>
        /// Checks if OS is Tablet PC or not. Tablet OS Type is the same as other Desktop OS.
        /// To find out if a OS is XP Tablet, we are checking for the existence of 
        /// HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\Tablet PC\\Ident registry key.
        /// </summary>
        /// <returns></returns>
        public bool IsXPTablet()
        {
            // Stays false for any OS other than XP, and also when the key or its Ident value is
            // missing.
            bool bIsXPTablet = false;

            OS os = OperatingSystemInfo.GetOSType();
            if (os == OS.WinDesk_WinXP)
            {
                try
                {
                    RegistryKey rkTabletOS = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Tablet PC");
                    if (rkTabletOS != null)
                    {
                        // A missing Ident value makes GetValue return null, so ToString throws;
                        // the empty catch turns that into false.
                        string strIdent = rkTabletOS.GetValue("Ident").ToString();
                        rkTabletOS.Close();
                        if (strIdent != null && strIdent.Length > 0)
                            bIsXPTablet = true;
                    }
                }
                catch { }

            }

            return bIsXPTablet;

        }

        /// <summary>
        /// Checks if OS is Media Center or not. Media center OS Type is the same as other Desktop OS.
        /// To find out if a OS is XP Media Center, we are checking for the existence of 
        /// HKEY_LOCAL_MACHINE Software\\Microsoft\\Windows\\CurrentVersion\\Media Center\\Ident registry key.
        /// </summary>
        /// <returns></returns>
        public bool IsXPMedialCenter()
        {
            // Same pattern as IsXPTablet: false unless XP has a non-empty Ident value under the
            // Media Center key.
            bool bIsXPMedialCenter = false;

            OS os = OperatingSystemInfo.GetOSType();
            if (os == OS.WinDesk_WinXP)
            {
                try
                {
                    RegistryKey rkMediaCenter = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center");
                    if (rkMediaCenter != null)
                    {
                        string strIdent = rkMediaCenter.GetValue("Ident").ToString();
                        rkMediaCenter.Close();
                        if (strIdent != null && strIdent.Length > 0)
                            bIsXPMedialCenter = true;
                    }
                }
                catch { }

            }

            return bIsXPMedialCenter;

        }

        /// <summary>
        /// Checks if OS is Windows Server 2008 Standard(Essential Business Server Edition) or not.
        /// </summary>
        /// <returns></returns>
        public bool Is2008EssentialBusinessServer()
        {

            bool bIs2008Essential = false;

            uint sku = OperatingSystemInfo.GetInstance().OperatingSystemSKU;

            // The Essential Business Server editions are the product numbers 30, 31 and 32.
            if ((sku == 30) ||
                (sku == 31) ||
                (sku == 32))
            {
                bIs2008Essential = true;
            }
            return bIs2008Essential;
        }

        /// <summary>
        /// Checks if OS is Windows Server Essentials Edition.
        /// </summary>
        /// <returns></returns>
        public bool IsWinServerEssentials()
        {

            bool bIsWinServerEssentials = false;

            uint suiteMask = OperatingSystemInfo.GetInstance().SuiteMask;

            // Both bits 0x1 and 0x20 must be set; any other bits may be set as well.
            if (((suiteMask & 0x00000001) != 0) && ((suiteMask & 0x00000020) != 0))
            {
                bIsWinServerEssentials = true;
            }
            return bIsWinServerEssentials;
        }

        
        /// <summary>
        /// Run the check.
        /// </summary>
        /// <returns>Result code</returns>
        protected override ErrorCodes Run()
        {
            // The OS description is logged before any rule runs, so it is in the log whatever the
            // outcome.
            Log.Information += OperatingSystemInfo.GetInstance().ToString() + Environment.NewLine;
            Result = ErrorCodes.SUCCESS;

            OS os = OperatingSystemInfo.GetOSType();

            // Check minimum OS type
            if (os < OS.WinDesk_WinXP ||
                (os == OS.WinServ_Win2003 && (int)OperatingSystemInfo.GetOSServicePack() < 1) ||
                (os == OS.WinDesk_WinXP && (int)OperatingSystemInfo.GetOSServicePack() < 2))
            {
                Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                Message = Resources.GetString("CheckOS_Gen_Unsupported_Message");
                ToolTip = Resources.GetString("CheckOS_Unsupported_ToolTip");

            }
            else if ((OperatingSystemInfo.GetInstance().SuiteMask & 0xE400) != 0)
            {
                Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                Message = Resources.GetString("CheckOS_Unsupported_Message");
                ToolTip = Resources.GetString("CheckOS_Unsupported_ToolTip");
            }
            // Server Core installations are not supported
            else if (os == OS.WinServ_Win2008x64 &&
                (OperatingSystemInfo.GetInstance().OperatingSystemSKU == 12 ||
                OperatingSystemInfo.GetInstance().OperatingSystemSKU == 13 ||
                OperatingSystemInfo.GetInstance().OperatingSystemSKU == 14))
            {
                Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                Message = Resources.GetString("CheckOS_Unsupported_Message");
                ToolTip = Resources.GetString("CheckOS_Unsupported_ToolTip");
            }
            else if (((OperatingSystemInfo.GetInstance().SuiteMask & 0x0080) != 0 && os != OS.WinServ_Win2012) ||
                (IsXPMedialCenter() || IsXPTablet() || Is2008EssentialBusinessServer() || IsWinServerEssentials()))
            {
                Result = ErrorCodes.BS_CANCELLED_ERROR;
                Message = Resources.GetString("CheckOS_Unsupported_Message");
                ToolTip = Resources.GetString("CheckOS_Unsupported_ToolTip");                
            }
            // Restrict Productstream to Windows Server 2003 R2 and Windows Server 2008
            else if ((OperatingSystemInfo.GetInstance().SuiteMask & 0x0200) != 0)
            {
                // Result is the same in both cases below; the setup title only picks which message
                // the user sees.
                Result = ErrorCodes.BS_CANCELLED_ERROR;

                // A null title skips the match and leads to the limited-support message.
                string strSetupTitle = Arguments.Instance.GetValue("SETUP", "SETUP_TITLE");

                if ((strSetupTitle != null) &&
                    ((strSetupTitle.IndexOf("Productstream", System.StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (strSetupTitle.IndexOf("Professional", System.StringComparison.OrdinalIgnoreCase) >= 0)))
                {
                    Message = Resources.GetString("CheckOS_Unsupported_Message");
                    ToolTip = Resources.GetString("CheckOS_Unsupported_ToolTip");
                }
                else
                {
                    Message = Resources.GetString("CheckOS_Limited_Support_Message");
                    ToolTip = Resources.GetString("CheckOS_Limited_Support_ToolTip");
                }
            }
            else if (os == OS.WinServ_Win2008)
            {
                string strSetupTitle = Arguments.Instance.GetValue("SETUP", "SETUP_TITLE");

                if (strSetupTitle != null)
                {
                    if ((strSetupTitle.IndexOf("(Server)", System.StringComparison.OrdinalIgnoreCase) >= 0) &&
                        ((strSetupTitle.IndexOf("Workgroup", System.StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (strSetupTitle.IndexOf("Professional", System.StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (strSetupTitle.IndexOf("Basic", System.StringComparison.OrdinalIgnoreCase) >= 0)))
                    {
                        // On Server 2008 with a matching title, the check fails only when SQL is
                        // local and no local vault instance exists; every other case keeps
                        // SUCCESS.
                        if (!SQLUtil.IsSQLRemote() && !AutodeskVaultInstance.IsLocalAutodeskVaultInstanceFound())
                        {                           
                            Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                            Message = Resources.GetString("CheckSQLServerSupportedOSType_Message");
                            ToolTip = Resources.GetString("CheckOS_Limited_Support_ToolTip");
                        }
                    }
                }
            }

            return Result;
        }
    }
}
