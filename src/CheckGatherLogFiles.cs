/*
 * Copies the newest server log file into the program's own log location. Run reads the server
 * install folder from a registry value and opens the web.config under Server\Web\Services below
 * it. GetServerLogFilePath then builds a wildcard pattern from that file's logging settings. All
 * matching files are sorted by last write time and listed in the log, and the last one is copied.
 * Any step that finds nothing throws, and the single catch turns that into the failure code and
 * message.
 */
using System;
using System.IO;
using System.Xml;
using System.DirectoryServices;
using System.Security.Principal;
using BSFrame;
using Microsoft.Win32;


namespace BootStrapper
{
	public class CheckGatherLogFiles : BSCheck
    {
        public CheckGatherLogFiles()
		{
            Action = Resources.GetString("CheckGatherLogFiles_Action");
            HelpKeyword = "HELPID_CheckGatherLogFiles.htm";
		}

        /// <summary>
        /// Returns the physical Path of the virtual directory named by the INI value, or of the
        /// default name when that value is empty. Any failure to bind the metabase entry or read
        /// Path gives an empty string.
        /// </summary>
        public string GetVirtualDirLocation()
        {
            string strVDirLocation = string.Empty;

            try
            {
                string strVDir = Utility.Arguments.GetValue(IniUtil.MSDESECTION, "AUTODESKVIRTUALDIR");
                if (strVDir == null || strVDir.Length == 0)
                {
                    strVDir = "AutodeskDM";
                }

                DirectoryEntry root = new DirectoryEntry("IIS://LocalHost/W3SVC/1/ROOT/" + strVDir);

                strVDirLocation = root.Properties["Path"][0].ToString();
            }
            catch
            {
            }

            return strVDirLocation;
        }
       
        /// <summary>
        /// Joins the basefilename and logfileextension values from the logging section with a
        /// wildcard, so a base of Logs\core and an extension of .log give Logs\core*.log. A missing
        /// node makes Item(0) return null, and the resulting error is caught like a load failure.
        /// Either case returns an empty string, which Run treats as missing log settings.
        /// </summary>
        public static string GetServerLogFilePath(string strConfigFilePath)
		{
            string strCoreLogFilePath = string.Empty;

            try
            {
                XmlDocument configFile = new XmlDocument();
                configFile.Load(strConfigFilePath);

                XmlNodeList attrValues = configFile.SelectNodes("configuration/connectivity.core/logging/add[@key='basefilename']/@value");
                string strLogBaseFileName = attrValues.Item(0).Value;

                attrValues = configFile.SelectNodes("configuration/connectivity.core/logging/add[@key='logfileextension']/@value");
                string strLogFileExtn = attrValues.Item(0).Value;

                strCoreLogFilePath = strLogBaseFileName + "*" + strLogFileExtn;
            }
            catch
            {
                strCoreLogFilePath = string.Empty;
            }

			return strCoreLogFilePath;
		}

        /// <summary>
        /// A missing key leaves the result empty. A key without InstallLocation throws in ToString
        /// and is caught, which also gives empty, and Run turns an empty result into an exception.
        /// </summary>
        public string GetInstallLocation()
        {
            string strInstallLocation = string.Empty;

            try
            {
                RegistryKey reg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Autodesk\\PLM\\V5.0\\Autodesk Data Management Server 4\\Common");
                if (null != reg)
                {
                    strInstallLocation = reg.GetValue("InstallLocation").ToString();
                }
            }
            catch
            {
            }

            return strInstallLocation;
        }
		
		protected override ErrorCodes Run()
		{
            Result = ErrorCodes.DCC_ERROR_SUCCESS;
            Utility.LogMessage(Resources.GetString("Information"), true);

            try
            {
                string strInstallLocation = GetInstallLocation();
                if (strInstallLocation == string.Empty)
                {
                    throw new Exception(Resources.GetString("LOG_NoVirtualDirInfo"));
                }

                // Nesting Path.Combine places web.config under Server\Web\Services whether or not
                // the install path ends in a separator.
                string strConfigFilePath = Path.Combine(strInstallLocation, Path.Combine("Server\\Web\\Services", "web.config"));

                if (!File.Exists(strConfigFilePath))
                {
                    throw new Exception(string.Format(Resources.GetString("LOG_ConfigFileNotFound"), strConfigFilePath));
                }

                string strServerLogFilePath = GetServerLogFilePath(strConfigFilePath);
                if (strServerLogFilePath == string.Empty)
                {
                    throw new Exception(Resources.GetString("LOG_NoServerLogInfo"));
                }

                // The pattern is split back into a folder and a file-name mask. The base name must
                // include a directory, because an empty folder makes GetFiles throw and the check
                // fail.
                string[] arrLogFileNames = Directory.GetFiles(Path.GetDirectoryName(strServerLogFilePath), Path.GetFileName(strServerLogFilePath));
                // The names are sorted with their last write times as keys, oldest first: files
                // written at times 3, 1 and 2 end up ordered 1, 2, 3.
                Array.Sort(Array.ConvertAll(arrLogFileNames, File.GetLastWriteTime), arrLogFileNames);
                // Finding no matching files is not an error: nothing is listed or copied and the
                // result stays success.
                if (arrLogFileNames.Length > 0)
                {
                    Utility.LogMessage(Resources.GetString("LOG_ServerLogFileNames"));
                    foreach (string strLogFileName in arrLogFileNames)
                    {
                        Utility.LogMessage("\t" + strLogFileName);
                    }

                    // Takes the last entry as the newest, since the names are sorted by their last
                    // write time.
                    string strLastLogFileName = arrLogFileNames[arrLogFileNames.Length - 1];

                    // The destination name is formed by CreateLogFileName from a CopyOf prefix,
                    // the newest file's base name and a trailing underscore.
                    string strFileDestination = Utility.CreateLogFileName("CopyOf" + Path.GetFileNameWithoutExtension(strLastLogFileName) + "_");

                    Utility.LogMessage(string.Format(Resources.GetString("LOG_CopyServerLogFileNames"), strLastLogFileName, strFileDestination));
                    // Overwrite is true, so an existing file with the same destination name is
                    // replaced instead of raising an error.
                    File.Copy(strLastLogFileName, strFileDestination, true);
                }
            }
            catch(Exception Ex)
            {
                // Every failure above, including the deliberate throws, ends here with one error
                // code and one generic message. The specific reason appears only in the log.
                Result = ErrorCodes.GSD_ERROR_GETLOGFILE_FAIL;
                Message = Resources.GetString("CheckGatherLogFiles_Message");

                Utility.LogMessage(Resources.GetString("Exception"));
                Utility.LogMessage(Ex.Message);
            }

            Utility.LogMessage("");

            return Result;
		}
	}
}
