/*
 * Fails setup when the product's virtual directory under the target IIS web site requires SSL, and
 * offers static helpers for the site's SSL settings. Run builds the ADSI path of the virtual
 * directory from the site id and virtual directory name arguments, then asks IsSSLRequired.
 * GetIISDefaultWebSiteSSLPort reads the port from the site's first SecureBindings entry and is not
 * called by Run.
 */
using System;
    using System.DirectoryServices;
    using System.Windows.Forms;
    using BSFrame;

    namespace BootStrapper{
    /// <summary>
    /// Summary description for IISSSLEnabled.
    /// </summary>
    public class IISSSLEnabled : BSCheck {
        /// <summary>
        /// Site name from the IISWEBSITENAME argument, read once at construction and used in the
        /// action, tooltip and resolution texts.
        /// </summary>
        private string m_strIISWebsiteName;

        public IISSSLEnabled(){
            m_strIISWebsiteName = Arguments.Instance.GetValue(string.Empty, "IISWEBSITENAME");
            Action = string.Format(Resources.GetString("CheckIISSSLEnabled_Action"), m_strIISWebsiteName);
            HelpKeyword = "HELPID_CheckIISSSLEnabled.htm";}
        /// <summary>
        /// Returns true when the entry's first AccessSSLFlags value is anything but "0". A missing
        /// entry or property throws inside and yields false, so the check passes in that case.
        /// </summary>
        public static bool IsSSLRequired(string strVirtualDirPath){
            bool SSLRequired = false;
            DirectoryEntry dir = null;
            try{
                dir = new DirectoryEntry(strVirtualDirPath);
                if (dir.Properties["AccessSSLFlags"][0].ToString() != "0"){
                    SSLRequired = true;}}
            catch{
            }
            finally{
                if (dir != null) dir.Close();}
            return SSLRequired;}
        /// <summary>
        /// Starts at 443 and keeps that value when the site has no secure binding or the entry
        /// cannot be read. For example, ":8443:" splits to "", "8443", "" and returns 8443; a port
        /// that will not parse throws, the exception is swallowed, and 443 is returned.
        /// </summary>
        public static int GetIISDefaultWebSiteSSLPort(){
            int port = 443;
            DirectoryEntry web = null;
            try{
                web = new DirectoryEntry(@"IIS://LocalHost/W3SVC/" + Arguments.Instance.GetValue(string.Empty, "IISWEBSITEID"));
                string ipAddressAssigned = web.Properties["SecureBindings"][0].ToString();
                if (ipAddressAssigned != string.Empty){
                    string[] ip = ipAddressAssigned.Split(':');
                    if (ip.Length > 1){
                        port = int.Parse(ip[1]);}}}
            catch{
            }
            finally{
                if (web != null) web.Close();}
            return port;}
        protected override ErrorCodes Run(){
            Result = ErrorCodes.SUCCESS;
            IISVer version = OperatingSystemInfo.GetIISVersion();
            if (version == IISVer.NOT_INSTALLED || version == IISVer.VERSION2) Result = ErrorCodes.ERROR_INSTALL_SUSPEND;
            else if ((int)version >= 3){
                if (version > IISVer.IIS6 && !OperatingSystemInfo.ValidateIIS7MetabaseAccess()) {
                    Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                    HelpKeyword = "HELPID_VistaIIS7.htm";
                    Message = Resources.GetString("VistaIIS7MetabaseAccessFailure");
                    Log.Information += Message;
                    return Result;
                }
                try{
                    string VirtualDirName = Arguments.Instance.GetValue("MSDE", "AUTODESKVIRTUALDIR");
                    // A missing or empty argument falls back to a fixed default directory name.
                    if (VirtualDirName == null || VirtualDirName.Length == 0) VirtualDirName = "AutodeskDM";
                    string VirtualDirResource = string.Format(@"IIS://LocalHost/W3SVC/{0}/ROOT/{1}", Arguments.Instance.GetValue(string.Empty, "IISWEBSITEID"), VirtualDirName);
                    // IsSSLRequired swallows its own errors, so a missing virtual directory passes
                    // instead of reaching the catch below.
                    if (IISSSLEnabled.IsSSLRequired(VirtualDirResource)){
                        Result = ErrorCodes.ERROR_INSTALLSSL_FAILED;
                        Message = Resources.GetString("CheckIISSSLEnabled_Message");
                        ToolTip = string.Format(Resources.GetString("CheckIISSSLEnabled_ToolTip"), m_strIISWebsiteName);
                        Log.Information += string.Format(Resources.GetString("RESOLUTION_CheckIISSSLEnabled"), m_strIISWebsiteName, Arguments.Instance.GetValue("SETUP", "PRODUCT_NAME")) + Environment.NewLine;}}
                catch (Exception e){
                    // Failures outside IsSSLRequired are reported with the raw exception text as
                    // the message.
                    Result = ErrorCodes.ERROR_INSTALLSSL_FAILED;
                    Message = e.Message;
                    ErrorLogItem log = new ErrorLogItem();
                    log.Title = Resources.GetString("Exception");
                    log.Message = e.Message;
                    log.Trace = e.StackTrace;
                    LogUtil.Instance.WriteMessage(log);}}
            return Result;}}}
