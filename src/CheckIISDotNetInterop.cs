/*
 * On IIS_60 and later, determines through WMI whether the ASP.NET 1.1 ISAPI extension is listed
 * and allowed in the web service extension restriction list. CheckASPNETExtensions returns OK
 * early when IIS is older, or when IsIISRunningInWorkerProcIsolationMode reports another mode.
 * Both methods query the root\MicrosoftIISv2 namespace through objects from
 * GetIIS6ManagementObject. Run maps NotInstalled and NotEnabled to separate error codes and
 * messages. OK, and versions below IIS_60 other than the two unsupported ones, leave success.
 */
using System;
using System.Management;
using BSFrame;

namespace BootStrapper
{
	public class CheckIISDotNetInterop : BSCheck
	{
		public CheckIISDotNetInterop()
		{
                        Action = Resources.GetString("CheckIISDotNetInterop_Action");
            HelpKeyword = "HELPID_CheckIISDotNetInterop.htm";
    }

        /// <summary>
        /// Returns OK, NotEnabled or NotInstalled for the 1.1 extension. Only worker process
        /// isolation mode on IIS_60 and later goes on to inspect the restriction list.
        /// </summary>
        public ASPNETExtensionStatus CheckASPNETExtensions()
        {
            try
            {
                if (IISVersion < IISVer.IIS_60 || !IsIISRunningInWorkerProcIsolationMode())
                {
                    return ASPNETExtensionStatus.OK;
                }

                // We are in the W2K3 case...
                string strVersion = RegistryUtil.GetStringValue(RegistryUtil.Root.LOCAL_MACHINE, "SOFTWARE\\Microsoft\\.NETFramework\\", "InstallRoot");
                // InstallRoot is joined to the fixed file path by plain concatenation, so it must
                // already end in a backslash. For example, ...\Framework\ becomes
                // ...\Framework\v1.1.4322\aspnet_isapi.dll.
                string strNETFilePath = strVersion + "v1.1.4322\\aspnet_isapi.dll";

                using (ManagementObject serverSettings = this.GetIIS6ManagementObject("IIsWebServiceSetting.Name='W3SVC'"))
                {
                    PropertyData wsePropValue = serverSettings.Properties["WebSvcExtRestrictionList"];
                    // Each entry of WebSvcExtRestrictionList is an embedded object with its own
                    // FilePath and Access properties.
                    foreach (ManagementBaseObject mbo in (Array)wsePropValue.Value)
                    {
                        // The match is an exact, case-sensitive string comparison. On a match,
                        // Access 1 gives OK and any other value gives NotEnabled.
                        if (mbo.Properties["FilePath"].Value.ToString() == strNETFilePath)
                        {
                            int iAccessValue = int.Parse(mbo.Properties["Access"].Value.ToString());
                            return (iAccessValue == 1 ? ASPNETExtensionStatus.OK : ASPNETExtensionStatus.NotEnabled);
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Utility.LogMessage(Resources.GetString("Exception"));
                Utility.LogMessage(Ex.Message);
                Utility.LogMessage(Ex.StackTrace);
            }

            // No matching entry, or any error while querying, falls through to NotInstalled.
            return ASPNETExtensionStatus.NotInstalled;
        }

        /// <summary>
        /// Builds a reference to the given relative path in the root\MicrosoftIISv2 namespace on
        /// the local machine. The caller disposes it through using.
        /// </summary>
        private ManagementObject GetIIS6ManagementObject(string relativepath)
        {
            ManagementPath pathComponents = new ManagementPath();
            pathComponents.Server = System.Environment.MachineName;
            pathComponents.NamespacePath = "root\\MicrosoftIISv2";
            pathComponents.RelativePath = relativepath;

            ManagementScope scope = new ManagementScope(pathComponents);
            return new ManagementObject(scope, pathComponents, null);
        }

        /// <summary>
        /// Calls GetCurrentMode on the W3SVC service, and a return of 1 means worker process
        /// isolation mode. Any error is logged and gives false, which makes CheckASPNETExtensions
        /// return OK without reading the list.
        /// </summary>
        public bool IsIISRunningInWorkerProcIsolationMode()
        {
            bool bIsInWPI = false;
            using (ManagementObject serverSettings = this.GetIIS6ManagementObject("IIsWebService.Name='W3SVC'"))
            {
                try
                {
                    int iMode = (int)serverSettings.InvokeMethod("GetCurrentMode", null);
                    if (iMode == 1)  // Running in Worker-Process Isolation Mode?
                    {
                        bIsInWPI = true;
                    }
                    else
                    {
                        bIsInWPI = false;
                    }
                }
                catch (Exception Ex)
                {
                    Utility.LogMessage(Resources.GetString("Exception"));
                    Utility.LogMessage(Ex.Message);
                    Utility.LogMessage(Ex.StackTrace);
                }
            }

            return bIsInWPI;
        }

		protected override ErrorCodes Run()
		{
			Result = ErrorCodes.DCC_ERROR_SUCCESS;
			Utility.LogMessage(Resources.GetString("Information"), true);

            IISVer iisVersion = IISVersion;
            if (iisVersion == IISVer.IIS_10 || iisVersion == IISVer.IIS_20WIN2K)
            {
                Result = ErrorCodes.PMP_ERROR_IISVER_NOTSUPPORTED; 
            }
            else if (iisVersion >= IISVer.IIS_60)
            {
                ASPNETExtensionStatus status = CheckASPNETExtensions();

                if (status == ASPNETExtensionStatus.NotInstalled)
                {
                    Result = ErrorCodes.PMP_ERROR_IISDOTNETINTERO_NOTINSTALLED;
                    Message = Resources.GetString("CheckIISDotNetInterop_Message");
                    ToolTip = Resources.GetString("CheckIISDotNetInterop_ToolTip");

                    string strVersion = RegistryUtil.GetStringValue(RegistryUtil.Root.LOCAL_MACHINE, "SOFTWARE\\Microsoft\\.NETFramework\\", "InstallRoot");
                    // The framework InstallRoot is formatted into the resolution text written to
                    // the log.
                    Utility.LogMessage(string.Format(Resources.GetString("RESOLUTION_CheckIISDotNetInterop"), strVersion), true);
                }
                else if (status == ASPNETExtensionStatus.NotEnabled)
                {
                    Result = ErrorCodes.PMP_ERROR_IISDOTNETINTERO_NOTENABLED;
                    Message = Resources.GetString("CheckIIS_6_DotNetInterop_Message");
                    ToolTip = Resources.GetString("CheckIIS_6_DotNetInterop_ToolTip");
                    Utility.LogMessage(Resources.GetString("RESOLUTION_CheckIIS6DotNetInterop"), false);
                }
            }

            Utility.LogMessage("  ");

			return Result;
		}			
	}
}
