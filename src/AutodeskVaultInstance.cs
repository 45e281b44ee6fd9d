using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Configuration.Install;
using System.IO;
using System.Security;
using System.ServiceProcess;
using System.Text;
using BSFrame;
using System.Linq;
using Microsoft.Win32;

namespace BootStrapper
{
	// Summary:
	//    This check verifies whether the SQL instance "Autodesk Vault" 
	//    can be found.
	public class AutodeskVaultInstance : BSCheck
	{
		const int KEY_READ = 0x20019;
		const int KEY_WOW64_64KEY = 0x100;
		const int KEY_WOW64_32KEY = 0x200;
		const int ERROR_SUCCESS = 0;
		const int REG_DWORD = 4;
		const uint LOCALMACHINE = 0x80000002;

		[DllImport("advapi32.dll", CharSet = CharSet.Auto)]
		public static extern int RegOpenKeyEx(
			UIntPtr hKey,
			string subKey,
			int ulOptions,
			int samDesired,
			out UIntPtr hkResult);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern Int32 RegQueryValueEx(UIntPtr hKey, string lpValueName,
			Int32 lpReserved, out uint lpType, StringBuilder lpData, ref uint lpcbData);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern int RegCloseKey(IntPtr hKey);


		public AutodeskVaultInstance()
		{
			base.Action = String.Format(Resources.GetString("CheckAutodeskVaultInstance_Action"),
				SQLUtil.GetComputerNameAndInstanceName());
			base.HelpKeyword = "HELPID_CheckAutodeskVaultInstance.htm";
		}

		// Summary:
		//    Determines whether the local Autodesk Vault SQL instance 
		//    can be found.
		//
		// Returns:
		//   <Boolean>
		public static bool IsLocalAutodeskVaultInstanceFound()
		{
			try
			{
				ServiceController sc = new ServiceController(SQLUtil.GetServiceName());
				// Reading CanStop forces the controller to look the service up; a missing service
				// throws, which is the "not found" signal. The value itself is unused.
				bool canStop = sc.CanStop;
				return true;
			}
			catch
			{
				return false;
			}
		}

		// Summary:
		//    Determines whether a connection to the SQL server 
		//    can be opened.
		//
		// Returns:
		//   <Boolean>
		public static bool IsConnectionAvailable()
		{
			bool isConnectionAvailable = false;
			SqlConnection databaseConnection = null;
			try
			{
				databaseConnection = SQLUtil.ConnectToServer();
				isConnectionAvailable = true;
			}
			catch (Exception)
			{
				isConnectionAvailable = false;
			}
			finally
			{
				if (databaseConnection != null)
					databaseConnection.Close();
			}

			return isConnectionAvailable;
		}

		// Summary:
		//    Determines id valid version
		//
		// Returns:
		//   <Boolean>
		private bool IsValidDatabaseVersion(SqlConnection dbConnection, out string message)
		{
			try
			{
				// If GetProducts sproc is present, we are dealing with a DB version greater than 7.4.10 and includes onpremise products and
				// is not constrained by a specific DB version. The installer does not support downgrades, therefor installs AVW components with
				// version mentioned in ini file and also installs newer on-promise components.
				string getProducts = "GetProducts";
				string dbVersion = SQLUtil.KnowledgeOptions(dbConnection, "Database Version");
				// Only the leading number is used below, to choose the older display name for
				// category 2 databases before major version 8. A missing or non-numeric version
				// throws and lands in the outer catch.
				int dbMainVersion = Int32.Parse(dbVersion.Split(new char[] { '.' })[0]);
				// With the sproc present every product in the database must be listed in
				// EDM_PRODUCTS; the first one that is not ends the check with its display name.
				if (SQLUtil.SprocExists(dbConnection, getProducts))
				{
					ArrayList products = SQLUtil.GetProducts(dbConnection);
					if (products != null)
					{
						foreach (SQLUtil.Product productObj in products)
						{
							if (!CompareProductToIniProducts(productObj.ProductName))
							{
								message = string.Format(
										Resources.GetString("InvalidProduct_Message"), productObj.DisplayName);
								return false;
							}
						}
					}
				}
				else
				{
					// Failures here are swallowed so an unreadable or non-numeric category falls
					// through to the version check instead of failing.
					try
					{
						bool same = false;
						string cur_vlt_cat = SQLUtil.KnowledgeOptions(dbConnection, "VaultCategoryId");
						// An empty category skips the product comparison entirely.
						if (cur_vlt_cat != string.Empty)
						{
							long vlt_idtype = long.Parse(cur_vlt_cat);
							string prdName = string.Empty;
							switch (vlt_idtype) 
							{
								case 2:
									if (dbMainVersion < 8)
										prdName = Resources.GetString("OldProductName_Productstream");
									else
										prdName = Resources.GetString("Autodesk.Productstream");
									same = CompareProductToIniProducts("Autodesk.Productstream");
									break;
								case 1:
								case 3:
									prdName = Resources.GetString("Autodesk.Vault");
									same = CompareProductToIniProducts("Autodesk.Vault");
									break;
								// Unknown categories are accepted as matching.
								default:
									same = true;
									break;
							}
							if (!same)
							{
								message = String.Format(
									Resources.GetString("InvalidProduct_Message"),
									prdName);
								return false;
							}
						}
					}
					catch (Exception)
					{
						//Do nothing...
					}
				}

				// Runs on every path that gets this far: each configured product must accept the
				// database version, so one unsupported product fails the whole check.
				string[] arrprds = Arguments.Instance.GetValue("", "EDM_PRODUCTS").Split(';');
				foreach (string prd in arrprds)
				{
					if (!IsSupported(dbVersion, prd))
					{
						message = Resources.GetString("InvalidDBVersion_Message");
						return false;
					}
				}
				message = string.Empty;
				return true;
			}
			catch (Exception eLog)
			{
				ErrorLogItem eLogItem = new ErrorLogItem();
				eLogItem.Title = Resources.GetString("Exception");
				eLogItem.Message = eLog.Message;
				eLogItem.Trace = eLog.StackTrace;

				LogUtil.Instance.WriteMessage(eLogItem);
				message = eLog.Message;
				return false;
			}
		}

