namespace BootStrapper
{
	using System;
    using System.IO;
    using System.DirectoryServices;
	using BSFrame;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using Microsoft.Web.Administration;
    using Microsoft.Win32;
    using System.Net;

    /// <summary>
    /// Copies the latest server log file into the log folder
    /// </summary>
    /// <remarks>
    /// The server log location is read from the web.config file of the installed server.
    /// </remarks>
    public class GatherLogFiles : BSCheck
    {
        /// <summary>
        /// Construtor
        /// </summary>
        /// <remarks>
        /// Construtor
        /// </remarks>
        public GatherLogFiles()
            : base()
        {
            //
            // Set text description of the check
            //
            Action = Resources.GetString("CheckGatherLogFiles_Action");
            // Action and HelpKeyword are the only state the constructor sets. Everything the check
            // needs is read later, inside Run.
            HelpKeyword = "HELPID_CheckGatherLogFiles.htm";

        }

        public string GetVirtualDirLocation()
        {
            string virtualDirLocation = string.Empty;

            try
            {
                string vdirName = Arguments.Instance.GetValue("MSDE", "AUTODESKVIRTUALDIR");
                // An absent or empty virtual directory argument falls back to "AutodeskDM". The
                // other virtual directory checks below apply the same default.
                if (null == vdirName || 0 == vdirName.Length)
                    vdirName = "AutodeskDM";

                DirectoryEntry vddir = new DirectoryEntry(string.Format("IIS://LocalHost/W3SVC/{0}/ROOT/{1}", Arguments.Instance.GetValue(string.Empty, "IISWEBSITEID"), vdirName));

                // Properties["Path"][0] takes the first value. The DirectoryEntry binds to the
                // metabase only at this access, so a bad site id or vdir throws here and the catch
                // handles it.
                virtualDirLocation = vddir.Properties["Path"][0].ToString();
            }
            catch
            {
                //
                // For any exceptions, the virtual directory location is set to empty
                //
            }

            return virtualDirLocation;
        }

        /// <summary>
        /// Returns a wildcard file pattern, not one file. For example, basefilename
        /// "C:\Logs\server" and logfileextension ".log" give "C:\Logs\server*.log", and Run splits
        /// that into a directory and a search pattern.
        /// </summary>
        public static string GetServerLogFilePath(string strConfigFilePath)
        {
            string strFilePath = string.Empty;

            try
            {
                System.Xml.XmlDocument configFile = new System.Xml.XmlDocument();
                // Load throws on a missing or malformed file, and the catch turns that into an
                // empty result. Run treats an empty result as "no server log info".
                configFile.Load(strConfigFilePath);

                // Item(0) is null when no add element has the key, so .Value then throws and the
                // result falls back to empty. Both settings must be present for a non-empty
                // pattern.
                string baseLogFileName = configFile.SelectNodes("configuration/connectivity.core/logging/add[@key='basefilename']/@value").Item(0).Value;
                string logFileExtension = configFile.SelectNodes("configuration/connectivity.core/logging/add[@key='logfileextension']/@value").Item(0).Value;

                strFilePath = baseLogFileName + "*" + logFileExtension;
            }
            catch
            {
                //
                // For any exceptions, assume config file not found or corrupted
                //
                strFilePath = string.Empty;
            }

            return strFilePath;
        }

