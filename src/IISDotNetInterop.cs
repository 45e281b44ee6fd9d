/*
 * Reports whether IIS 6 allows the ASP.NET ISAPI extension from the .NET install root, so setup
 * can stop with resolution text when it does not. Run suspends the check on any IIS version but 6.
 * Otherwise CheckASPNETExtensions reads the framework InstallRoot from the 64-bit registry view
 * and builds the aspnet_isapi.dll path under the v4.0.30319 folder. It then looks that path up,
 * through WMI in the root\MicrosoftIISv2 namespace, in the W3SVC web service extension restriction
 * list. The list is consulted only when IsIISRunningInWorkerProcIsolationMode reports isolation
 * mode; in any other mode the extension counts as OK, and a thrown exception is logged and becomes
 * NotInstalled.
 */
using System;
using System.Runtime.InteropServices;

using BSFrame;
using System.Security.Principal;
using System.DirectoryServices;

using System.Management;


namespace BootStrapper
{
    /// <summary>
    /// Summary description for IISDotNetInterop.
    /// </summary>

    public class IISDotNetInterop : BSCheck
    {
        ////// Constants
        ////
        private const int KEY_READ = 0x20019;
        /// <summary>
        /// Combined with KEY_READ so the open goes to the 64-bit registry view even when this
        /// process runs as 32-bit.
        /// </summary>
        private const int KEY_WOW64_64KEY = 0x100;

        private const int ERROR_SUCCESS = 0;
        private const int REG_DWORD = 4;
        /// <summary>
        /// Predefined handle value of HKEY_LOCAL_MACHINE, wrapped in a UIntPtr as the root key
        /// passed to RegOpenKeyEx.
        /// </summary>
        private const uint LOCALMACHINE = 0x80000002;

        /// <summary>
        /// Returns a Win32 error code that is ERROR_SUCCESS on success; the handle written to
        /// hkResult must later be released with RegCloseKey.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int RegOpenKeyEx
            (UIntPtr hKey,
            string subKey,
            int ulOptions, int samDesired,
            out UIntPtr hkResult);


