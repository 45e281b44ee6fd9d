/*
 * Fails setup when the target IIS web site is bound to a specific IP address instead of all
 * unassigned addresses. Run reads the site's first ServerBindings entry through the IIS ADSI
 * provider and checks whether an address comes before the first colon. GetComputerDomainName is a
 * separate helper that reads the machine's parent in the WinNT provider.
 */
using System;
    using System.DirectoryServices;
    using BSFrame;

    namespace BootStrapper{
    /// <summary>
    /// Summary description for IISIPAddress.
    /// </summary>
    public class IISIPAddress : BSCheck {
        /// <summary>
        /// Site name from the IISWEBSITENAME argument, read once at construction and used in the
        /// action, log and failure texts.
        /// </summary>
        private string m_strIISWebsiteName;

        public IISIPAddress(){
            m_strIISWebsiteName = Arguments.Instance.GetValue(string.Empty, "IISWEBSITENAME");
            Action = string.Format(Resources.GetString("CheckIISIPAddress_Action"), m_strIISWebsiteName);
            HelpKeyword = "HELPID_CheckIISIPAddress.htm";
        }
        /// <summary>
        /// Returns the name of this computer's parent in the WinNT provider, its domain or
        /// workgroup, or an empty string when the lookup throws.
        /// </summary>
        public static string GetComputerDomainName()
        {
            string domainName = string.Empty;
            DirectoryEntry de = null;
            try
            {
                de = new DirectoryEntry("WinNT://" + Environment.MachineName);
                domainName = de.Parent.Name;
            }
            catch
            {
            }
            finally
            {
                if (de != null) de.Close();
            }

            return domainName;
        }

        protected override ErrorCodes Run(){
            // Starts as suspended, so versions below 3, including no IIS, end suspended; only the
            // branch below moves the result to success or failure.
            Result = ErrorCodes.ERROR_INSTALL_SUSPEND;
            IISVer version = OperatingSystemInfo.GetIISVersion();
            if ((int)version >= 3){
                if (version > IISVer.IIS6 && !OperatingSystemInfo.ValidateIIS7MetabaseAccess())
                {
                    Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                    HelpKeyword = "HELPID_VistaIIS7.htm";
                    Message = Resources.GetString("VistaIIS7MetabaseAccessFailure");
                    Log.Information += Message;
                    return Result;
                }
                Result = ErrorCodes.SUCCESS;
                DirectoryEntry web = null;
                try{
                    web = new DirectoryEntry(string.Format("IIS://LocalHost/W3SVC/{0}", Arguments.Instance.GetValue(string.Empty, "IISWEBSITEID")));
                    // Only the first binding is checked. A binding reads address:port:host, so
                    // ":80:" splits to an empty address and passes, while a binding that begins
                    // with an IP address fails.
                    string ipAddressAssigned = web.Properties["ServerBindings"][0].ToString();
                    Log.Information += string.Format(Resources.GetString("LOG_IISDefaultServerBindings"), m_strIISWebsiteName, ipAddressAssigned) + Environment.NewLine;
                    string[] ip = ipAddressAssigned.Split(':');
                    if (ip != null && ip.Length > 0){
                        if (ip[0].Length > 0){
                            Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                            Message = string.Format(Resources.GetString("CheckIISIPAddress_Message"), m_strIISWebsiteName);
                            ToolTip = string.Format(Resources.GetString("CheckIISIPAddress_ToolTip"), m_strIISWebsiteName);}}}
                catch (Exception e){
                    // Any metabase error counts as a failure rather than a suspension, with a
                    // generic directory message and the exception logged.
                    Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                    Message = Resources.GetString("DirectoryEntry_Exception");
                    ErrorLogItem log = new ErrorLogItem();
                    log.Title = Resources.GetString("Exception");
                    log.Message = e.Message;
                    log.Trace = e.StackTrace;
                    LogUtil.Instance.WriteMessage(log);}
                finally{
                    if (web != null) web.Close();}}
            return Result;}}}