        /// <summary>
        /// Reads the server's InstallLocation value from a fixed key under HKLM\SOFTWARE. A missing
        /// key leaves the result empty. A missing value makes ToString throw inside the try, so it
        /// also returns empty.
        /// </summary>
        public string GetInstallLocation()
        {
            string instLocation = string.Empty;

            try
            {
                using (RegistryKey serverInstLocationPath = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\PLM\Autodesk Data Management Server 5.0\Common"))
                {
                    if (serverInstLocationPath != null)
                    {
                        instLocation = serverInstLocationPath.GetValue("InstallLocation").ToString();
                    }
                }
            }
            catch
            {
            }

            return instLocation;
        }

        /// <summary>
        /// Chains the helpers in order: install folder, then web.config under Server\Web\Services,
        /// then the log pattern, then matching files, then a copy of the newest one. Each missing
        /// step throws an exception with a localized message, and the single catch turns it into
        /// DATAPROVISIONING_FAILED with an error log item.
        /// </summary>
        protected override ErrorCodes Run()
        {
            Result = ErrorCodes.SUCCESS;

            try
            {
                string installLoc = GetInstallLocation();
                // An empty install location stops the chain here. Path.Combine with an empty root
                // would otherwise look for the config relative to the current directory.
                if (installLoc == string.Empty)
                {
                    throw new Exception(Resources.GetString("LOG_NoVirtualDirInfo"));
                }

                string configFile = Path.Combine(installLoc, Path.Combine(@"Server\Web\Services", "web.config"));

                if (!File.Exists(configFile))
                {
                    throw new Exception(string.Format(Resources.GetString("LOG_ConfigFileNotFound"), configFile));
                }

                // GetServerLogFilePath swallows its own errors. An empty pattern therefore means
                // the config was unreadable or lacked the two logging settings.
                string logFilePath = GetServerLogFilePath(configFile);

                if (logFilePath == string.Empty)
                {
                    throw new Exception(Resources.GetString("LOG_NoServerLogInfo"));
                }

                //get the file name
                string[] logfiles = Directory.GetFiles(Path.GetDirectoryName(logFilePath), Path.GetFileName(logFilePath));
                // Array.Sort with keys reorders logfiles by their last write times, ascending. For
                // example, files written at t3, t1, t2 come out as t1, t2, t3, so the last element
                // is the most recently written file.
                Array.Sort(Array.ConvertAll(logfiles, File.GetLastWriteTime), logfiles);

                // When no file matches the pattern, nothing is logged or copied and Result stays
                // SUCCESS.
                if (logfiles.Length > 0)
                {
                    Log.Information += Resources.GetString("LOG_ServerLogFileNames") + Environment.NewLine;

                    foreach (string file in logfiles)
                    {
                        Log.Information += "\t" + file + Environment.NewLine;
                    }

                    //choose the last file to copy over
                    string srcFile = logfiles[logfiles.Length - 1];
                    // The destination name is built by Utility.CreateLogFileName from the prefix
                    // "CopyOf" plus the source base name plus "_". For example, "server3.log"
                    // gives a prefix of "CopyOfserver3_".
                    string destFile = Utility.CreateLogFileName("CopyOf" + Path.GetFileNameWithoutExtension(srcFile) + "_");
                    Log.Information += string.Format(Resources.GetString("LOG_CopyServerLogFileNames"), srcFile, destFile);
                    // The overwrite flag is true, so an existing file with the same destination
                    // name is replaced rather than causing an exception.
                    File.Copy(srcFile, destFile, true);
                }
            }
            //
            // Results for catch block
            //
            catch (Exception ex)
            {
                // Every failure in the chain, from a missing install location to a failed copy,
                // ends up here with the same Result and Message. Only the logged exception text
                // tells them apart.
                Result = ErrorCodes.DATAPROVISIONING_FAILED;
                Message = Resources.GetString("CheckGatherLogFiles_Message");

                //Log error message
                ErrorLogItem error = new ErrorLogItem();
                error.Title = Resources.GetString("Exception");
                error.Message = ex.Message;
                LogUtil.Instance.WriteMessage(error);
            }
            return Result;
        }
    }

    /// <summary>
    /// Checking Internet Explorer version is at least version 6.0
    /// </summary>
    public class IEVersion: BSCheck
    {
        /// <summary>
        /// Construtor
        /// </summary>
        /// <remarks>
        /// Construtor
        /// </remarks>
        public IEVersion()
            : base()
        {
            //
            // Set text description of the check
            //
            this.Action = Resources.GetString("CheckIEVersion_Action");
            this.HelpKeyword = "HELPID_CheckIEVersion.htm";

        }

        /// <summary>
        /// Check to see if Internet Explorer version is at least 6.0
        /// </summary>
        /// <remarks>
        /// </remarks>
        /// <returns><see cref="ErrorCodes"/></returns>
        protected override ErrorCodes Run()
        {
            // Set default result code
            Result = ErrorCodes.SUCCESS;

            //
            // Intialize
            //
            string strVersion = OperatingSystemInfo.GetIEVersion();

            //Log the Version of IEVersion
            Log.Information += string.Format(Resources.GetString("LOG_IEVersion"), strVersion) + Environment.NewLine;

            // A null or empty version string skips the comparison entirely, leaving SUCCESS. The
            // version has already been logged above in either case.
            if (null != strVersion && 0 < strVersion.Length)
            {
                //
                // parse the version ID
                //
                string[] s = strVersion.Split(".".ToCharArray());

                //
                // If Version is less than 6.0, return error condition
                //
                if (s != null && Int32.Parse(s[0]) < 6)
                {
                    // Only the first dot-separated segment is compared. For example, "5.5.1" gives
                    // 5, which is below 6 and fails, while "6.0" or "11.0.9600" pass.
                    Result = ErrorCodes.FAILURE;
                    Message = Resources.GetString("CheckIEVersion_Message");
                    ToolTip = Resources.GetString("CheckIEVersion_ToolTip");
                    Log.Information += Resources.GetString("RESOLUTION_CheckIEVersion") + Environment.NewLine;
                }
            }

            return Result;
        }
    }
     /// <summary>
    /// Check that anonymous access is enabled on the IIS website.
    /// </summary>
    /// <remarks>
    /// Autodesk Data Management Server requires that the Anonymous Access check box must be checked for IIS to work.  Check that it is enabled.
    /// </remarks>
    public class IISAnonymousAuth : BSCheck
    {
        /// <summary>
        /// Construtor
        /// </summary>
        /// <remarks>
        /// Construtor
        /// </remarks>
        public IISAnonymousAuth()
            : base()
        {
            //
            // Set text description of the check
            //
            this.Action = Resources.GetString("CheckIISAnonymousAuth_Action");
            this.HelpKeyword = "HELPID_CheckIISAnonymousAuth.htm";
        }


