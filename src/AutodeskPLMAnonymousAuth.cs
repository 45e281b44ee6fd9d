/*
 * Checks that anonymous authentication works for a web virtual directory on IIS 6 or later. It
 * reads the directory's metabase entry over ADSI and requires the anonymous bit in AuthFlags. It
 * then looks up the configured anonymous user among local machine accounts and fails if that
 * account is missing or disabled. NON_IIS and IIS5 are skipped with SUCCESS_NO_ACTION, and above
 * IIS 6 metabase access must be validated first. Any exception fails the check with its message.
 */
using System.Windows.Forms;
using System.DirectoryServices;
using System;
using BSFrame;

namespace BootStrapper
{
    /// <summary>
    /// Summary description for CheckAnonymousUser.
    /// </summary>
    public class AutodeskPLMAnonymousAuth : BSFrame.BSCheck
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AutodeskPLMAnonymousAuth()
        {
            Action = Resources.GetString("CheckAnonymousUser_Action");
            // Set Help field
            HelpKeyword = "HELPID_CheckAnonymousUser.htm";
        }

        /// <summary>
        /// Writes each listed metabase property as "name: first value". A property that is absent
        /// or empty throws on the index and is skipped silently, so the log shows only those that
        /// are set.
        /// </summary>
        private void LogProperties(DirectoryEntry de)
        {
            String[] properties = new String[] {
                "AccessFlags", "AccessSSLFlags", "AnonymousUserName",
                "AppFriendlyName", "AppIsolated", "AppRoot", "AuthFlags", "Path"
            };
            foreach (String property in properties)
            {
                try
                {
                    Log.Information += property + ": " + de.Properties[property][0].ToString() + Environment.NewLine;
                }
                catch { }
            }
        }