		//----------------------------------------------------------------------------
		// Function: IsSupported
		//
		// Description: Verifies that passed database version is supported for the install.
		//
		// Confluence Spec Updated 03/10/2010.
		// Arguments:
		//		strDBVersion: Database version as found in database.
		// Return Values:
		//		true if the current version of the server database is supported.
		//		false  otherwise.
		//----------------------------------------------------------------------------
		static bool IsSupported(string strDBVersion, string iniprod)
		{
			// Any non-numeric part makes Convert.ToInt32 throw; the caller's catch turns that into
			// a failed check with the exception text as message.
			int[]	CurVersion = strDBVersion.Split('.').Select(strver => Convert.ToInt32(strver)).ToArray();
			if(CurVersion.Length != 3)
				return false;

			foreach (string strver in Connectivity.Install.Configuration.ProductConfiguration.GetConfiguration().GetVersions(iniprod))
			{
				int[] CurIni = strver.Split('.').Select(strVer => Convert.ToInt32(strVer)).ToArray();

				if (CurIni.Length == CurVersion.Length)
				{
					// Major and minor must match exactly and the database build may be equal or
					// newer. Example: configured "12.5.10" accepts database "12.5.10" and
					// "12.5.14", but not "12.5.9" or "12.6.0".
					if (CurIni[0] == CurVersion[0] && CurIni[1] == CurVersion[1] && CurIni[2] <= CurVersion[2])
						return true;
				}
			}

			return false;
		}

		//----------------------------------------------------------------------------
		// Function: CompareProductToIniProducts
		//
		// Description: Verifies that passed product is supported for the install.
		//
		// Confluence Spec Updated 03/10/2010.
		// Arguments:
		//		products: Products as found in database.
		// Return Values:
		//		true if the current product is supported.
		//		false  otherwise.
		//----------------------------------------------------------------------------
		private bool CompareProductToIniProducts(string products)
		{
			bool productfound = false;

			string[] arrprds = Arguments.Instance.GetValue("", "EDM_PRODUCTS").Split(';');
			foreach (string prd in arrprds)
			{
				// Ordinal, case-sensitive match against each EDM_PRODUCTS entry; an empty entry
				// from a trailing ';' never matches a real name.
				if (string.Compare(prd, products) == 0)
				{
					productfound = true;
					break;
				}
			}
			return productfound;
		}