        /// <summary>
        /// Check that anonymous access is enabled on the IIS website.
        /// </summary>
        /// <remarks>
        /// </remarks>
        /// <returns><see cref="ErrorCodes"/></returns>
        protected override ErrorCodes Run()
        {
            // Result starts as SUCCESS. IIS versions ordered below IIS5 match neither branch and
            // return SUCCESS without inspecting anything.
            Result = ErrorCodes.SUCCESS;

            DirectoryEntry directoryItem = null;
            IISVer iisVersion = OperatingSystemInfo.GetIISVersion();

            //Check if IIS is installed.
            if (iisVersion == IISVer.IIS_ISNT_INSTALLED || iisVersion == IISVer.IIS_ISNT_ENABLED)
            {
                Result = ErrorCodes.IIS_ISNT_INSTALLED;
            }
            else if (iisVersion >= IISVer.IIS5)
            {
                // On versions above IIS6 the metabase is read through DirectoryEntry only after
                // ValidateIIS7MetabaseAccess succeeds. Otherwise the check returns early with a
                // help page and message of its own.
                if (iisVersion > IISVer.IIS6 && !OperatingSystemInfo.ValidateIIS7MetabaseAccess())
                {
                    Result = ErrorCodes.FAILURE;
                    HelpKeyword = "HELPID_VistaIIS7.htm";
                    Message = Resources.GetString("VistaIIS7MetabaseAccessFailure");
                    Log.Information += Message;
                    return Result;
                }

                // The root of the site given by IISWEBSITEID is opened. Binding or property errors
                // land in the catch as FAILURE with a DirectoryEntry exception message and a stack
                // trace.
                try
                {
                    //create an IISWEBSITEID dependency
                    directoryItem = new DirectoryEntry(string.Format("IIS://LocalHost/W3SVC/{0}/Root", Arguments.Instance.GetValue(string.Empty, "IISWEBSITEID")));

                    //Check if IIS Anonymous Authentication (flag value 1) is not enabled
                    if (((int)directoryItem.Properties["AuthFlags"][0] & 1) == 0)
                    {
                        // The test masks only bit 1 of AuthFlags. For example, AuthFlags 5 gives 5
                        // & 1 = 1 and passes, while AuthFlags 4 gives 0 and reaches this failure.
                        Result = ErrorCodes.FAILURE;
                        string websiteName = Arguments.Instance.GetValue(string.Empty, "IISWEBSITENAME");
                        Message = string.Format(Resources.GetString("CheckIISAnonymousAuth_Message"), websiteName);
                        ToolTip = string.Format(Resources.GetString("CheckIISAnonymousAuth_ToolTip"), websiteName);
                        Log.Information += string.Format(Resources.GetString("RESOLUTION_CheckIISAnonymousAuth"), websiteName);
                    }
                }
                catch (Exception ex)
                {
                    Result = ErrorCodes.FAILURE;
                    Message = Resources.GetString("DirectoryEntry_Exception");

                    ErrorLogItem error = new ErrorLogItem();
                    error.Title = Resources.GetString("Exception");
                    error.Message = ex.Message;
                    error.Trace = ex.StackTrace;
                    LogUtil.Instance.WriteMessage(error);
                }
                finally
                {
                    // The entry is closed whether the check passed, failed or threw. It stays null
                    // only when the constructor call itself threw.
                    if (null != directoryItem)
                    {
                        directoryItem.Close();
                    }
                }
            }

            return Result;
        }
    }
    /// <summary>
    /// Check that Autodesk DM and its website exist in IIS
    /// </summary>
    /// <remarks>
    /// Autodesk DM requires that its website and the Autodesk DM virtual directory exist in IIS.  Check that they exist.
    /// </remarks>
    public class IISAutodeskDMMissing : BSCheck
    {
        /// <summary>
        /// Construtor
        /// </summary>
        /// <remarks>
        /// Construtor
        /// </remarks>
        public IISAutodeskDMMissing()
            : base()
        {
            //
            // Set text description of the check
            //
            this.Action = string.Format(Resources.GetString("CheckIISAutodeskDMMissing_Action"), Arguments.Instance.GetValue("MSDE", "AUTODESKVIRTUALDIR"));
            this.HelpKeyword = "HELPID_CheckIISAutodeskDMMissing.htm";
        }


