/*
 * Reports, as an informational exclamation, any vault whose file store root resolves to a UNC path
 * on another machine. Run first confirms that a vault database instance exists and that its
 * service runs, then connects as SA to master to choose the vault master database. It reads each
 * vault's name and NTFS root from EIDatabase, and passes each root through GetUNCPath (mapped
 * drive to UNC via WMI) and IsUNCPathLocal. Without an instance, a running service or a master
 * database, the result stays CANCELLED.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Management;
using BSFrame;

namespace BootStrapper
{
    public class CheckRemoteFileStoreExistence : BSFrame.BSCheck
    {
        public CheckRemoteFileStoreExistence()
            : base()
        {
            this.Action = BootStrapper.Resources.GetString("CheckRemoteFileStoreExistence_Action");
            this.HelpKeyword = "HELPID_CheckRemoteFileStoreExistence.htm";
        }

        /// <summary>
        /// Translate a path on a mapped network drive to its UNC form.
        /// A path that is already a UNC path is returned unchanged,
        /// an empty string is returned if no mapping is found.
        /// </summary>
        public static string GetUNCPath(string strGivenPath)
        {
            string uncPath = string.Empty;

            // Already-UNC paths skip the drive lookup and come back as given, whether local or
            // not.
            if (strGivenPath.StartsWith(@"\\"))
            {
                return strGivenPath;
            }

            try
            {
                // Relative paths have no drive to map, so they yield the empty string.
                if (!Path.IsPathRooted(strGivenPath))
                {
                    return uncPath;
                }

                string driveName = Path.GetPathRoot(strGivenPath);
                if (driveName == null || driveName.Length < 2)
                {
                    return uncPath;
                }

                // Keeps only the drive letter and colon, e.g. "Z:\Stores\Vault" gives root "Z:\"
                // and then "Z:". A root with no backslash makes IndexOf return -1, Substring
                // throws, and the catch returns the empty string.
                driveName = driveName.Substring(0, driveName.IndexOf(@"\"));

                // network drives only
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT DeviceID, ProviderName FROM Win32_LogicalDisk WHERE DriveType = 4");

                // Only a network drive with a matching DeviceID is used. When none matches,
                // uncPath stays empty, so paths on local drives also come back empty.
                foreach (ManagementObject disk in searcher.Get())
                {
                    string deviceID = disk["DeviceID"].ToString();
                    string providerName = Convert.ToString(disk["ProviderName"]).Trim();

                    if (deviceID.ToUpper().Equals(driveName.ToUpper()))
                    {
                        // Swaps the drive for the share name, e.g. "Z:\Stores\Vault" with provider
                        // "\\srv\data" becomes "\\srv\data\Stores\Vault".
                        uncPath = strGivenPath.Replace(driveName, providerName);
                        break;
                    }
                }
            }
            catch
            {
            }

            return uncPath;
        }

        public static bool IsUNCPathLocal(string strGivenPath)
        {
            bool retVal = false;

            // The prefix comparison is case-sensitive and needs the trailing backslash, so
            // "\\localhost\share" counts as local while a bare "\\localhost" does not.
            if (strGivenPath.StartsWith(@"\\localhost\")
                || strGivenPath.StartsWith(@"\\127.0.0.1\")
                || strGivenPath.StartsWith(@"\\" + Environment.MachineName + @"\"))
            {
                retVal = true;
            }

            return retVal;
        }

        protected override BSFrame.ErrorCodes Run()
        {
            // Stays CANCELLED unless a remote store is found, so a run that finds only local
            // stores also ends CANCELLED.
            this.Result = BSFrame.ErrorCodes.CANCELLED;

            BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("Information"), true);

            // Declared outside the try so the finally block can close whichever connections were
            // opened.
            SqlConnection masterConnection = null;
            SqlConnection vaultMasterConnection = null;
            SqlDataReader reader = null;
            SqlCommand command = null;

            try
            {
                try
                {
                    if (!CheckAutodeskVaultInstance.IsAutodeskVaultInstanceFound()
                        || !CheckAutodeskVaultInstance.IsAutodeskVaultInstanceServiceRunning())
                    {
                        // Returning here still runs the finally block but skips the trailing blank
                        // log line.
                        return this.Result;
                    }

                    string masterConnectionString = CheckAutodeskVaultInstance.GetSAConnectionString(string.Empty);
                    masterConnection = new SqlConnection(masterConnectionString);
                    masterConnection.Open();

                    ArrayList dbNames = CheckAutodeskVaultInstance.GetDatabaseNames(masterConnection);

                    string vaultMasterName = string.Empty;
                    // If both master databases exist, the first name checked wins.
                    if (CheckAutodeskVaultInstance.IsDBNameInTheList(dbNames, "KnowledgeVaultMaster"))
                    {
                        vaultMasterName = "KnowledgeVaultMaster";
                    }
                    else if (CheckAutodeskVaultInstance.IsDBNameInTheList(dbNames, "VaultMaster"))
                    {
                        vaultMasterName = "VaultMaster";
                    }
                    else
                    {
                        return this.Result;
                    }

                    string vaultMasterConnectionString = CheckAutodeskVaultInstance.GetSAConnectionString(vaultMasterName);
                    vaultMasterConnection = new SqlConnection(vaultMasterConnectionString);
                    vaultMasterConnection.Open();

                    string query = "SELECT DatabaseName, NTFSRoot FROM EIDatabase";
                    command = new SqlCommand(query, vaultMasterConnection);
                    reader = command.ExecuteReader();

                    BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("LOG_ExistingVaults"));

                    Hashtable vaults = new Hashtable();
                    // A NULL column makes GetString throw, and a repeated DatabaseName makes
                    // Hashtable.Add throw. Either one ends the scan through the catch below with
                    // the result unchanged.
                    while (reader.Read())
                    {
                        string dbName = reader.GetString(0);
                        string fileStoreRoot = reader.GetString(1);
                        vaults.Add(dbName, fileStoreRoot);
                        BSFrame.Utility.LogMessage(String.Format("\t{0,-30} : {1,-50} ", dbName, fileStoreRoot));
                    }
                    reader.Close();

                    // Every remote store sets the same result, but Message is overwritten each
                    // time. It therefore names only the last remote vault met in the Hashtable's
                    // unordered enumeration.
                    foreach (string vaultName in vaults.Keys)
                    {
                        string fileStoreRoot = (string)vaults[vaultName];
                        string uncPath = GetUNCPath(fileStoreRoot);

                        // Empty results from GetUNCPath, meaning a local drive or an unresolved
                        // path, are skipped.
                        if (uncPath != null && uncPath != string.Empty
                            && uncPath.StartsWith(@"\\") && !IsUNCPathLocal(uncPath))
                        {
                            this.Result = BSFrame.ErrorCodes.CHECK_FAILED_INFORMATION_EXCLAMATION;
                            this.Message = String.Format(BootStrapper.Resources.GetString("CheckRemoteFileStoreExistence_Message"), vaultName);
                            BSFrame.Utility.LogMessage(String.Format(BootStrapper.Resources.GetString("LOG_RemoteFileStoreFound"), uncPath, vaultName));
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("Exception"));
                    BSFrame.Utility.LogMessage(ex.Message);
                    BSFrame.Utility.LogMessage(ex.StackTrace);
                }
            }
            finally
            {
                // Only connections that reached the Open state are closed.
                if (masterConnection != null && masterConnection.State == ConnectionState.Open)
                {
                    masterConnection.Close();
                }
                if (vaultMasterConnection != null && vaultMasterConnection.State == ConnectionState.Open)
                {
                    vaultMasterConnection.Close();
                }
            }

            BSFrame.Utility.LogMessage("  ");

            return this.Result;
        }
    }
}