		// Summary:
		//    Does the actual work of the check.
		//
		// Returns:
		//   <Enum> Invalid, Success, Failure
		protected override ErrorCodes Run()
		{
			base.Result = ErrorCodes.Success;
			try
			{
				// For a remote server there is no local service to find or start, so checking goes
				// straight to the connection test.
				if(!SQLUtil.IsSQLRemote())
				{
					if (IsLocalAutodeskVaultInstanceFound())
					{
						if (!EnsureLocalInstanceIsRunning())
						{
							// service can't be started
							base.Result = ErrorCodes.Failure;
							base.Message = String.Format(
								Resources.GetString("LOG_AutodeskVaultInstanceNotRunning"),
								SQLUtil.GetServiceName());
							base.Log.Information += String.Format(
								Resources.GetString("RESOLUTION_AutodeskVaultInstanceNotRunning"),
								SQLUtil.GetServiceName()) + Environment.NewLine;
							return base.Result;
						}
					}
					else
					{
						// With no local instance there is nothing to connect to; only leftover
						// files and stores are checked, and the result may still be Failure from
						// that.
						CheckForRemainsOfOldADMSInstallations();
						  return base.Result;
					}
				}

				if (!IsConnectionAvailable())
				{
					// connection failed
					base.Result = ErrorCodes.Failure;
					base.Message = String.Format(
						Resources.GetString("SQLConnectFailed_Message"),
						SQLUtil.GetComputerNameAndInstanceName());
					base.Log.Information += (
						base.Message + Environment.NewLine);
					return base.Result;
				}
				else
				{
					base.Log.Information += String.Format(
						Resources.GetString("LOG_AutodeskVaultInstanceFound"),
						SQLUtil.GetComputerNameAndInstanceName());
				}

				// Runs only after a successful connection, since it opens its own connection and
				// would otherwise throw into the catch below.
				if(IsUnsupportedCollation())
				{
					base.Result = ErrorCodes.Failure;
					base.Message = String.Format(
						Resources.GetString("SQLBadCollation_Message"),
						SQLUtil.GetComputerNameAndInstanceName());
					base.Log.Information += (
						base.Message + Environment.NewLine);
					return base.Result;
				}
				// check SQL server and VaultMaster or KnowledgeVaultMaster database
				CheckServerCompatibility();
			}
			catch (Exception eLog)
			{
				ErrorLogItem hLogItem = new ErrorLogItem();
				hLogItem.Title = Utility.ResourceFile.GetString("Exception");
				hLogItem.Message = eLog.Message;
				hLogItem.Trace = eLog.StackTrace;

				LogUtil.Instance.WriteMessage(hLogItem);
				base.Result = ErrorCodes.Failure;
				base.Message = Utility.ResourceFile.GetString("Exception");
			}

			return this.Result;
		}

		public static bool IsUnsupportedCollation() //Case Sensitive Name Sorting has been deprecated...
		{
			//COLLATE SQL_Latin1_General_CP1_CS_AS
			using (SqlConnection conn = SQLUtil.ConnectToServer())
			{
				// Collation names are split on '_', so a "CS" token anywhere, as in
				// SQL_Latin1_General_CP1_CS_AS, marks it unsupported; "CI" names pass.
				string[] colString = SQLUtil.GetServerCollation(conn).Split(new char[] { '_' });
				foreach (string str in colString)
				{
					if (str == "CS")
					{
						return true;
					}
				}
			}

			return false;
		}