        /// <summary>
        /// Check that Autodesk DM and its website exist in IIS
        /// </summary>
        /// <remarks>
        /// </remarks>
        /// <returns><see cref="ErrorCodes"/></returns>
        protected override ErrorCodes Run()
        {
            // This check passes only when the named web site exists in IIS and the virtual
            // directory can be bound beneath the site id. It fails at the first of those that is
            // missing.
            Result = ErrorCodes.SUCCESS;

            string websiteName = null;
            bool existingWebsite = false;

            DirectoryEntry rootItem = null;
            IISVer iisVersion = OperatingSystemInfo.GetIISVersion();
            //Check if IIS is installed.
            if (iisVersion == IISVer.IIS_ISNT_INSTALLED || iisVersion == IISVer.IIS_ISNT_ENABLED)
            {
                Result = ErrorCodes.IIS_ISNT_INSTALLED;
            }
            else if (iisVersion >= IISVer.IIS5)
            {
                if (iisVersion > IISVer.IIS6 && !OperatingSystemInfo.ValidateIIS7MetabaseAccess())
                {
                    Result = ErrorCodes.FAILURE;
                    HelpKeyword = "HELPID_VistaIIS7.htm";
                    Message = Resources.GetString("VistaIIS7MetabaseAccessFailure");
                    Log.Information += Message;
                    return Result;
                }

                // An upgrade run reports IIS_ISNT_INSTALLED and writes it to Log.Result before any
                // registry or site lookup happens.
                if (Arguments.Instance.GetValue(string.Empty, "ISUPGRADE") == "TRUE") //upgrade
                {
                    Result = ErrorCodes.IIS_ISNT_INSTALLED;
                    Log.Result = Utility.ConvertObjectToResString(Result);
                    return Result;
                }

                string vdirName = Arguments.Instance.GetValue("MSDE", "AUTODESKVIRTUALDIR");
                string defaultWebsiteName = Arguments.Instance.GetValue(string.Empty, "IISWEBSITENAME");
                if (null == vdirName || 0 == vdirName.Length)
                    vdirName = "AutodeskDM";

                //Look for the website name in registry
                using (RegistryKey LocalMachine64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // Opening the 64-bit view reads the same keys whether the process runs as
                    // 32-bit or 64-bit.
                    RegistryKey plmRegKey = LocalMachine64.OpenSubKey(@"SOFTWARE\Autodesk\PLM");
                    // CurVersion names the version subkey that holds the Install key. When the PLM
                    // key is missing, plmCurVersion stays null and the next step skips opening any
                    // subkey.
                    object plmCurVersion = null;
                    if (null != plmRegKey)
                    {
                        plmCurVersion = plmRegKey.GetValue("CurVersion");
                        plmRegKey.Close();
                    }

                    // The per-version Install key is preferred; when it, its value or the PLM key
                    // above is absent the site name passed in the arguments is used.
                    plmRegKey = null == plmCurVersion ? null : LocalMachine64.OpenSubKey(string.Format(@"SOFTWARE\Autodesk\PLM\{0}\Install", plmCurVersion));
                    if (null != plmRegKey)
                    {
                        // GetValue with a default returns defaultWebsiteName when the Install key
                        // exists but lacks IISWEBSITENAME.
                        websiteName = plmRegKey.GetValue("IISWEBSITENAME", defaultWebsiteName).ToString();
                        plmRegKey.Close();
                    }
                    else
                    {
                        websiteName = defaultWebsiteName;
                    }
                }
                // ServerManager enumerates the configured sites. The match is an exact,
                // case-sensitive comparison with the name resolved above, and the loop does not
                // stop at the first hit.
                using (ServerManager serverMgr = new ServerManager())
                {
                    SiteCollection sites = serverMgr.Sites;
                    foreach (Site s in sites)
                    {
                        if (s.Name == websiteName)
                        {
                            existingWebsite = true;
                        }
                    }
                }

                // A missing web site ends the check here, so the virtual directory is examined
                // only inside an existing site.
                if (!existingWebsite)
                {
                    Result = ErrorCodes.FAILURE;
                    Message = string.Format(Resources.GetString("IISWebsiteMissing_Message"), websiteName);
                    ToolTip = string.Format(Resources.GetString("IISWebsiteMissing_ToolTip"), websiteName);
                    Log.Information += string.Format(Resources.GetString("RESOLUTION_IISWebsiteMissing"), websiteName);
                    return Result;
                }
                try
                {
                    // Site existence above is checked by name, while the virtual directory path
                    // uses IISWEBSITEID. Both arguments must refer to the same site for this check
                    // to be meaningful.
                    rootItem = new DirectoryEntry(string.Format("IIS://LocalHost/W3SVC/{0}/ROOT/{1}", Arguments.Instance.GetValue(string.Empty, "IISWEBSITEID"), vdirName));
                    
                    // Reading NativeObject forces the bind. A missing path usually surfaces as the
                    // COMException caught below rather than as a null value or an empty property
                    // list.
                    if (rootItem == null || rootItem.NativeObject == null || rootItem.Properties.Count == 0) 
                    {
                            Result = ErrorCodes.FAILURE;
                            Message = string.Format(Resources.GetString("CheckIISAutodeskDMMissing_Message"), vdirName, Arguments.Instance.GetValue(string.Empty, "IISWEBSITENAME"));
                            ToolTip = string.Format(Resources.GetString("CheckIISAutodeskDMMissing_ToolTip"), vdirName, Arguments.Instance.GetValue("SETUP", "PRODUCT_NAME"));
                            Log.Information += string.Format(Resources.GetString("RESOLUTION_CheckIISAutodeskDMMissing"), vdirName, Arguments.Instance.GetValue("SETUP", "PRODUCT_NAME"));
                    }
                }
                catch (COMException)
                {
                    Result = ErrorCodes.FAILURE;
                    Message = string.Format(Resources.GetString("CheckIISAutodeskDMMissing_Message"), vdirName);
                    ToolTip = string.Format(Resources.GetString("CheckIISAutodeskDMMissing_ToolTip"), vdirName, Arguments.Instance.GetValue("SETUP", "PRODUCT_NAME"));
                    Log.Information += string.Format(Resources.GetString("RESOLUTION_CheckIISAutodeskDMMissing"), vdirName, Arguments.Instance.GetValue("SETUP", "PRODUCT_NAME"));
                }
                catch (Exception ex)
                {
                    // Other exceptions are logged to both Log.Information and LogUtil, but Result
                    // is not changed here and keeps whatever value it had.
                    ErrorLogItem error = new ErrorLogItem();
                    error.Title = Resources.GetString("Exception");
                    error.Message = ex.Message;
                    error.Trace = ex.StackTrace;
                    Log.Information += ex.Message;
                    LogUtil.Instance.WriteMessage(error);
                }
                finally
                {
                    if (null != rootItem)
                    {
                        rootItem.Close();
                    }
                }
            }

            return Result;
        }
    }

