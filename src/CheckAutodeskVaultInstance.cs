/*
 * Checks the SQL Server instance named by InstallMSDE.GetInstanceName and fails when it holds data
 * that setup would not accept. Run looks the instance up in the registry list of installed
 * instances. If it is there, Run makes sure the MSSQL$ service runs, connects as sa, lists the
 * databases, and either checks the version of KnowledgeVaultMaster or VaultMaster or looks for
 * leftover Vault files and a non-empty file store. If it is absent, Run flags a non-empty data
 * folder or file store instead. The static helpers catch their own failures and return false,
 * empty or an empty list.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.ServiceProcess;
using System.Collections;

using Microsoft.Win32;

using BSFrame;

namespace BootStrapper
{
	/// <summary>
	/// Summary description for CheckAutodeskVaultInstance.
	/// </summary>
	public class CheckAutodeskVaultInstance : BSCheck
	{
		public CheckAutodeskVaultInstance()
		{
			// The action text shown for this check puts the instance name into a localized
			// resource string.
			Action = string.Format(Resources.GetString("CheckAutodeskVaultInstance_Action"), InstallMSDE.GetInstanceName());
			HelpKeyword = "HELPID_CheckAutodeskVaultInstance.htm";
		}

		/// <summary>
		/// Reads the InstalledInstances multi-string value under the SQL Server key and reports
		/// whether any entry, upper-cased, equals the instance name exactly as GetInstanceName
		/// returns it. A missing key or value, an empty list or any exception all give false.
		/// </summary>
		public static bool IsAutodeskVaultInstanceFound()
		{
			bool bFound = false;
			try
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server");
				if (key != null)
				{
					string[] strInstalledInstances = (string[])key.GetValue("InstalledInstances");
					if (strInstalledInstances != null && strInstalledInstances.Length > 0)
					{
						string strInstanceName = InstallMSDE.GetInstanceName();
						foreach(string strInstalledInstance in strInstalledInstances)
						{
							if(strInstalledInstance.ToUpper().Equals(strInstanceName))
							{
								bFound = true;
								break;
							}
						}
					}
				}
			}
			catch {}

			return bFound;
		}

		/// <summary>
		/// Looks up the service by its service name. If no service matches, it reports false, the
		/// same as a stopped service.
		/// </summary>
		public static bool IsAutodeskVaultInstanceServiceRunning()
		{
			bool bRunning = false;
			ServiceController[] services = ServiceController.GetServices();

			string strInstanceName = InstallMSDE.GetInstanceName();
			string strServiceName = "MSSQL$" + strInstanceName;

			// Service names are compared case-sensitively with MSSQL$ plus the instance name, and
			// the loop stops at the first match whether or not that service is running.
			for(int i=0; i<services.Length; i++)
			{
				if(services[i].ServiceName.Equals(strServiceName))
				{
					if(services[i].Status == ServiceControllerStatus.Running)
					{
						bRunning = true;
					}
					break;
				}
			}

			return bRunning;
		}


		/// <summary>
		/// Asks for a start and waits up to ten minutes for the Running state. False when the start
		/// or the wait fails.
		/// </summary>
		public static bool StartAutodeskVaultInstanceService()
		{
			bool bStart = true;
			try
			{
				ServiceController ctrl = new ServiceController();
				ctrl.ServiceName = "MSSQL$" + InstallMSDE.GetInstanceName();
				ctrl.Start();
				ctrl.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 10, 0));
			}
			catch
			{
				bStart = false;
			}

			return bStart;
		}

		/// <summary>
		/// Starts the service by running an external command rather than a ServiceController, so
		/// the MSDE section of the arguments can replace both the program and its leading
		/// arguments. It returns true only when the process exits with code 0, and logs any
		/// exception and returns false.
		/// </summary>
		public static bool StartAutodeskVaultInstance()
		{
			bool bStart = false;
			
			try
			{
				string msdeStartCmd = Utility.Arguments.GetValue(IniUtil.MSDESECTION, "MSDESTART");
				if (msdeStartCmd == null || msdeStartCmd.Length == 0)
				{
					msdeStartCmd = "Net";
				}

				string msdeStartCmdArgs = Utility.Arguments.GetValue(IniUtil.MSDESECTION, "MSDESTARTARGS");
				if (msdeStartCmdArgs == null || msdeStartCmdArgs.Length == 0)
				{
					msdeStartCmdArgs = "start";
				}

				string strInstanceName = InstallMSDE.GetInstanceName();
				// With the defaults and an instance named VAULT, this runs Net with the arguments
				// start MSSQL$VAULT.
				string start = msdeStartCmdArgs + " MSSQL$" + strInstanceName;
				System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(msdeStartCmd, start);
				info.CreateNoWindow = true;
				System.Diagnostics.Process proc = System.Diagnostics.Process.Start(info);
				// The wait is capped at 600000 ms, ten minutes; if the process is still running
				// then, reading ExitCode throws and the catch returns false.
				proc.WaitForExit(10 * 60 * 1000);
				if (proc.ExitCode == 0)
				{
					bStart = true;
				}
			}
			catch (Exception ex)
			{
				Utility.LogMessage(Resources.GetString("Exception"));
				Utility.LogMessage(ex.Message);
				Utility.LogMessage(ex.StackTrace);
			}

			return bStart;
		}

		/// <summary>
		/// Builds an sa connection string with SQL authentication for the named instance on the
		/// local machine. The password comes from the SQLPASSWORD argument, or from a fixed default
		/// when that argument is empty.
		/// </summary>
		public static string GetSAConnectionString(string strDatabaseName)
		{
			string strSAPassword = Utility.Arguments.GetValue(IniUtil.MSDESECTION, "SQLPASSWORD");
			if (strSAPassword == null || strSAPassword.Length == 0)
			{
				strSAPassword = "<SA_PASSWORD>";
			}

			string strInstanceName = InstallMSDE.GetInstanceName();
			
			string strConnectionString = string.Empty;
			// An empty database name gives a server-level connection with no database clause. For
			// machine PC1, instance VAULT and database VaultMaster, the other branch yields
			// server=PC1\VAULT;database=VaultMaster;User ID=sa;Pwd= followed by the password.
			if (strDatabaseName == string.Empty)
			{
				strConnectionString =
					string.Format("server={0}\\{1};User ID=sa;Pwd={2}", Environment.MachineName, strInstanceName, strSAPassword);
			}
			else
			{
				strConnectionString =
					string.Format("server={0}\\{1};database={2};User ID=sa;Pwd={3}", Environment.MachineName, strInstanceName, strDatabaseName, strSAPassword);
			}

			return strConnectionString;
		}

		/// <summary>
		/// Runs sp_helpdb on a connection that is already open and collects the first column of
		/// each row, the database name. Any failure is swallowed and the names read so far are
		/// returned, so a failing query looks like an instance with fewer databases or none.
		/// </summary>
		public static ArrayList GetDatabaseNames(SqlConnection conn)
		{
			ArrayList list = new ArrayList();
			try 
			{
				SqlCommand comm = new SqlCommand("sp_helpdb", conn);

				SqlDataReader reader = comm.ExecuteReader();
				while(reader.Read())
				{
					list.Add(reader.GetString(0));
				}
		
				reader.Close();
			}
			catch
			{
			}

			return list;
		}

		/// <summary>
		/// Returns the SQLDataRoot value from the instance's Setup registry key, or an empty string
		/// when the key is absent; a missing value makes ToString throw, and the catch also turns
		/// that into an empty string.
		/// </summary>
		public static string GetSQLDataDirFromReg()
		{
			string strDataDir = string.Empty;
			try
			{
				string strInstanceName = InstallMSDE.GetInstanceName();
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + strInstanceName + @"\Setup");
				if (key != null)
				{
					strDataDir = key.GetValue("SQLDataRoot").ToString();
				}
			}
			catch {}

			return strDataDir;
		}

		public static bool IsDBNameInTheList(ArrayList databaseNames, string strName)
		{
			bool bFound = false;
			foreach(string strDBName in databaseNames)
			{
				// The match is exact and case-sensitive, so an empty list always gives false.
				if(strDBName.Equals(strName))
				{
					bFound = true;
					break;
				}
			}

			return bFound;
		}

		/// <summary>
		/// Checks the database's stored version against the semicolon-separated prefixes in
		/// VALIDDBVER. For example, VALIDDBVER 11;12 and a stored version 12.0.5 pass, because
		/// 12.0.5 starts with 12. When VALIDDBVER is unset the method returns true without running
		/// a query.
		/// </summary>
		private bool IsValidDatabaseVersion(SqlConnection conn)
		{
			bool bValid = false;
			try
			{			
				string strValidVersions = Utility.Arguments.GetValue(IniUtil.MSDESECTION, "VALIDDBVER");
				if (strValidVersions == null || strValidVersions.Length == 0)
				{
					return true;
				}

				string[] strValidVersionArry = strValidVersions.Split(';');			

				SqlCommand comm = new SqlCommand("SELECT OptionValue FROM GlobalOption WHERE OptionName='Database Version';", conn);
				// The version comes from the GlobalOption row named Database Version. If there is
				// no such row the scalar is null, StartsWith throws, and the catch logs the error
				// and leaves false.
				string strDBVersion = (string)comm.ExecuteScalar();	
			
				foreach (string strVersion in strValidVersionArry)
				{
					if (strDBVersion.StartsWith(strVersion))
					{
						bValid = true;
						break;
					}
				}
			}
			catch (Exception ex)
			{
				Utility.LogMessage(Resources.GetString("Exception"));
				Utility.LogMessage(ex.Message);
				Utility.LogMessage(ex.StackTrace);
			}

			return bValid;
		}

		/// <summary>
		/// Result starts as Success and only ever moves to ValidationFailed. Each finding reassigns
		/// Message, so the last one set is what the user sees.
		/// </summary>
		protected override ErrorCodes Run()
		{
			Result = ErrorCodes.Success;

			Utility.LogMessage(Resources.GetString("Information"), true);

			string strInstanceName = InstallMSDE.GetInstanceName();
			string strServiceName = "MSSQL$" + strInstanceName;
			string strDatabaseName = string.Empty;
			if (IsAutodeskVaultInstanceFound())
			{
				Utility.LogMessage(string.Format(Resources.GetString("LOG_AutodeskVaultInstanceFound"), strInstanceName));

				bool bStarted = false;
				// A stopped service is started and waited on; if that fails, the outer else
				// reports the instance as not running.
				if (IsAutodeskVaultInstanceServiceRunning())
				{
					bStarted = true;
				}
				else
				{
					bStarted = StartAutodeskVaultInstanceService();
				}

				if (bStarted)
				{
					Utility.LogMessage(string.Format(Resources.GetString("LOG_AutodeskVaultInstanceRunning"), strServiceName));

					// Both connections are declared outside the try so that the finally block can
					// close whichever ones were opened.
					SqlConnection conn = null;
					SqlConnection connKVM = null;
					try
					{
						// The first connection names no database, so it works even when the Vault
						// databases are absent; it is used only to list databases.
						string strConnectionString = GetSAConnectionString(string.Empty);
						conn = new System.Data.SqlClient.SqlConnection(strConnectionString);
						conn.Open();
						Utility.LogMessage(string.Format(Resources.GetString("LOG_CheckAutodeskVaultInstance"), strInstanceName));

						ArrayList list = GetDatabaseNames(conn);
						// KnowledgeVaultMaster is preferred over VaultMaster. Either one leads to
						// a second connection to that database and a version check. Leftover files
						// and databases are inspected only when neither exists.
						if (IsDBNameInTheList(list, "KnowledgeVaultMaster"))
						{
							//We have found a valid SQL instance that Autodesk Vaultmade. Now we verify the database version.
							//That should catch SQL instances that we made but were not valid due to leftover from previous installs.
							strDatabaseName = "KnowledgeVaultMaster";
							// strDatabaseName is set before opening, so a SQL error 4060 raised by
							// this Open can name the database in its message.
							string strKVMConnectionString = GetSAConnectionString(strDatabaseName);
							connKVM = new System.Data.SqlClient.SqlConnection(strKVMConnectionString);
							connKVM.Open();
							Utility.LogMessage(string.Format(Resources.GetString("LOG_SuccessfullyConnectedToKVM"), strDatabaseName));

							if(!IsValidDatabaseVersion(connKVM))
							{
								Result = ErrorCodes.ValidationFailed;
								Message = Resources.GetString("InvalidDBVersion_Message");
								Utility.LogMessage(string.Format(Resources.GetString("RESOLUTION_InvalidDBVersion"), strInstanceName));
							}
						}
						else if (IsDBNameInTheList(list, "VaultMaster"))
						{
							//We have found a valid Vault 2006 instance that Vault has Made.
							strDatabaseName = "VaultMaster";
							string strKVMConnectionString = GetSAConnectionString(strDatabaseName);
							connKVM = new System.Data.SqlClient.SqlConnection(strKVMConnectionString);
							connKVM.Open();
							Utility.LogMessage(string.Format(Resources.GetString("LOG_SuccessfullyConnectedToKVM"), strDatabaseName));

							if(!IsValidDatabaseVersion(connKVM))
							{
								Result = ErrorCodes.ValidationFailed;
								Message = Resources.GetString("InvalidDBVersion_Message");
								Utility.LogMessage(string.Format(Resources.GetString("RESOLUTION_InvalidDBVersion"), strInstanceName));
							}
						}
						else
						{
							// No master database was found. Each leftover item found below fails
							// the check on its own, and the message is settled at the end.
							bool bKVMExisting = false;
							string strDataDir = GetSQLDataDirFromReg();
							// The KnowledgeVaultMaster files are looked for only when the registry
							// gives a data root; the data file or the log file alone is enough.
							if (strDataDir != string.Empty)
							{
								string strKVMMdf = Path.Combine(strDataDir, Path.Combine("Data", "KnowledgeVaultMaster.mdf"));
								string strKVMLog = Path.Combine(strDataDir, Path.Combine("Data", "KnowledgeVaultMaster_log.ldf"));
								if (File.Exists(strKVMMdf) || File.Exists(strKVMLog))
								{
									bKVMExisting = true;
									Result = ErrorCodes.ValidationFailed;
									Message = Resources.GetString("ExistingKVMData_Message");
									Utility.LogMessage(string.Format(Resources.GetString("LOG_ExistingKVMData"), strKVMMdf, strKVMLog));
									Utility.LogMessage(string.Format(Resources.GetString("RESOLUTION_ExistingKVMData"), strKVMMdf, strKVMLog));
								}
							}

							bool bVaultExisting = false;
							// A Vault database without a master database is reported in place of
							// any search for Vault data files.
							if (IsDBNameInTheList(list, "Vault"))
							{
								Result = ErrorCodes.ValidationFailed;
								Message = Resources.GetString("VaultWithoutKVM_Message");
								Utility.LogMessage(string.Format(Resources.GetString("LOG_VaultWithoutKVM"), strInstanceName));
								Utility.LogMessage(string.Format(Resources.GetString("RESOLUTION_VaultWithoutKVM"), strInstanceName));
							}
							else
							{
								string strVaultMdf = Path.Combine(strDataDir, Path.Combine("Data", "Vault.mdf"));
								string strVaultLog = Path.Combine(strDataDir, Path.Combine("Data", "Vault_log.ldf"));
								if (File.Exists(strVaultMdf) || File.Exists(strVaultLog))
								{
									bVaultExisting = true;
									Result = ErrorCodes.ValidationFailed;
									Message = Resources.GetString("ExistingVaultData_Message");
									Utility.LogMessage(string.Format(Resources.GetString("LOG_ExistingVaultData"), strVaultMdf, strVaultLog));
									Utility.LogMessage(string.Format(Resources.GetString("RESOLUTION_ExistingVaultData"), strVaultMdf, strVaultLog));
								}
							}

							bool bFileStoreExisting = false;
							// The file store counts as existing only if its folder under the
							// common application data folder has at least one subfolder; loose
							// files alone do not fail the check.
							string strFileStorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Autodesk\VaultServer\FileStore");
							DirectoryInfo info = new DirectoryInfo(strFileStorePath);
							if(info.Exists && info.GetDirectories().Length > 0)
							{
								bFileStoreExisting = true;
								Result = ErrorCodes.ValidationFailed;
								Message = Resources.GetString("ExistingFileStore_Message");
								Utility.LogMessage(string.Format(Resources.GetString("LOG_CheckExistingFileStore"), strFileStorePath));
								Utility.LogMessage(string.Format(Resources.GetString("RESOLUTION_CheckExistingFileStore"), strFileStorePath));
							}

							// A Vault database without a master takes priority over the generic
							// existing-data message, and only the generic message also sets the
							// tooltip.
							if (IsDBNameInTheList(list, "Vault"))
							{
								Message = Resources.GetString("VaultWithoutKVM_Message");
							}
							else if (bKVMExisting || bVaultExisting || bFileStoreExisting)
							{
								Message = Resources.GetString("CheckExistingData_Message");
								ToolTip = Resources.GetString("CheckExistingData_ToolTip");
							}
						}
					}
					catch (SqlException ex)
					{
						// SQL errors are sorted by number. 18456 is reported as an sa login
						// failure and 4060 as a missing database named by strDatabaseName. Any
						// other number passes the server's text through as the message.
						if (ex.Number == 18456)
						{
							Result = ErrorCodes.ValidationFailed;
							Message = string.Format(Resources.GetString("SALoginFailed_Message"), strInstanceName);
							ToolTip = Resources.GetString("SALoginFailed_ToolTip");
							Utility.LogMessage(string.Format(Resources.GetString("RESOLUTION_SALoginFailed"), strInstanceName));
							Utility.LogMessage(Resources.GetString("Exception"));
							Utility.LogMessage(ex.Message);
							Utility.LogMessage(ex.StackTrace);
						}
						else if (ex.Number == 4060)
						{
							Result = ErrorCodes.ValidationFailed;
							Message = string.Format(Resources.GetString("DatabaseNotFound_Message"), strDatabaseName, strInstanceName);	
							Utility.LogMessage(Resources.GetString("Exception"));
							Utility.LogMessage(ex.Message);
							Utility.LogMessage(ex.StackTrace);
						}
						else
						{
							Result = ErrorCodes.ValidationFailed;
							Message = ex.Message;
							Utility.LogMessage(Resources.GetString("Exception"));
							Utility.LogMessage(ex.Message);
							Utility.LogMessage(ex.StackTrace);
						}
					}
					catch (Exception ex)
					{
						Result = ErrorCodes.ValidationFailed;
						Message = ex.Message;
						Utility.LogMessage(Resources.GetString("Exception"));
						Utility.LogMessage(ex.Message);
						Utility.LogMessage(ex.StackTrace);
					}
					finally
					{
						// Each connection is closed only if it was created and is still open, so
						// when the first Open fails, connKVM is still null and is skipped.
						if (conn != null && conn.State == ConnectionState.Open)
						{
							conn.Close();
						}

						if (connKVM != null && connKVM.State == ConnectionState.Open)
						{
							connKVM.Close();
						}
					}
				}
				else
				{
					Result = ErrorCodes.ValidationFailed;
					Message = string.Format(Resources.GetString("LOG_AutodeskVaultInstanceNotRunning"), strServiceName);
					Utility.LogMessage(string.Format(Resources.GetString("RESOLUTION_AutodeskVaultInstanceNotRunning"), strServiceName));
				}
			}
			else
			{
				Utility.LogMessage(string.Format(Resources.GetString("LOG_AutodeskVaultInstanceNotFound"), strInstanceName));

				// Get MSDEDATADIR from defaults.ini
				string strDataDir = Utility.Arguments.GetValue(IniUtil.MSDESECTION, "MSDEDATADIR");
				if (strDataDir==null || strDataDir.Length == 0)
				{
					// The default is the folder named after the service under Microsoft SQL Server
					// in Program Files, for example Program Files\Microsoft SQL Server\MSSQL$VAULT
					// for instance VAULT.
					strDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Path.Combine("Microsoft SQL Server", strServiceName));
				}

				DirectoryInfo info = new DirectoryInfo(strDataDir);
				if(info.Exists)
				{
					// Here any subfolder or file fails the check, while the file store test looks
					// only at subfolders.
					if(info.GetDirectories().Length > 0 || info.GetFiles().Length > 0)
					{
						Result = ErrorCodes.ValidationFailed;
						Utility.LogMessage(string.Format(Resources.GetString("LOG_CheckExistingDataBase"), strDataDir));
						Utility.LogMessage(string.Format(Resources.GetString("RESOLUTION_CheckExistingDataBase"), strDataDir));
					}
				}
				
				string strFileStorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Autodesk\VaultServer\FileStore");
				DirectoryInfo fileInfo = new DirectoryInfo(strFileStorePath);
				if(fileInfo.Exists && fileInfo.GetDirectories().Length > 0)
				{
					Result = ErrorCodes.ValidationFailed;
					Utility.LogMessage(string.Format(Resources.GetString("LOG_CheckExistingFileStore"), strFileStorePath));
					Utility.LogMessage(string.Format(Resources.GetString("RESOLUTION_CheckExistingFileStore"), strFileStorePath));
				}

				// This branch logs its findings without setting a message for each one, so Message
				// and ToolTip are set once after both checks.
				if(Result == ErrorCodes.ValidationFailed)
				{
					Message = Resources.GetString("CheckExistingData_Message");
					ToolTip = Resources.GetString("CheckExistingData_ToolTip");
				}
			}

			Utility.LogMessage("  ");
			return Result;
		}
	}
}