		private void CheckForRemainsOfOldADMSInstallations()
		{
			base.Log.Information += String.Format(
				Resources.GetString("LOG_AutodeskVaultInstanceNotFound"),
				SQLUtil.GetInstanceName()) + Environment.NewLine;


			// check database files
			// Issue 5308 : The SQLPath in Registry is not yet resolved by a call to GetMnemonicPath().
			string dataDir = Arguments.Instance.GetValue("", "DATADIR");
			// The registry is consulted only when the DATADIR argument is null or empty.
			if (dataDir == null || dataDir.Length == 0)
			{
				//Issue 3905: DATADIR not Set. Read value from
				// HKLM\Software{\Wow6432Node}\Microsoft\Microsoft SQL Server\AUTODESKVAULT\Setup@SQLPath
				UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(LOCALMACHINE);
				UIntPtr hKey;
				StringBuilder lpData = new StringBuilder(1024);
				uint lpType = 0;
				// Buffer size in bytes, while the StringBuilder holds 1024 characters; the second
				// query reuses lpcbData as the first call left it.
				uint lpcbData = 1024;

				string sRegValue = @"SOFTWARE\Microsoft\Microsoft SQL Server\AUTODESKVAULT\Setup";
				// The 64-bit view is read first, then the 32-bit view if that gave nothing.
				if (RegOpenKeyEx(HKEY_LOCAL_MACHINE, sRegValue, 0, KEY_READ | KEY_WOW64_64KEY, out hKey) == ERROR_SUCCESS)
				{
					RegQueryValueEx(hKey, "SQLPath", 0, out lpType, lpData, ref lpcbData);
					dataDir = lpData.ToString();
					// The handle is converted to IntPtr only because RegCloseKey is declared with
					// that type.
					RegCloseKey(new IntPtr((long)hKey.ToUInt64()));
				}
				if (string.IsNullOrEmpty(dataDir))
				{
					// if not found under HKLM\Software\Microsoft return HKLM\Software\Wow6432Node\Microsoft
					if (RegOpenKeyEx(HKEY_LOCAL_MACHINE, sRegValue, 0, KEY_READ | KEY_WOW64_32KEY, out hKey) == ERROR_SUCCESS)
					{
						RegQueryValueEx(hKey, "SQLPath", 0, out lpType, lpData, ref lpcbData);
						dataDir = lpData.ToString();
						RegCloseKey(new IntPtr((long)hKey.ToUInt64()));
					}
				}
			}

			if (!string.IsNullOrEmpty(dataDir))
			{
				DirectoryInfo sqlDataDir = new DirectoryInfo(dataDir);
				if (sqlDataDir.Exists)
				{
					// determine whether there are mdf files in the Data Directory
					if (sqlDataDir.GetDirectories().Length > 0
						|| sqlDataDir.GetFiles().Length > 0)
					{
						List<FileInfo> fl = new List<FileInfo>();
						FindFiles(sqlDataDir, "KnowledgeVaultMaster.mdf", fl);
						FindFiles(sqlDataDir, "KnowledgeVaultMaster_log.ldf", fl);
						FindFiles(sqlDataDir, "Vault.mdf", fl);
						FindFiles(sqlDataDir, "Vault_log.ldf", fl);

						// Any match marks the check failed but processing continues so the file
						// store check can add its own entry.
						if (fl.Count > 0)
						{
							StringBuilder sbFiles = new StringBuilder();
							foreach (FileInfo fi in fl)
							{
								sbFiles.AppendFormat("'{0}'; ", fi.FullName);
							}

							base.Result = ErrorCodes.Failure;
							base.Log.Information += (Resources.GetString("LOG_CheckExistingDataBase") + Environment.NewLine);
							base.Log.Information += (String.Format(
								Resources.GetString("RESOLUTION_CheckExistingDataBase"), 
								sbFiles.ToString()) + Environment.NewLine);
						}
					}
				}
			}

			// check file store
			string fileStoreDir = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Autodesk\VaultServer\FileStore");
			DirectoryInfo fileStoreRoot = new DirectoryInfo(fileStoreDir);
			if (fileStoreRoot.Exists && fileStoreRoot.GetDirectories().Length > 0)
			{
				base.Result = ErrorCodes.Failure;
				base.Log.Information += (String.Format(Resources.GetString("LOG_CheckExistingFileStore"), fileStoreDir)) + Environment.NewLine;
				base.Log.Information += (String.Format(Resources.GetString("RESOLUTION_CheckExistingFileStore"), fileStoreDir)) + Environment.NewLine;
			}

			// Result started as Success in Run and only this method can have changed it, so
			// Failure here means leftovers were found.
			if (base.Result == ErrorCodes.Failure)
			{
				base.Message = Resources.GetString("CheckExistingData_Message");
				base.ToolTip = Resources.GetString("CheckExistingData_ToolTip");
			}
		}