    /// <summary>
    /// Check if Autodesk PLM exists in IIS
    /// </summary>
    /// <remarks>
    /// Autodesk Data Management Server requires that Autodesk DM does not exists in IIS. Check that it does not exist.
    /// </remarks>
    public class IISAutodeskPLMExistence : BSCheck
    {
        /// <summary>
        /// This check mirrors IISAutodeskDMMissing with the condition inverted: it fails when the
        /// virtual directory already exists under the site id and passes when it is absent.
        /// </summary>
        public IISAutodeskPLMExistence()
            : base()
        {
            //
            // Set text description of the check
            //
            this.Action = string.Format(Resources.GetString("CheckIISAutodeskPLMExistence_Action"), Arguments.Instance.GetValue("MSDE", "AUTODESKVIRTUALDIR"));
            this.HelpKeyword = "HELPID_CheckIISAutodeskPLMExistence.htm";
        }

        protected override ErrorCodes Run()
        {
            Result = ErrorCodes.SUCCESS;

            DirectoryEntry rootItem = null;
            IISVer iisVersion = OperatingSystemInfo.GetIISVersion();
            //Check if IIS is installed.
            if (iisVersion == IISVer.IIS_ISNT_INSTALLED || iisVersion == IISVer.IIS_ISNT_ENABLED)
            {
                Result = ErrorCodes.IIS_ISNT_INSTALLED;
            }
            else if (iisVersion >= IISVer.IIS5)
            {
                if (iisVersion > IISVer.IIS6 && !OperatingSystemInfo.ValidateIIS7MetabaseAccess())
                {
                    Result = ErrorCodes.FAILURE;
                    HelpKeyword = "HELPID_VistaIIS7.htm";
                    Message = Resources.GetString("VistaIIS7MetabaseAccessFailure");
                    Log.Information += Message;
                    return Result;
                }

                if (Arguments.Instance.GetValue(string.Empty, "ISUPGRADE") == "TRUE") //upgrade
                {
                    Result = ErrorCodes.IIS_ISNT_INSTALLED;
                    Log.Result = Utility.ConvertObjectToResString(Result);
                    return Result;
                }

                string vdirName = Arguments.Instance.GetValue("MSDE", "AUTODESKVIRTUALDIR");
                string websiteName = Arguments.Instance.GetValue(string.Empty, "IISWEBSITENAME");
                if (null == vdirName || 0 == vdirName.Length)
                    vdirName = "AutodeskDM";

                try
                {
                    // Unlike IISAutodeskDMMissing, no registry or ServerManager lookup happens
                    // first. Only the metabase path built from IISWEBSITEID and the virtual
                    // directory name is probed.
                    rootItem = new DirectoryEntry(string.Format("IIS://LocalHost/W3SVC/{0}/ROOT/{1}", Arguments.Instance.GetValue(string.Empty, "IISWEBSITEID"), vdirName));

                    //create IISWEBSITEID requirement, now it's possible to have multiple IIS sites
                    if (rootItem != null && rootItem.NativeObject != null && rootItem.Properties.Count > 0) 
                    {
                            Result = ErrorCodes.FAILURE;
                            Message = string.Format(Resources.GetString("CheckIISAutodeskPLMExistence_Message"), vdirName, websiteName);
                            ToolTip = string.Format(Resources.GetString("CheckIISAutodeskPLMExistence_ToolTip"), vdirName, Arguments.Instance.GetValue("SETUP", "PRODUCT_NAME"));
                            Log.Information += string.Format(Resources.GetString("RESOLUTION_CheckIISAutodeskPLMExistence"), vdirName, Arguments.Instance.GetValue("SETUP", "PRODUCT_NAME"));
                    }
                }
                catch (COMException)
                {
                }
                catch (Exception ex)
                {
                    ErrorLogItem error = new ErrorLogItem();
                    error.Title = Resources.GetString("Exception");
                    error.Message = ex.Message;
                    error.Trace = ex.StackTrace;
                    Log.Information += ex.Message;
                    LogUtil.Instance.WriteMessage(error);
                }
                finally
                {
                    if (null != rootItem)
                    {
                        rootItem.Close();
                    }
                }
            }

            return Result;
        }
    }

