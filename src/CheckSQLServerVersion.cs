using System;
using Microsoft.Win32;
using BSFrame;

namespace BootStrapper
{
	public class CheckSQLServerVersion : BSFrame.BSCheck
	{
        // Methods begin
        ///<summary>
        /// The constructor of the check
        ///</summary>
        public CheckSQLServerVersion()
            : base()
        {
            this.Action = BootStrapper.Resources.GetString("CheckSQLServerVersion_Action");
            this.HelpKeyword = "HELPID_CheckSQLServerVersion.htm";
        }

        /// <summary>
        /// The MSDEREG setting is a format string that receives the instance name in {0}. An empty
        /// result means "unknown" to Run.
        /// </summary>
        public static string GetSQLVersion()
        {
            string retVal = string.Empty;
            try
            {
                string sqlRoot = string.Format(BSFrame.Utility.Arguments.GetValue(IniUtil.MSDESECTION, "MSDEREG"),
                    InstallMSDE.GetInstanceName());
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(sqlRoot);
                if (regKey != null)
                {
                    retVal = regKey.GetValue("CurrentVersion").ToString();
                    regKey.Close();
                }
            }
            catch { ;}
            return retVal;
        }

        public static string GetSQLCSDVersion()
        {
            string retVal = string.Empty;
            try
            {
                string sqlRoot = string.Format(BSFrame.Utility.Arguments.GetValue(IniUtil.MSDESECTION, "MSDEREG"),
                    InstallMSDE.GetInstanceName());
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(sqlRoot);
                if (regKey != null)
                {
                    retVal = regKey.GetValue("CSDVersion").ToString();
                    regKey.Close();
                }
            }
            catch { ;}
            return retVal;
        }

        /// <summary>
        /// The method to run the CheckSQLServerVersion function
        /// if success, the result will return as SUCCESS
        /// if cancelled, return as CANCELLED
        /// If error , the error code will be return
        /// </summary>
        /// <returns>
        /// Result status will return the status of the check
        /// </returns>
        protected override BSFrame.ErrorCodes Run()
        {
            // Desc and Solution : We found that the MSDE version is not able to support JALRANIX vault now,
            //                     MSDE might be buggy,
            //                     So We add this check, eventhough when upgrade from an older SP version,
            //                     say VA40SP/VA41 , it will not break the Vault40SP/Vault41 and might
            //                     be more stable. 
            //                     Recommend to install SP3a(8.0.194) or SP4(8.0.384) with MSDE 
            //                     See Also : MSKB163214
            //

            this.Result = BSFrame.ErrorCodes.CANCELLED;

            try
            {
                // Currently, we do MSDE version check if local machine has Autodesk Vault instance installed
                // SQL Server 2000 Sp3a(8.0.194) or above is preferred for upgrading MSDE to Sp3 since old MSDE might be incompatible
                if (CheckAutodeskVaultInstance.IsAutodeskVaultInstanceFound())
                {
                    string sqlVersion = GetSQLVersion();
                    if (sqlVersion != string.Empty)
                    {
                        BSFrame.Utility.LogMessage(String.Format(BootStrapper.Resources.GetString("LOG_CheckSQLServerVersion"), sqlVersion));
                        // An empty CSDVersion (no service pack) reads as a build below any
                        // service pack's. A malformed version throws, the exception is swallowed,
                        // and the result stays CANCELLED.
                        Version msdeVersion = new Version(sqlVersion);
                        string csdVersion = GetSQLCSDVersion();
                        BSFrame.Utility.LogMessage(String.Format(BootStrapper.Resources.GetString("LOG_CheckSQLServerCSDVersion"), csdVersion));
                        Version msdeCSDVersion = (csdVersion != string.Empty) ? new Version(csdVersion) : new Version();
                        // By referring to http://support.microsoft.com/kb/2004, 8.0.384 has strong reference compare with 8.0.194 or less
                        // We strong reference to 8.0.384 for checking, but allow 8.0.194 as workaround.
                        if ((msdeVersion.Major > 8)
                            || (msdeVersion.Major == 8 && msdeVersion.Build >= 194 && msdeCSDVersion.Build >= 760))
                        {
                            this.Result = BSFrame.ErrorCodes.SUCCESS;
                        }
                        else
                        {
                            this.Result = BSFrame.ErrorCodes.CHECK_FAILED_WARN;
                            this.Message = BootStrapper.Resources.GetString("CheckSQLServerVersion_Message");
                            this.ToolTip = BootStrapper.Resources.GetString("CheckSQLServerVersion_ToolTip");
                            BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("RESOLUTION_CheckSQLServerVersion"));
                        }
                    }
                    else
                    {
                        // A vault instance with no readable version is not treated as a failure.
                        this.Result = BSFrame.ErrorCodes.CANCELLED;
                    }
                }
            }
            catch (System.Exception)
            {
                
            }

            return Result;
        }
        // method ends
	}
}
