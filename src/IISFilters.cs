/*
 * Fails setup when the target IIS web site, chosen by the IISWEBSITEID argument, has ISAPI filters
 * configured, and lists their names in the log. Run walks the site's metabase children through the
 * IIS ADSI provider. The first IIsFilters node with at least one child counts as a conflict and
 * ends the walk.
 */
using System;
    using System.DirectoryServices;

    using System.Windows.Forms;

    using BSFrame;

    namespace BootStrapper{
    /// <summary>
    /// Summary description for IISFilters.
    /// </summary>
    public class IISFilters : BSCheck {
        public IISFilters(){
            Action = Resources.GetString("CheckIISFilters_Action");
            HelpKeyword = "HELPID_CheckIISFilters.htm";
        }
        protected override ErrorCodes Run(){
            Result = ErrorCodes.SUCCESS;
            IISVer version = OperatingSystemInfo.GetIISVersion();
            // No IIS, or the VERSION2 value, suspends the check; any other value below 3 skips
            // both branches and stays a success.
            if (version == IISVer.NOT_INSTALLED || version == IISVer.VERSION2) Result = ErrorCodes.ERROR_INSTALL_SUSPEND;
            else if ((int)version >= 3){
                // IIS versions above 6 are only read through ADSI after metabase access validates;
                // otherwise the check fails with its own help page and message.
                if (version > IISVer.IIS6 && !OperatingSystemInfo.ValidateIIS7MetabaseAccess()){
                    Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                    HelpKeyword = "HELPID_VistaIIS7.htm";
                    Message = Resources.GetString("VistaIIS7MetabaseAccessFailure");
                    Log.Information += Message;
                    return Result;
                }
                DirectoryEntry web = null;
                try{
                    web = new DirectoryEntry(string.Format("IIS://LocalHost/W3SVC/{0}", Arguments.Instance.GetValue(string.Empty, "IISWEBSITEID")));
                    // Each child entry is closed once inspected, so no child handle stays open
                    // during the walk.
                    foreach (DirectoryEntry child in web.Children){
                        if (child.SchemaClassName == "IIsFilters"){
                            foreach (DirectoryEntry filter in child.Children){
                                Log.Information += filter.Name + Environment.NewLine;
                                filter.Close();
                                // One filter is enough to set ERROR_INSTALLFILTER, but every
                                // filter name in the node is logged first, so all of them are
                                // listed.
                                Result = ErrorCodes.ERROR_INSTALLFILTER;
                            }
                            if (Result == ErrorCodes.ERROR_INSTALLFILTER){
                                string websiteName = Arguments.Instance.GetValue(string.Empty, "IISWEBSITENAME");
                                string productName = Arguments.Instance.GetValue("SETUP", "PRODUCT_NAME");
                                Message = string.Format(Resources.GetString("CheckIISFilters_Message"), websiteName);
                                ToolTip = string.Format(Resources.GetString("CheckIISFilters_ToolTip"), websiteName, productName);
                                Log.Information += string.Format(Resources.GetString("RESOLUTION_CheckIISFilters"), websiteName, productName) + Environment.NewLine;
                                // Stops after the first filter collection has been reported.
                                child.Close();
                                break;}}
                        child.Close();}}
                catch (Exception e){
                    // Any metabase error, including one while enumerating children, is reported as
                    // a filter failure with a generic directory message.
                    Result = ErrorCodes.ERROR_INSTALLFILTER;
                    Message = Resources.GetString("DirectoryEntry_Exception");
                    ErrorLogItem log = new ErrorLogItem();
                    log.Title = Resources.GetString("Exception");
                    log.Message = e.Message;
                    log.Trace = e.StackTrace;
                    LogUtil.Instance.WriteMessage(log);}
                finally{
                    // The site entry is closed whether enumeration succeeded or threw.
                    if (web != null) web.Close();}}
            return Result;}}}