    /// <summary>
    /// Check IIS Connection Timeout is greater than 15 minutes
    /// </summary>
    public class IISConnectionTimeOut : BSCheck
    {
        /// <summary>
        /// This is the minimum metabase ConnectionTimeout in seconds: 900 seconds is 15 minutes.
        /// The auto-fix below writes the same value as the string "900".
        /// </summary>
        private const int shortestTimeOut = 900;

        public IISConnectionTimeOut()
            : base()
        {
            //
            // Set text description of the check
            //
            Action = Resources.GetString("CheckIISConnectionTimeOut_Action");
            HelpKeyword = "HELPID_Check_IISTimeOut.htm";
        }

        protected override ErrorCodes Run()
        {
            // This check clears Log.Information before starting, so text left from an earlier Run
            // of this instance is dropped.
            Log.Information = string.Empty;
            Result = ErrorCodes.SUCCESS;

            IISVer iisVersion = OperatingSystemInfo.GetIISVersion();
            //Check if IIS is installed.
            if (iisVersion == IISVer.IIS_ISNT_INSTALLED || iisVersion == IISVer.IIS_ISNT_ENABLED)
            {
                Result = ErrorCodes.IIS_ISNT_INSTALLED;
                return Result;
            }

            // Unlike the other IIS checks, there is no IIS5 lower bound here. Any installed and
            // enabled version goes on to read the timeout.
            if(iisVersion > IISVer.IIS6 && !OperatingSystemInfo.ValidateIIS7MetabaseAccess())
            {
                Result = ErrorCodes.FAILURE;
                HelpKeyword = "HELPID_VistaIIS7.htm";
                Message = Resources.GetString("VistaIIS7MetabaseAccessFailure");
                Log.Information += Message;
                return Result;
            }

            try
            {
                string timeout = string.Empty;
                //create IIS ISWEBSITEID dependency
                DirectoryEntry IIsTimerWebSite = new DirectoryEntry(string.Format("IIS://LocalHost/W3SVC/{0}", Arguments.Instance.GetValue(string.Empty, "IISWEBSITEID")));
                // The value is read at the site level (W3SVC/{id}), not the ROOT virtual
                // directory. A missing property or a failed bind throws into the catch below.
                timeout = IIsTimerWebSite.Properties["ConnectionTimeout"][0].ToString();
                IIsTimerWebSite.Close();
                Log.Information += string.Format(Resources.GetString("LOG_IISConnectionTimeOut"), timeout) + Environment.NewLine;

                // For example, a timeout of 120 is below 900, so the check fails and then tries
                // the auto-fix. A timeout of exactly 900 passes. A non-numeric value makes
                // int.Parse throw, which the catch reports.
                if (int.Parse(timeout) < shortestTimeOut)
                {
                    Result = ErrorCodes.DATAPROVISIONING_FAILED;
                    Message = string.Format(Resources.GetString("CheckIISConnectionTimeOutShort_Message"), shortestTimeOut);
                    ToolTip = string.Format(Resources.GetString("CheckIISConnectionTimeOutShort_ToolTip"), shortestTimeOut);
                    Log.Information += string.Format(Resources.GetString("LOG_IISConnectionTimeOutShort"), shortestTimeOut) + Environment.NewLine;
                    string metabasePath = string.Format("IIS://LocalHost/W3SVC/{0}", Arguments.Instance.GetValue(string.Empty, "IISWEBSITEID"));

                    // Result stays DATAPROVISIONING_FAILED even when the auto-fix succeeds, so the
                    // check reports the original short timeout.
                    RunAutoFix(metabasePath, "ConnectionTimeout", "900");
                }


            }
            catch (Exception)
            {
                Result = ErrorCodes.DATAPROVISIONING_FAILED;
                Message = Resources.GetString("CheckIISConnectionTimeOutException_Message");
                Log.Information += Resources.GetString("LOG_CheckIISConnectionTimeOutException") + Environment.NewLine;
            }

            return Result;
        }

