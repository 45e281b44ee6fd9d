using System;
using System.Text;
using BSFrame;
using System.IO;
using System.Data.SqlClient;
using System.Collections;
using System.Management;

namespace BootStrapper
{
    /// <summary>
    /// Check if we have vaults configured to store files on remote machine.
    /// </summary>
    /// 
    public class RemoteFileStoreExistence : BSCheck
    {
        public RemoteFileStoreExistence() : base()
        {
            Action = Resources.GetString("CheckRemoteFileStoreExistence_Action");
            HelpKeyword = "HELPID_CheckRemoteFileStoreExistence.htm";
        }

        /// <summary>
        /// This method gets the UNC path from the given NTFS path. If there is no mapping to any Network Share
        /// then an empty string is returned.
        /// </summary>
        /// <param name="strGivenPath"></param>
        /// <returns></returns>
        public static String GetUNCPath(String strGivenPath)
        {
            // Is the path already in UNC path
            if (strGivenPath.StartsWith(@"\\"))
                return strGivenPath;

            String strUNCPath = String.Empty;
            try
            {
                // Get the Drivename
                if (!Path.IsPathRooted(strGivenPath))
                    return strUNCPath;

                String rootdrivename = Path.GetPathRoot(strGivenPath);

                // A root shorter than two characters, such as "\", has no drive letter to map.
                if ((rootdrivename == null) ||(rootdrivename.Length < 2))
                    return strUNCPath;

                // "X:\" becomes "X:", matching the DeviceID form of Win32_LogicalDisk.
                rootdrivename = rootdrivename.Substring(0, rootdrivename.IndexOf(@"\"));

                // DriveType 4 covers network drives only, so local drive letters never match and
                // give an empty string.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT DeviceID, ProviderName FROM Win32_LogicalDisk WHERE DriveType = 4");

                foreach (ManagementObject WmiObject in searcher.Get())
                {
                    String devName = WmiObject["DeviceID"].ToString();
                    String providerName = Convert.ToString(WmiObject["ProviderName"]).Trim();
                    
                    if (devName.ToUpper().Equals(rootdrivename.ToUpper()))
                    {
                        // Replace swaps every occurrence of the drive string, e.g. "Z:\Vault" with
                        // Z: mapped to "\\srv\share" gives "\\srv\share\Vault".
                        strUNCPath = strGivenPath.Replace(rootdrivename, providerName);
                        break;
                    }
                }

            }
            catch
            {
            }

            return strUNCPath; 
        }

        /// <summary>
        /// This method checks to see if the given UNC Path is indeed a local file path.
        /// This can happpen when the FileStore is configured with "\\localhost\..." as local path.
        /// </summary>
        /// <param name="strGivenPath"></param>
        /// <returns></returns>
        public static bool IsUNCPathLocal(String strGivenPath)
        {
            bool bIsLocal = false;
            if (strGivenPath.StartsWith(@"\\localhost\") || strGivenPath.StartsWith(@"\\127.0.0.1\") ||
                strGivenPath.StartsWith(@"\\" + Environment.MachineName+@"\"))
                bIsLocal = true;

            return bIsLocal;
        }   

        protected override ErrorCodes Run()
        {
            // Defaulting to Not Applicable.
            Result = ErrorCodes.ERROR_FUNCTION_NOT_CALLED;
            try
            {
                //If SQL Server is remote, it is possible to have Vaults on the remote machine and file stores on
                //different boxes so check connection to remote SQL Server and continue..
                if (SQLUtil.IsSQLRemote())
                {
                    if (!AutodeskVaultInstance.IsConnectionAvailable())
                        return Result;
                }
                else if (!AutodeskVaultInstance.IsLocalAutodeskVaultInstanceFound() || !AutodeskVaultInstance.IsConnectionAvailable())
                {
                        return Result;
                }

                // Check if any Vault is using files Stored on remote machine.
                SqlConnection cn = null;
                try
                {
                    cn = SQLUtil.ConnectToServer();
                }
                catch (Exception e1)
                {
                    Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                    Message = String.Format(Resources.GetString("SALoginFailed_Message"), SQLUtil.GetInstanceName());

                    // Write the message to the log file too.
                    ErrorLogItem item = new ErrorLogItem();
                    item.Title = Resources.GetString("Exception");
                    item.Message = e1.Message;
                    item.Trace = e1.StackTrace;
                    LogUtil.Instance.WriteMessage(item);
                    return Result;
                }
                // Get the dbs
                ArrayList arrayDatabases = SQLUtil.GetDatabases(cn);
                cn.Close();

                // Get the KnowledgeVaultMaster db.
                String strVaultMasterDBName = string.Empty;

                // KnowledgeVaultMaster is preferred over VaultMaster; if neither exists the check
                // is not applicable.
                if (SQLUtil.IsDBNameInTheList(arrayDatabases, "KnowledgeVaultMaster"))
                {
                    strVaultMasterDBName = "KnowledgeVaultMaster";  
                }
                else if (SQLUtil.IsDBNameInTheList(arrayDatabases, "VaultMaster"))
                {
                    strVaultMasterDBName = "VaultMaster";
                }
                else
                {
                    return Result;
                }

                SQLUtil.Database VaultMasterDB = SQLUtil.GetDatabase(arrayDatabases, strVaultMasterDBName);

                // Get the Vaults and their NTFS mount point locations.
                Log.Information += Resources.GetString("LOG_ExistingVaults") + Environment.NewLine;
                cn = SQLUtil.ConnectToServer(VaultMasterDB.Name);
                Hashtable hashDBNTFSRoot = SQLUtil.GetdbNameAndNTFSRoot(cn);
                cn.Close();
                foreach (String strDBName in hashDBNTFSRoot.Keys)
                {
                    String strNTFSRoot = (String)hashDBNTFSRoot[strDBName];

                    Log.Information += String.Format("\t{0,-30} : {1,-50}",
                                strDBName, strNTFSRoot) + Environment.NewLine;

                    // Get the UNC path for the NTFS root
                    String strUNCPath = GetUNCPath(strNTFSRoot);

                    // Check of the returned drive letter is UNC drive
                    if ((strUNCPath != null) && (strUNCPath != String.Empty) && strUNCPath.StartsWith(@"\\"))
                    {
                        // Bah the file store for this vault is outside this machine.
                        if(!IsUNCPathLocal(strUNCPath))
                        {
                            Result = ErrorCodes.BS_CANCELLED_ERROR;
                            Message = String.Format(Resources.GetString("CheckRemoteFileStoreExistence_Message"), strDBName);
                            Log.Information += String.Format(Resources.GetString("LOG_RemoteFileStoreFound"), strUNCPath, strDBName) + Environment.NewLine;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                ErrorLogItem item = new ErrorLogItem();
                item.Title = Resources.GetString("Exception");
                item.Message = e.Message;
                item.Trace = e.StackTrace;
                LogUtil.Instance.WriteMessage(item);

                Result = ErrorCodes.ERROR_INSTALL_FAILURE;
            }
            
            return Result;
        }
    }
}
