using System;
using System.Text;
using BSFrame;
using System.Diagnostics;
using Microsoft.Win32;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.Collections;
using System.IO;

namespace BootStrapper
{
    /// <summary>
    /// Class collects the software version information on the system and prints it onto logs.
    /// </summary>
    public class SoftwareInfo : BSCheck
    {
        public SoftwareInfo()
            : base()
        {
            Action = Resources.GetString("CheckSoftwareInfo_Action");
            HelpKeyword = "HELPID_CheckGatherLogFiles.htm";
        }

        /// <summary>
        /// Get IIS Version
        /// </summary>
        /// <returns></returns>
        public static String GetIISVersion()
        {
            String version = String.Empty;
            try
            {
                RegistryKey rkIISVersion = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp");
                if (rkIISVersion != null)
                {
                    // A missing VersionString throws on ToString and gives an empty string through
                    // the catch.
                    version = rkIISVersion.GetValue("VersionString").ToString();
                }
            }
            catch
            {
            }
            return version;
        }

        /// <summary>
        /// Get ASPNET_filter.dll version
        /// </summary>
        /// <returns></returns>
        public static ArrayList GetASPNETFilterVersion()
        {
            ArrayList FilterVersions = new ArrayList();

            DirectoryEntry IIsFilter = null;

            try
            {
                IIsFilter = new DirectoryEntry("IIS://LocalHost/W3SVC/Filters");

                foreach (DirectoryEntry de in IIsFilter.Children)
                {
                    // Only filters whose names start with "ASP.NET" are read, and only those whose
                    // DLL exists on disk.
                    if (de.Name.StartsWith("ASP.NET"))
                    {
                        String strASPFilterFile = de.Properties["FilterPath"][0].ToString();
                        if (new FileInfo(strASPFilterFile).Exists)
                        {
                            FilterVersions.Add(FileVersionInfo.GetVersionInfo(strASPFilterFile).FileVersion.ToString());
                        }
                    }
                    // Each child is closed after use; any error ends the walk and returns the
                    // versions collected so far.
                    de.Close();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (IIsFilter != null)
                    IIsFilter.Close();
            }

            return FilterVersions;
        }
        /// <summary>
        /// Run method which logs the software versions.
        /// </summary>
        /// <returns></returns>
        protected override ErrorCodes Run()
        {
            Result = ErrorCodes.SUCCESS;

            // Always log DOT NET Versions
            Log.Information += String.Format(Resources.GetString("DOTNETVersionInfo"), Environment.Version.ToString()) + Environment.NewLine;

            // Always log IE Versions
            Log.Information += String.Format(Resources.GetString("IEVersionInfo"), OperatingSystemInfo.GetIEVersion()) + Environment.NewLine;                      
                        
            // log iis version if iis is present
            if (OperatingSystemInfo.GetIISVersion() != IISVer.COULDNT_FIND && OperatingSystemInfo.GetIISVersion() != IISVer.NONE)
            {
                Log.Information += String.Format(Resources.GetString("IISVersionInfo"), GetIISVersion()) + Environment.NewLine;
            }

            bool bIsVaultVersionInstalled = false;

            //If SQL Server is remote, it is possible to have Vaults on the remote machine and II standalone
            //on a webclient machine so check the remote server to see if an instance of vault is running...
            if (SQLUtil.IsSQLRemote())
            {
                bIsVaultVersionInstalled = AutodeskVaultInstance.IsConnectionAvailable();
            }
            else
            {
                bIsVaultVersionInstalled = AutodeskVaultInstance.IsLocalAutodeskVaultInstanceFound();
            }

            // If Vault version installed, log more version information
            if (bIsVaultVersionInstalled)
            {
                Log.Information += String.Format(Resources.GetString("AutodeskVaultInstanceFound"), SQLUtil.GetInstanceName()) + Environment.NewLine;
                SqlConnection cn = null;
                try
                {
                    cn = SQLUtil.ConnectToServer();
                    // Get the dbs
                    SQLUtil.Database KnowledgeVaultMasterDB = SQLUtil.GetDatabase(SQLUtil.GetDatabases(cn), "KnowledgeVaultMaster");

                    // Log the Edm Server version in the DB
                    cn.Close();
                    cn = SQLUtil.ConnectToServer(KnowledgeVaultMasterDB.Name);
                    String strDBVersion = SQLUtil.KnowledgeOptions(cn, "Database Version");
                    if (strDBVersion != String.Empty)
                        Log.Information += String.Format(Resources.GetString("ServerVersion"), strDBVersion) + Environment.NewLine;
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (cn != null)
                        cn.Close();
                }

            }

            // Always log MDAC versions
            Log.Information += String.Format(Resources.GetString("MDACVersionInfo"), OperatingSystemInfo.GetMDACVersion()) + Environment.NewLine;

            return Result;
        }
    }
}