        /// <summary>
        /// Replaces a metabase property with a single string value. It clears the collection and
        /// adds the new value so that any previous values are removed, commits, then reopens the
        /// path to read the value back. Any exception sets DATAPROVISIONING_FAILED and logs the
        /// auto-fix failure text.
        /// </summary>
        public void RunAutoFix(string metabasePath, string propertyName, string newValue)
        {
            try
            {
            DirectoryEntry Dir = new DirectoryEntry(metabasePath);
            PropertyValueCollection propertyValue = Dir.Properties[propertyName];
            string strOldValue = propertyValue.Value.ToString();
            propertyValue.Clear();
            propertyValue.Add(newValue);
            // CommitChanges is what writes the change to the metabase. Without it the Clear and
            // Add would affect only the cached copy.
            Dir.CommitChanges();
            Dir.Close();

            DirectoryEntry checkDir = new DirectoryEntry(metabasePath);
            string strNewValue = checkDir.Properties[propertyName].Value.ToString();
            checkDir.Close();
            }
            catch (Exception)
            {
                Result = ErrorCodes.DATAPROVISIONING_FAILED;
                Message = Resources.GetString("CheckIISConnectionTimeOutException_Message");
                Log.Information += Resources.GetString("LOG_CheckIISConnectionTimeOutAutoFixException") + Environment.NewLine;
            }
        }
    }

    /// <summary>
    /// Check to see if IIS is running including the default website.
    /// </summary>
    /// <remarks>
    /// Autodesk Vault doesn't depend on IIS default website.
    /// </remarks>
    public class IISDefaultPort : BSCheck
    {
        /// <summary>
        /// Construtor
        /// </summary>
        /// <remarks>
        /// Construtor
        /// </remarks>
        public IISDefaultPort()
        {
            //
            // Set text description of the check
            //
            m_nPort = Convert.ToInt32(Arguments.Instance.GetValue(string.Empty, "IISPORTNUMBER"));
            m_strIISWebsiteName = Arguments.Instance.GetValue(string.Empty, "IISWEBSITENAME");
            m_strIISWebsiteId = Arguments.Instance.GetValue(string.Empty, "IISWEBSITEID");
            Action = string.Format(Resources.GetString("CheckIISDefaultPort_Action"), m_strIISWebsiteName, m_nPort.ToString());
            HelpKeyword = "HELPID_CheckIISDefaultPort.htm";
        }

        /// <summary>
        /// DefaultPort starts as the IISPORTNUMBER argument. Run overwrites it with the SSL port
        /// when the site requires SSL, so the messages after the request use the port actually
        /// probed.
        /// </summary>
        public Int32 DefaultPort
        {
            get { return m_nPort; }
            set { m_nPort = value; }
        }
        #region Private Fields

        private string m_strIISWebsiteName;
        private string m_strIISWebsiteId;
        private Int32 m_nPort;

        #endregion