        /// <summary>
        /// lpcbData goes in as the buffer size in bytes and comes back as the number of bytes
        /// written into lpData.
        /// </summary>
        [DllImport("advapi32.dll",
           CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern int RegQueryValueEx(
            UIntPtr hKey,
            string lpValueName,
            int lpReserved,
            out uint lpType,
            System.Text.StringBuilder lpData,
            ref uint lpcbData);

        /// <summary>
        /// Takes an IntPtr while RegOpenKeyEx hands back a UIntPtr, so callers convert the handle
        /// before closing it.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegCloseKey(
            IntPtr hKey);

        /// <summary>
        /// Sets the localized action text and the help page shown for this check.
        /// </summary>
        public IISDotNetInterop()
        {
            Action = Resources.GetString("CheckIISDotNetInterop_Action");
            HelpKeyword = "HELPID_CheckIISDotNetInterop.htm";
        }
        /// <summary>
        /// Returns OK when IIS is not version 6 or not in isolation mode. It returns OK or
        /// NotEnabled from the Access value of the restriction entry whose FilePath matches, and
        /// NotInstalled when no entry matches or anything throws. Example: a matching entry with
        /// Access 1 gives OK, and one with Access 0 gives NotEnabled.
        /// </summary>
        public static ASPNETExtensionStatus CheckASPNETExtensions()
        {
            try
            {
                if ((OperatingSystemInfo.GetIISVersion() != IISVer.VERSION6) ||
                    !IsIISRunningInWorkerProcIsolationMode())
                {
                    return ASPNETExtensionStatus.OK;
                }

                // Stays null when the framework key cannot be opened, in which case the registry
                // query is skipped.
                string dotnetFrameworkInstallRootDir = null;

                UIntPtr key = new UIntPtr(LOCALMACHINE);
                UIntPtr subKey;
                string sKey = @"SOFTWARE\Microsoft\.NETFramework";
                int rv = RegOpenKeyEx(key, sKey, 0, KEY_READ | KEY_WOW64_64KEY, out subKey);
                if (rv == ERROR_SUCCESS)
                {
                    // Buffer of 1024 characters; dataSize tells the API the same number as a byte
                    // count.
                    System.Text.StringBuilder sbInstallRootValue = new System.Text.StringBuilder(1024);
                    uint lType = 0;
                    uint dataSize = 1024;
                    RegQueryValueEx(subKey, "InstallRoot", 0, out lType, sbInstallRootValue, ref dataSize);
                    dotnetFrameworkInstallRootDir = sbInstallRootValue.ToString();
                    // UIntPtr cannot be cast straight to IntPtr, so the handle goes through ulong
                    // and long.
                    RegCloseKey((IntPtr)(long)(ulong)subKey);
                }


                // The folder name is appended with no separator, so the InstallRoot value is
                // relied on to end with a backslash; e.g. C:\Windows\Microsoft.NET\Framework64\
                // gives C:\Windows\Microsoft.NET\Framework64\v4.0.30319\aspnet_isapi.dll.
                string aspnetIsapiPath =
                    dotnetFrameworkInstallRootDir
                    + @"v4.0.30319\aspnet_isapi.dll";


                ///// Use IIS 6 managment object
                using (ManagementObject iisSetting =
                    GetIIS6ManagementObject("IIsWebServiceSetting.Name='W3SVC'"))
                {
                    // WebSvcExtRestrictionList holds embedded objects, one per web service
                    // extension, read here for their FilePath and Access properties.
                    PropertyData wsExtListField = iisSetting.Properties["WebSvcExtRestrictionList"];

                    if (wsExtListField.IsArray)
                    {
                        // The first entry whose FilePath matches decides the result and returns at
                        // once, disposing iisSetting on the way out; with no match the code falls
                        // through to NotInstalled.
                        foreach (ManagementBaseObject wsExt in (Array)wsExtListField.Value)
                        {
                            if (String.Compare(
                                wsExt.Properties["FilePath"].Value.ToString(),
                                aspnetIsapiPath, /*ignoreCase*/true) == 0)
                            {
                                // Access is parsed from its string form; 1 means allowed, and any
                                // other value is reported as NotEnabled.
                                return (int.Parse(wsExt.Properties["Access"].Value.ToString()) == 1) ?
                                    ASPNETExtensionStatus.OK : ASPNETExtensionStatus.NotEnabled;
                            }
                        }
                    }
                }//using

            }
            catch (Exception ex)
            {
                // The exception is logged instead of rethrown, so a WMI or registry failure
                // reaches the caller as NotInstalled.
                ErrorLogItem log = new ErrorLogItem();
                log.Title = Resources.GetString("Exception");
                log.Message = ex.Message;
                log.Trace = ex.StackTrace;
                LogUtil.Instance.WriteMessage(log);
            }
            return ASPNETExtensionStatus.NotInstalled;
        }
        /// <summary>
        /// Builds a WMI object for the named instance of the IIS 6 provider on the local machine,
        /// such as the W3SVC web service or its settings. The instance is only bound when a
        /// property or method is first used, so connection errors surface in the caller's code.
        /// </summary>
        private static ManagementObject GetIIS6ManagementObject(string relativepath)
        {
            ManagementPath objPath = new ManagementPath();
            objPath.Server = System.Environment.MachineName;
            objPath.NamespacePath = @"root\MicrosoftIISv2";

            objPath.RelativePath = relativepath;

            ManagementScope objScope = new ManagementScope(objPath);


            return new ManagementObject(objScope, objPath, null);
        }

        /// <summary>
        /// Calls the provider's GetCurrentMode method on the W3SVC web service, and a result of 1
        /// is taken as worker process isolation mode. A failure of the call is logged and reported
        /// as false, which makes CheckASPNETExtensions return OK.
        /// </summary>
        public static bool IsIISRunningInWorkerProcIsolationMode()
        {
            bool IsRunningInWorkerProcIsolationMode = false;
            using (
            ManagementObject iisWebService =
            GetIIS6ManagementObject("IIsWebService.Name='W3SVC'"))
            {
                try
                {
                    // InvokeMethod with no arguments returns the method's return value as an
                    // object, which is unboxed straight to int.
                    int result = (int)iisWebService.InvokeMethod("GetCurrentMode", null);
                    if (result == 1)
                        IsRunningInWorkerProcIsolationMode = true;
                    else
                        IsRunningInWorkerProcIsolationMode = false;
                }
                catch (Exception ex)
                {
                    ErrorLogItem log = new ErrorLogItem();
                    log.Title = Resources.GetString("Exception");
                    log.Message = ex.Message;
                    log.Trace = ex.StackTrace;
                    LogUtil.Instance.WriteMessage(log);
                }
            }

            return IsRunningInWorkerProcIsolationMode;
        }

       
        /// <summary>
        /// Suspends on any IIS version but 6. It fails with a localized message, tooltip and
        /// resolution text when the extension is missing or not enabled, and succeeds otherwise,
        /// including when isolation mode is off.
        /// </summary>
        protected override ErrorCodes Run()
        {
            Result = ErrorCodes.SUCCESS;
            if ((OperatingSystemInfo.GetIISVersion() != IISVer.VERSION6))
            {
                Result = ErrorCodes.ERROR_INSTALL_SUSPEND;
                return Result;
            }

            
            
            ASPNETExtensionStatus status = CheckASPNETExtensions();
            if (status == ASPNETExtensionStatus.NotInstalled)
            {
                Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                
                Message = Resources.GetString("CheckIISDotNetInterop_Message");
                ToolTip = Resources.GetString("CheckIISDotNetInterop_ToolTip");

                // The install root is read again here only to fill the {0} slot of the resolution
                // text; it stays null if the key cannot be opened.
                string dotnetFrameworkInstallRootDir = null;

                UIntPtr key = new UIntPtr(LOCALMACHINE);
                UIntPtr subKey;
                string sKey = @"SOFTWARE\Microsoft\.NETFramework";
                int rv = RegOpenKeyEx(key, sKey, 0, KEY_READ | KEY_WOW64_64KEY, out subKey);
                if (rv == ERROR_SUCCESS)
                {
                    System.Text.StringBuilder sbInstallRootValue = new System.Text.StringBuilder(1024);
                    uint lType = 0;
                    uint dataSize = 1024;
                    RegQueryValueEx(subKey, "InstallRoot", 0, out lType, sbInstallRootValue, ref dataSize);
                    dotnetFrameworkInstallRootDir = sbInstallRootValue.ToString();
                    RegCloseKey((IntPtr)(long)(ulong)subKey);
                }

                
                Log.Information += string.Format(Resources.GetString("RESOLUTION_CheckIISDotNetInterop"), dotnetFrameworkInstallRootDir) + Environment.NewLine;           
            }
           
            else if (status == ASPNETExtensionStatus.NotEnabled)
            {
                // The not-enabled case uses separate IIS 6 texts and a resolution that takes no
                // install root.
                Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                
                Message = Resources.GetString("CheckIIS_6_DotNetInterop_Message");
                ToolTip = Resources.GetString("CheckIIS_6_DotNetInterop_ToolTip");

                Log.Information +=
                    Resources.GetString("RESOLUTION_CheckIIS6DotNetInterop") + Environment.NewLine;
            }
           
            return Result;
        }

    }
}
