using System;
using System.Text;
using BSFrame;
using Microsoft.Win32;
using System.DirectoryServices;
using System.Security.AccessControl;

namespace BootStrapper
{
    /// <summary>
    /// CheckUAC class check if we support the client OSType; 
    /// return error if not. Else, check if UAC is enabled. Return Message if UAC is enabled.
    /// </summary>
    public class SecurityPolicy : BSCheck
    {
        private readonly int DISABLELUA = 0;
        private readonly int ENABLELUA = 1;

        /// <summary>
        /// The check constructor.
        /// </summary>
        public SecurityPolicy()
            : base()
        {
            Action = Resources.GetString("CheckSecurityPolicy_Action");
            HelpKeyword = "ID_UAC.htm";
        }

        /// <summary>
        /// Run the check
        /// </summary>
        /// <returns>Result Code</returns>
        protected override ErrorCodes Run()
        {
            Result = ErrorCodes.ERROR_FUNCTION_NOT_CALLED;
            OS os = OperatingSystemInfo.GetOSType();
            if (os == OS.WinDesk_Vista || 
                os == OS.WinServ_Win2008 || os == OS.WinServ_Win2008x64 )
            {
                 //Check UAC securit policy
                Result = CheckUAC();
            }
            return Result;
        }

        /// <summary>
        /// CheckUAC  checks to see if UAC setting is enabled or not.
        ///  Take different actions depend on the setting.
        /// </summary>
        /// <returns>Result code</returns>
        private ErrorCodes CheckUAC()
        {
            ErrorCodes retcode = ErrorCodes.SUCCESS;
            RegistryKey policyKey;

            // A missing policy key, a missing EnableLUA value or one other than 0 or 1 is treated
            // as "reboot required".
            policyKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\System");
            if (policyKey == null)
            {
                // reboot will be requried
                retcode = ErrorCodes.BS_CANCELLED_ERROR;
            }
            else
            {
                // A missing EnableLUA value reads as -1, which is neither 0 nor 1.
                int nUAC = (int)policyKey.GetValue("EnableLUA", -1);
                if (nUAC != DISABLELUA)
                {
                    if (nUAC == ENABLELUA)
                        // Message and suggestion to turn off UAC
                        retcode = ErrorCodes.ERROR_INSTALL_FAILURE;
                    else
                        // reboot will be requried
                        retcode = ErrorCodes.BS_CANCELLED_ERROR;
                }
            }

            //Fill out the message and tooltip accordingly if UAC is enabled or if reboot is needed(enabling UAC)
            if (retcode == ErrorCodes.BS_CANCELLED_ERROR || retcode == ErrorCodes.ERROR_INSTALL_FAILURE)
            {
                Message = Resources.GetString("CheckUAC_Message");
                ToolTip = Resources.GetString("CheckUAC_ToolTip");
                Log.Information += Resources.GetString("RESOLUTION_CheckUAC");
            }

            return retcode;
        }
    }
}
