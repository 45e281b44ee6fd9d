/*
 * Logs a summary of installed software: the running .NET runtime version, the Internet Explorer
 * version, the IIS version string, the instance name from InstallMSDE when a vault instance is
 * found, and the MDAC version. GetIISVersion reads the IIS version from the registry.
 * GetASPNETFilterVersion collects file versions of the ASP.NET ISAPI filters registered in the IIS
 * metabase. Both swallow errors and return whatever they have gathered.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using Microsoft.Win32;
using BSFrame;

namespace BootStrapper
{
	public class CheckSoftwareInfo : BSFrame.BSCheck
	{
		// Methods begin
		///<summary>
		/// The constructor of the check
		///</summary>
		public CheckSoftwareInfo():base()
		{
			this.Action = BootStrapper.Resources.GetString("CheckSoftwareInfo_Action");
			this.HelpKeyword = "HELPID_CheckGatherLogFiles.htm";
		}

        public static string GetIISVersion()
        {
            // Stays empty when the InetStp key is missing or the lookup fails.
            string strRet = "";
            try
            {
                RegistryKey regKey;
                // HKLM\\Software\\Microsoft\\InetStp;
                regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp");
                if (regKey != null)
                {
                    // A missing VersionString value makes ToString throw on null, and the catch
                    // leaves the empty string.
                    strRet = regKey.GetValue("VersionString").ToString();
                }
            }
            catch { ;}

            return strRet;
        }

        public static ArrayList GetASPNETFilterVersion()
        {
            // get all the ASPNetFilter installation path, for example:
            //  ASP.NET_2.0.41213FilterPath : C:\WINDOWS\Microsoft.NET\Framework\v2.0.41213\aspnet_filter.dll

            ArrayList retVal = new ArrayList();
            try
            {
                DirectoryEntry filterRoot = new DirectoryEntry("IIS://LocalHost/W3SVC/Filters");
                // Every child whose name begins with "ASP.NET" is inspected, and the prefix match
                // is case-sensitive.
                foreach (DirectoryEntry filter in filterRoot.Children)
                {
                    if (filter.Name.StartsWith("ASP.NET"))
                    {
                        // A filter without a FilterPath property throws here, which ends the whole
                        // loop; versions gathered before it are still returned.
                        string sFilterPath = filter.Properties["FilterPath"][0].ToString();

                        // extra check to see the file is valid or not
                        System.IO.FileInfo file = new System.IO.FileInfo(sFilterPath);
                        // Registered filters whose DLL no longer exists on disk are left out.
                        if (file.Exists)
                        {
                            retVal.Add(FileVersionInfo.GetVersionInfo(sFilterPath).FileVersion.ToString());
                        }
                    }
                }
            }
            catch (Exception)
            {

            }

            return retVal;
        }


        /// <summary>
        /// The method to run the CheckSoftwareInfo function
        /// if success, the result will return as SUCCESS
        /// </summary>
        /// <returns>
        /// Result status will return the status of the check
        /// </returns>
        protected override BSFrame.ErrorCodes Run()
        {
            // The check is informational only, and the result stays SUCCESS.
            this.Result = BSFrame.ErrorCodes.SUCCESS;

            BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("Information"), true);

            BSFrame.Utility.LogMessage(string.Format(BootStrapper.Resources.GetString("DOTNETVersionInfo"),
                Environment.Version.ToString()));
            BSFrame.Utility.LogMessage(string.Format(BootStrapper.Resources.GetString("IEVersionInfo"),
                BSFrame.Utility.GetIEVersion()));
            // No IIS and IIS 3 are left out of the IIS line; other levels log the registry version
            // string.
            if (IISVersion != IISVer.NONE && IISVersion != IISVer.THREE)
            {
                BSFrame.Utility.LogMessage(string.Format(BootStrapper.Resources.GetString("IISVersionInfo"),
                    GetIISVersion()));
            }
            if (CheckAutodeskVaultInstance.IsAutodeskVaultInstanceFound())
            {
                BSFrame.Utility.LogMessage(string.Format(BootStrapper.Resources.GetString("AutodeskVaultInstanceFound"),
                    InstallMSDE.GetInstanceName()));
            }
            BSFrame.Utility.LogMessage(string.Format(BootStrapper.Resources.GetString("MDACVersionInfo"),
                BSFrame.Utility.GetMDACVersion()));

            BSFrame.Utility.LogMessage("  ");

            return this.Result;
        }
        // method ends
	}
}
