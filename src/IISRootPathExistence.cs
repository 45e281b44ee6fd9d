/*
 * Fails setup when the home directory of the target IIS web site's root virtual directory does not
 * exist on disk. Run first applies the same IIS version and metabase access gates as the other IIS
 * checks. It then reads the ROOT entry's Path through the IIS ADSI provider, expands environment
 * variables in it and tests the result with Directory.Exists.
 */
using System;
    using System.DirectoryServices;

    using System.Windows.Forms;

    using System.IO;

    using BSFrame;

    namespace BootStrapper{
    /// <summary>
    /// Summary description for IISRootPathExistence.
    /// </summary>
    public class IISRootPathExistence : BSCheck {
        public IISRootPathExistence(){
            Action = Resources.GetString("CheckIISRootPathExistence_Action");
            HelpKeyword= "HELPID_CheckIISRootPathExistence.htm";
        }
        protected override ErrorCodes Run(){
            Result = ErrorCodes.SUCCESS;
            IISVer version = OperatingSystemInfo.GetIISVersion();
            // No IIS, or the VERSION2 value, suspends the check; other values below 3 succeed
            // without any check.
            if (version == IISVer.NOT_INSTALLED || version == IISVer.VERSION2) Result = ErrorCodes.ERROR_INSTALL_SUSPEND;
            else if ((int)version >= 3){
                if (version > IISVer.IIS6 && !OperatingSystemInfo.ValidateIIS7MetabaseAccess()){
                    Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                    HelpKeyword = "HELPID_VistaIIS7.htm";
                    Message = Resources.GetString("VistaIIS7MetabaseAccessFailure");
                    Log.Information += Message;
                    return Result;
                }
                string virtualDirPath = string.Empty;
                DirectoryEntry folder = null;
                string websiteName = Arguments.Instance.GetValue(string.Empty, "IISWEBSITENAME");
                try{
                    folder = new DirectoryEntry(string.Format("IIS://LocalHost/W3SVC/{0}/ROOT", Arguments.Instance.GetValue(string.Empty, "IISWEBSITEID")));
                    // Stored paths may contain variables, e.g. %SystemDrive%\inetpub\wwwroot
                    // becomes C:\inetpub\wwwroot when the system drive is C:.
                    virtualDirPath = Environment.ExpandEnvironmentVariables(folder.Properties["Path"][0].ToString());
                    Log.Information += string.Format(Resources.GetString("LOG_IISDefaultRootDir"), websiteName, virtualDirPath) + Environment.NewLine;
                    // Directory.Exists also returns false when the folder cannot be reached or the
                    // caller lacks permission, so those cases fail too.
                    if (!System.IO.Directory.Exists(virtualDirPath)){
                        Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                        Message = string.Format(Resources.GetString("CheckIISRootPathExistence_Message"), websiteName);
                        ToolTip = Resources.GetString("CheckIISRootPathExistence_ToolTip");
                        Log.Information += string.Format(Resources.GetString("RESOLUTION_CheckIISRootPathExistence"), websiteName) + Environment.NewLine;}}
                catch{
                    Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                    Message = string.Format(Resources.GetString("CheckIISRootPathExistence_Message"), websiteName);
                    ToolTip = Resources.GetString("CheckIISRootPathExistence_ToolTip");
                    Log.Information += Message;}
                finally{
                    // The ROOT entry is closed on every path out of the try.
                    if (folder != null) folder.Close();}}
            return Result;}}}