        /// <summary>
        /// Check to see if IIS is running including the default website.
        /// </summary>
        /// <remarks>
        /// </remarks>
        /// <returns><see cref="ErrorCodes"/></returns>
        protected override ErrorCodes Run()
        {
            // Set default result code
            Result = ErrorCodes.SUCCESS;

            //Check if IIS has been installed and user is running administrator
            IISVer iisVersion = OperatingSystemInfo.GetIISVersion();

            //Check if IIS is installed.
            if (iisVersion == IISVer.IIS_ISNT_INSTALLED || iisVersion == IISVer.IIS_ISNT_ENABLED)
            {
                Result = ErrorCodes.IIS_ISNT_INSTALLED;
            }
            else if (iisVersion >= IISVer.IIS5)
            {
                if (iisVersion > IISVer.IIS6 && !OperatingSystemInfo.ValidateIIS7MetabaseAccess())
                {
                    Result = ErrorCodes.FAILURE;
                    HelpKeyword = "HELPID_VistaIIS7.htm";
                    Message = Resources.GetString("VistaIIS7MetabaseAccessFailure");
                    Log.Information += Message;
                    return Result;
                }

                //Check if website is started
                if (!Utility.CheckIISWebSiteEnabledByName(m_strIISWebsiteName))
                {
                    Result = ErrorCodes.FAILURE;
                    Message = string.Format(Resources.GetString("CHECK_WEBSITEENABLE_MESSAGE"), m_strIISWebsiteName);
                    ToolTip = string.Format(Resources.GetString("CHECK_WEBSITEENABLE_TOOLTIP"), m_strIISWebsiteName);
                    Log.Information += string.Format(Resources.GetString("RESOLUTION_WEBSITEENABLE"), m_strIISWebsiteName) + Environment.NewLine;
                    return Result;
                }

                // strServer, bSuccessfulResp and resp carry the request outcome out of the
                // try/catch. The decision chain after it reads only these three values.
                string strServer = string.Empty;
                Boolean bSuccessfulResp = false;
                HttpWebResponse resp = null;

                // Make url like "https://localhost:6060/" and "http://localhost:6060/"
				//make connection based on port that website binding to instead of 80
				string strAddress = string.Empty;
                try
                {
                    if (IISSSLEnabled.IsSSLRequired(string.Format("IIS://LocalHost/W3SVC/{0}/ROOT", m_strIISWebsiteId)))
                    {
                        DefaultPort = IISSSLEnabled.GetIISDefaultWebSiteSSLPort();
                        if (DefaultPort == 443)
                        {
                            strAddress = "https://" + Environment.MachineName + "/";
                        }
                        else
                        {
                            strAddress = "https://" + Environment.MachineName + ":" + DefaultPort.ToString() + "/";
                        }
                    }
                    else
                    {
                        strAddress = "http://" + Environment.MachineName + ":" + DefaultPort.ToString() + "/";
                    }

                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(strAddress);
                    // With redirects disabled, a 302 response is returned as is. Its Server header
                    // is then from this site, and Found counts as a success below.
                    req.AllowAutoRedirect = false;
                    resp = (HttpWebResponse)req.GetResponse();
                    Log.Information += string.Format(Resources.GetString("LOG_WebServerAtPort80Response"), DefaultPort) + Environment.NewLine;
                    Log.Information += "\t ContentType=" + resp.ContentType + Environment.NewLine;
                    Log.Information += "\t ResponseUri=" + resp.ResponseUri + Environment.NewLine;
                    Log.Information += "\t Server=" + resp.Server + Environment.NewLine;
                    Log.Information += "\t StatusCode=" + resp.StatusCode + Environment.NewLine;

                    strServer = resp.Server;
                    // Only these status codes set bSuccessfulResp. Any other status that
                    // GetResponse returns without throwing is still logged, but it later leads to
                    // the bad-response result.
                    if (resp.StatusCode == HttpStatusCode.Accepted ||
                        resp.StatusCode == HttpStatusCode.Continue ||
                        resp.StatusCode == HttpStatusCode.Created ||
                        resp.StatusCode == HttpStatusCode.Found ||
                        resp.StatusCode == HttpStatusCode.NoContent ||
                        resp.StatusCode == HttpStatusCode.PartialContent ||
                        resp.StatusCode == HttpStatusCode.OK)
                    {
                        bSuccessfulResp = true;
                    }
                    resp.Close();
                }
                catch (Exception ex)
                {
                    //Log the problem if we dont talk to the webserver
                    WebException we = ex as WebException;
                    if (we != null)
                    {
                        // GetResponse throws WebException for error statuses such as 401 or 500.
                        // The attached response still carries the Server header, so an IIS site
                        // that answers with an error is told apart from no answer at all.
                        resp = we.Response as HttpWebResponse;
                        if (resp != null)
                        {
                            strServer = resp.Server;
                            resp.Close();
                        }
                    }
                }

                // The outcome is decided in order. First, no response or no Server header means
                // IIS is not responding. Second, a Server header without "IIS" (compared
                // case-insensitively through ToUpper) means another web server owns the port.
                // Third, an IIS reply with an unsuccessful status, such as a 401 taken from the
                // WebException, gives DATAPROVISIONING_FAILED.
                if (resp == null || strServer == null || strServer.Length == 0)
                {
                    Result = ErrorCodes.FAILURE;
                    Message = string.Format(Resources.GetString("CheckIISDefaultPort_IIS_Message"), DefaultPort);
                    ToolTip = string.Format(Resources.GetString("CheckIISDefaultPort_IIS_ToolTip"), m_strIISWebsiteName, DefaultPort);
                    Log.Information += string.Format(Resources.GetString("RESOLUTION_IISNotResponding"), m_strIISWebsiteName, DefaultPort) + Environment.NewLine;
                }
                else if (strServer.ToUpper().IndexOf("IIS") < 0)
                {
                    Result = ErrorCodes.FAILURE;
                    Message = Resources.GetString("CheckIISDefaultPort_NOIIS_Message");
                    ToolTip = Resources.GetString("CheckIISDefaultPort_NOIIS_ToolTip");
                    // This resolution text formats m_nPort, the field behind DefaultPort. By this
                    // point the field already holds the SSL port if Run replaced it.
                    Log.Information += string.Format(Resources.GetString("RESOLUTION_DifferentWebServer"), m_nPort.ToString(), Arguments.Instance.GetValue("SETUP", "PRODUCT_NAME"), m_strIISWebsiteName) + Environment.NewLine;
                }
                else if (bSuccessfulResp == false)
                {
                    Result = ErrorCodes.DATAPROVISIONING_FAILED;
                    Message = Resources.GetString("CheckIISDefaultPort_BadResp_Message");
                    ToolTip = Resources.GetString("CheckIISDefaultPort_BadResp_ToolTip");
                    Log.Information += string.Format(Resources.GetString("RESOLUTION_BadIISResponse"), m_strIISWebsiteName) + Environment.NewLine;
                }
            }

            return Result;
        }
    }
}