		private void FindFiles(DirectoryInfo sqlDataDir, string fileName, List<FileInfo> fl)
		{
			FileInfo[] fiArr = null;
			// Searches all subdirectories; an inaccessible subdirectory throws and is caught in
			// Run.
			fiArr = sqlDataDir.GetFiles(fileName, System.IO.SearchOption.AllDirectories);
			if (fiArr != null)
			{
				foreach (FileInfo fi in fiArr)
				{
					// exclude the inventor content database files from the search results list
					if (!fi.FullName.ToUpper().Contains(@"MSSQL$INVENTORCONTENT\"))
					{
						fl.Add(fi);
					}
				}
			}
		}

		// Summary:
		//    Checks whether the devpack is compatible to the server.
		//
		//    The check will return 'fail' if the devpack version 
		//    does not fit to the server version.
		//
		// Calls to Other Functions: 
		//		CheckServerCompatibility.
		//
		// Arguments:
		//
		// Return Values:
		//		true:   the check was successfull
		//
		//		false:  the result is false
		private  bool CheckServerCompatibility()
		{
			string databaseName = String.Empty;
			base.Log.Information += String.Format(
				Resources.GetString("LOG_AutodeskVaultInstanceRunning"),
				SQLUtil.GetComputerNameAndInstanceName());
			base.Log.Information += String.Format(
				Resources.GetString("LOG_ConnectionSuccessful"),
				SQLUtil.GetComputerNameAndInstanceName());

			try
			{
				ArrayList databases = SQLUtil.GetDatabases();
				// The VaultMaster database takes precedence when both master databases exist.
				if (SQLUtil.IsDBNameInTheList(databases, SQLUtil.VAULT_MASTER))
					databaseName = SQLUtil.VAULT_MASTER;
				else if (SQLUtil.IsDBNameInTheList(databases, SQLUtil.KNOWLEDGE_MASTER))
					databaseName = SQLUtil.KNOWLEDGE_MASTER;
				// check KVM/master subscription
				if (databaseName != string.Empty)
				{
					using (SqlConnection dbConnection = SQLUtil.ConnectToServer(databaseName))
					{
						base.Log.Information += String.Format(
							Resources.GetString("LOG_SuccessfullyConnectedToKVM"), databaseName);

						// check replication
						bool? isSubscriptionInitialized = SQLUtil.IsSubscriptionInitialized(dbConnection);
						// Only an explicit false fails; null, meaning no answer, is not treated as
						// failure.
						if (isSubscriptionInitialized == false)
						{
							base.Result = ErrorCodes.Failure;
							base.Message = String.Format(Resources.GetString("ReplicationNotActive_Message"),
								SQLUtil.GetComputerNameAndInstanceName());
							base.Log.Information += String.Format(
								Resources.GetString("LOG_ReplicationNotActive"), SQLUtil.GetComputerNameAndInstanceName());
							return false;
						}

						string errorMessage = string.Empty;
						if (!IsValidDatabaseVersion(dbConnection, out errorMessage))
						{
							base.Result = ErrorCodes.Failure;
							base.Message = errorMessage;
							base.Log.Information += errorMessage;
							base.Log.Information += String.Format(
								Resources.GetString("RESOLUTION_InvalidDBVersion"), SQLUtil.GetComputerNameAndInstanceName());
						}
					}
				}
				else
				{
					// Vault is not installed, check for old datafiles of an installation (without KVM)
					bool dbFilesOfOldInstallationFound = false;
					string mdfFileName = string.Empty;
					string ldfFileName = string.Empty;
					if (SQLUtil.FileExistsInDBServerDataDirectory("KnowledgeVaultMaster.mdf", ref mdfFileName) ||
						SQLUtil.FileExistsInDBServerDataDirectory("KnowledgeVaultMaster_log.ldf", ref ldfFileName))
					{
						dbFilesOfOldInstallationFound = true;
						base.Result = ErrorCodes.Failure;
						base.Message = Resources.GetString("ExistingKVMData_Message");
						base.Log.Information += String.Format(Resources.GetString("LOG_ExistingKVMData"), mdfFileName, ldfFileName);
						base.Log.Information += String.Format(Resources.GetString("RESOLUTION_ExistingKVMData"), mdfFileName, ldfFileName);
					}

					// check if an old vault without a KVM is installed
					bool vaultInstalled = false;
					bool vaultdbFilesOfOldInstallationFound = false;
					// An existing "Vault" database overrides the message set for master files
					// above; the Vault file search is then skipped.
					if (SQLUtil.IsDBNameInTheList(databases, "Vault"))
					{
						vaultInstalled = true;
						base.Result = ErrorCodes.Failure;
						base.Message = Resources.GetString("VaultWithoutKVM_Message");
						base.Log.Information += String.Format(Resources.GetString("LOG_VaultWithoutKVM"), SQLUtil.GetComputerNameAndInstanceName());
						base.Log.Information += String.Format(Resources.GetString("RESOLUTION_VaultWithoutKVM"), SQLUtil.GetInstanceName());
					}
					else
					{
						// in an old installation without a KVM there should not be any Vault DBfile
						string mdfVaultFileName = string.Empty;
						string ldfVaultFileName = string.Empty;
						if (SQLUtil.FileExistsInDBServerDataDirectory("Vault.mdf", ref mdfVaultFileName) ||
							SQLUtil.FileExistsInDBServerDataDirectory("Vault_log.ldf", ref ldfVaultFileName))
						{
							vaultdbFilesOfOldInstallationFound = true;
							base.Result = ErrorCodes.Failure;
							base.Message = Resources.GetString("ExistingVaultData_Message");
							base.Log.Information += String.Format(Resources.GetString("LOG_ExistingVaultData"), mdfVaultFileName, ldfVaultFileName);
							base.Log.Information += String.Format(Resources.GetString("RESOLUTION_ExistingVaultData"), mdfVaultFileName, ldfVaultFileName);
						}
					}

					// check for existing files from an old (n-2) installation
					bool fileStoreFilesOfOldInstallationFound = false;
					string fileStoreDirectory = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Autodesk\VaultServer\FileStore");
					DirectoryInfo di = new DirectoryInfo(fileStoreDirectory);
					if (di.Exists && di.GetDirectories().Length > 0)
					{
						fileStoreFilesOfOldInstallationFound = true;
						base.Result = ErrorCodes.Failure;
						base.Message = Resources.GetString("ExistingFileStore_Message");
						base.Log.Information += String.Format(Resources.GetString("LOG_CheckExistingFileStore"), fileStoreDirectory);
						base.Log.Information += String.Format(Resources.GetString("RESOLUTION_CheckExistingFileStore"), fileStoreDirectory);
					}

					// update message
					if (vaultInstalled)
					{
						// covered above
						base.Message = Resources.GetString("VaultWithoutKVM_Message");
					}
					else if (dbFilesOfOldInstallationFound || vaultdbFilesOfOldInstallationFound || fileStoreFilesOfOldInstallationFound)
					{
						// covered above
						base.Message = Resources.GetString("CheckExistingData_Message");
						base.ToolTip = Resources.GetString("CheckExistingData_ToolTip");
					}
				}
			}
			catch (Exception eLog)
			{
				base.Result = ErrorCodes.Failure;
				base.Message = eLog.Message;

				ErrorLogItem hLogItem = new ErrorLogItem();
				hLogItem.Title = Resources.GetString("Exception");
				hLogItem.Message = eLog.Message;
				hLogItem.Trace = eLog.StackTrace;

				LogUtil.Instance.WriteMessage(hLogItem);

				// Rethrown so Run logs it again and reports its generic exception message.
				throw;
			}

			// Patch 4 checks for data migration
			bool fDataMigrationDone = true;

			//---start-- Spec updated 07/19/2010
			try
			{
				// If Event Viewer LOG of SQL has a message like 
				// "Error 18054, Severity 16" - Errors greater than 15 are critical
				string LogName = "Application";
				string MachineName = Environment.MachineName;
				int    MessageId   = 18054;
				EventViewerLogUtil.LogEntry[] entries = EventViewerLogUtil.GetMessageFromEventVwLog(LogName, MachineName, MessageId);
				// Any non-null result, even an empty array, counts as a pending data migration.
				if (entries != null)
				{
					fDataMigrationDone = false;					
				}
			}
			catch (Exception ex)
			{
				string LogMessage = LogUtil.Instance.FormatMessage(ex.Message, ex.StackTrace);
				LogUtil.Instance.LogApplicationMessage(LogMessage, LogUtil.EventLogEntryType.Error);
			}
			if (fDataMigrationDone == false)
			{
				base.Message = Resources.GetString("Message_DataMigrationNotComplete");
				string LogMessage = BSFrame.Utility.ResourceFile.GetString("ReBootForInstall_Message");
				base.Log.Information += (LogMessage + Environment.NewLine);
				LogUtil.Instance.LogMulticastMessage(LogMessage, LogUtil.EventLogEntryType.Warning);
			}
			//---finish-- Spec updated 07/19/2010 
			return (base.Result != ErrorCodes.Failure);
		}

		public static bool EnsureLocalInstanceIsRunning()
		{
			// returns "false" if the service can't be started
			try
			{
				ServiceController sc = new ServiceController(SQLUtil.GetServiceName());
				// Start is skipped while already starting, since starting again would throw; the
				// wait below covers both cases.
				if (sc.Status != ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending)
					sc.Start();

				// Seconds, so up to ten minutes; timing out throws and reports the service as not
				// startable.
				int max_wait = 600;
				sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, new TimeSpan(0, 0, max_wait));

				return true;
			}
			catch (Exception eLog)
			{
				ErrorLogItem hLogItem = new ErrorLogItem();
				hLogItem.Title = Resources.GetString("Exception");
				hLogItem.Message = eLog.Message;
				hLogItem.Trace = eLog.StackTrace;

				LogUtil.Instance.WriteMessage(hLogItem);
			}

			return false;
		}
	}
}