        protected override BSFrame.ErrorCodes Run()
        {
            Result = BSFrame.ErrorCodes.SUCCESS;

            IISVer iisVer = OperatingSystemInfo.GetIISVersion();
            if (iisVer == IISVer.NON_IIS || iisVer == IISVer.IIS5)
            {
                Result = BSFrame.ErrorCodes.SUCCESS_NO_ACTION;
                return Result;
            }

            if (iisVer >= IISVer.IIS6)
            {
                //check for IIS 7
                if (iisVer > IISVer.IIS6 && !OperatingSystemInfo.ValidateIIS7MetabaseAccess())
                {
                    Result = ErrorCodes.INSTALL_FAILED;
                    HelpKeyword = "HELPID_VistaIIS7.htm";
                    Message = Resources.GetString("VistaIIS7MetabaseAccessFailure");
                    Log.Information += Message;
                    return Result;
                }

                // An empty or missing value in the MSDE argument section falls back to the fixed
                // directory name below.
                string strAutodeskVirDir = Arguments.Instance.GetValue("MSDE", "AUTODESKVIRTUALDIR");

                if (strAutodeskVirDir == null || strAutodeskVirDir.Length == 0)
                {
                    strAutodeskVirDir = "AutodeskDM";
                }

                DirectoryEntry webroot = null;
                try
                {
                    webroot = new DirectoryEntry(string.Format("IIS://LocalHost/W3SVC/{0}/ROOT/{1}", Arguments.Instance.GetValue(string.Empty, "IISWEBSITEID"), strAutodeskVirDir));
                    // Plain assignment replaces any text already in Log.Information instead of
                    // appending to it.
                    Log.Information = string.Format("IIS://LocalHost/W3SVC/{0}/ROOT/{1} properties -", Arguments.Instance.GetValue(string.Empty, "IISWEBSITEID"), strAutodeskVirDir);
                    LogProperties(webroot);
                    var strIISWebSiteName = Arguments.Instance.GetValue(string.Empty, "IISWEBSITENAME");
                    // Bit value 1 of AuthFlags is the metabase's anonymous authentication flag, so
                    // 5 has it set and 4 does not. A missing AuthFlags property throws and lands
                    // in the catch.
                    int authFlags = (int)webroot.Properties["AuthFlags"][0];
                    if ((authFlags & 1) == 0)
                    {
                        Result = BSFrame.ErrorCodes.INSTALL_FAILED;
                        Message = string.Format(Resources.GetString("CheckIISAnonymousAuth_Message"), strIISWebSiteName);
                        ToolTip = string.Format(Resources.GetString("CheckIISAnonymousAuth_ToolTip"), strIISWebSiteName);
                        Log.Information += string.Format(Resources.GetString("RESOLUTION_CheckIISAnonymousAuth"), strIISWebSiteName);
                        return Result;
                    }
                    bool userFound = false;

                    // Anonymous user name as configured on the virtual directory.
                    String paramUserName = webroot.Properties["AnonymousUserName"].Value.ToString();
                    Log.Information += string.Format(Resources.GetString("LOG_AnonymousUserName"), strIISWebSiteName, paramUserName);
                    DirectoryEntry localMachine = new DirectoryEntry("WinNT://" + Environment.MachineName);

                    // Only local machine accounts are searched, by name in any letter case. A
                    // domain account is therefore reported as not found.
                    foreach (DirectoryEntry child in localMachine.Children)
                    {
                        if (child.SchemaClassName.Equals("User"))
                            if (child.Name.Equals(paramUserName, StringComparison.OrdinalIgnoreCase))
                            {
                                userFound = true;
                                Log.Information += string.Format(Resources.GetString("LOG_AnonymousUserFound"), paramUserName);
                                int userFlags = (int)child.Properties["UserFlags"][0];
                                child.Close();
                                // ADS_UF_ACCOUNTDISABLE is the ADSI account-disabled bit.
                                // UserFlags 514 gives 514 & 2 = 2 and fails the check, while 512
                                // gives 0 and passes.
                                int ADS_UF_ACCOUNTDISABLE = 2;
                                if ((userFlags & ADS_UF_ACCOUNTDISABLE) != 0)
                                {
                                    Result = ErrorCodes.INSTALL_FAILED;
                                    Log.Information += string.Format(Resources.GetString("LOG_AnonymousUserDisabled"), paramUserName);
                                    Message = string.Format(Resources.GetString("CheckAnonymousUserDisabled_Message"), paramUserName);
                                    break;
                                }
                                Result = BSFrame.ErrorCodes.SUCCESS;
                                break;
                            }
                        child.Close();
                    }//end foreach
                    localMachine.Close();

                    // A user who is not found fails the check, as a disabled one does.
                    if (!userFound)
                    {
                        Result = ErrorCodes.INSTALL_FAILED;
                        Message = string.Format(Resources.GetString("CheckAnonymousUserNotFound_Message"), paramUserName);
                    }

                    // A disabled user and a missing user both reach this block, so either case
                    // sets the tooltip and logs the not-found and resolution texts.
                    if (Result == BSFrame.ErrorCodes.INSTALL_FAILED)
                    {
                        ToolTip = Resources.GetString("CheckAnonymousUser_ToolTip");
                        Log.Information += string.Format(Resources.GetString("LOG_AnonymousUserNotFound"), paramUserName);
                        Log.Information += string.Format(Resources.GetString("RESOLUTION_CheckAnonymousUser"), paramUserName);
                    }
                }
                catch (Exception e)
                {
                    // Any ADSI failure fails the check and records the exception message and stack
                    // trace, for example when the metabase path does not exist or the local
                    // accounts cannot be enumerated.
                    Result = BSFrame.ErrorCodes.INSTALL_FAILED;
                    Message = e.Message;
                    ErrorLogItem error = new ErrorLogItem();
                    error.Title = Resources.GetString("Exception");
                    error.Message = e.Message;
                    error.Trace = e.StackTrace;
                    LogUtil.Instance.WriteMessage(error);
                }
                finally
                {
                    if (webroot != null)
                    {
                        // Closing here runs on every path, including the early return for a
                        // missing anonymous flag.
                        webroot.Close();
                    }
                }
            }
            return Result;
        }
    }
}
