/*
 * Checks that the Vault SQL Server instance on this machine accepts logins and logs details about
 * it. Run first needs CheckAutodeskVaultInstance to report the instance; if it does not, Run
 * returns CheckDependencyFailed at once. It then connects to KnowledgeVaultMaster as sa to log the
 * version and service pack. Next it connects as VaultSys to list databases, users and tables. Each
 * stage catches its own errors and sets CheckFailed with its own message, so a failed sa stage
 * does not stop the VaultSys stage, and a later failure overwrites the earlier Message.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using BSFrame;

namespace BootStrapper
{
	public class CheckAutodeskVaultDB : BSCheck
	{
		/// <summary>
		/// Instantiates a new instance of the CheckAutodeskVaultDB
		/// </summary>
		public CheckAutodeskVaultDB()
		{
			Action=string.Format(Resources.GetString("CheckAutodeskVaultDB_Action"),InstallMSDE.GetInstanceName());
			HelpKeyword="HELPID_CheckAutodeskVaultDB.htm";
		}

		/// <summary>
		/// Writes each row as one log line, with every column left-aligned in 20 characters and
		/// followed by a colon. GetString throws for non-string or NULL columns, so it only suits
		/// all-string results.
		/// </summary>
		private void WriteSqlDataToLog(SqlDataReader myReader)
		{
			while (myReader.Read()) 
			{
				StringBuilder sb = new StringBuilder();

				for (int i = 0; i < myReader.FieldCount; i++)
				{
					// For example, "abc" becomes "abc" plus 17 spaces, then " :".
					sb.AppendFormat("{0,-20} :",myReader.GetString(i));
				}
				Utility.LogMessage(sb.ToString());
			}
		}

        protected override ErrorCodes Run()
        {
            // Starts at Success; any catch below lowers it, and nothing raises it again.
            Result=ErrorCodes.Success;

			Utility.LogMessage(Resources.GetString("Information"),true);

			// If autodesk instance does not exist then cannnot connect.
			if(!CheckAutodeskVaultInstance.IsAutodeskVaultInstanceFound())
			{
				// No connection is tried, because both logins target this instance.
				Result=ErrorCodes.CheckDependencyFailed;
				Message=string.Format(Resources.GetString("AutodeskVaultInstanceNotFound"), InstallMSDE.GetInstanceName());
				Utility.LogMessage(Message);
				Utility.LogMessage("  ");
                return Result;
            }
			
			// Check if we can talk to the database using the SA account
			SqlDataReader myReader = null;
			SqlCommand myCommand = null;
			string sqlPassword = Utility.Arguments.GetValue(IniUtil.MSDESECTION,"SQLPASSWORD");
			// A null or empty INI value falls back to a fixed default password.
			if(sqlPassword == null || sqlPassword.Length == 0)
			{
				sqlPassword = "SA_PASSWORD_PLACEHOLDER";
			}
			string InstanceName = InstallMSDE.GetInstanceName();
			string DatabaseName = "KnowledgeVaultMaster";
			SqlConnectionStringBuilder saBuilder = new SqlConnectionStringBuilder();
			// The server is named as machine\instance, e.g. "HOST\INST".
			saBuilder.DataSource = Environment.MachineName + "\\" + InstanceName;
			saBuilder.InitialCatalog = DatabaseName;
			saBuilder.UserID = "sa";
			saBuilder.Password = sqlPassword;
			string SaConnectionStr = saBuilder.ConnectionString;
			SqlConnection	SaConn = new SqlConnection(SaConnectionStr);
			try
			{
				// Open is inside the try, so a rejected login reaches the SqlException handler
				// below.
				SaConn.Open();
				myCommand = new SqlCommand("SELECT @@VERSION", SaConn);
				myReader = myCommand.ExecuteReader();
				while (myReader.Read()) 
				{
					Utility.LogMessage(string.Format(Resources.GetString("DatabaseVersion"),myReader.GetString(0)));
				}
				// The reader must be closed before the next command runs on the same connection.
				myReader.Close();
				
				myCommand = new SqlCommand("SELECT SERVERPROPERTY('ProductLevel')", SaConn);
				myReader = myCommand.ExecuteReader();
				while (myReader.Read()) 
				{
					Utility.LogMessage(string.Format(Resources.GetString("DatabaseServicePack"),myReader.GetString(0)));
				}
				myReader.Close();
			}
			catch(SqlException myException)
			{
				// One block is added per SqlError, so a login that raises several errors logs each
				// of them.
				string message = String.Empty;
				for (int i = 0; i < myException.Errors.Count; i++) 
				{
					message +=	"Index #" + i + Environment.NewLine +
						"Message: " + myException.Errors[i].Message + Environment.NewLine +
						"LineNumber: " + myException.Errors[i].LineNumber + Environment.NewLine +
						"Source: " + myException.Errors[i].Source + Environment.NewLine +
						"Procedure: " + myException.Errors[i].Procedure + Environment.NewLine;
				}
				Utility.LogMessage(message);
				// Sets CheckFailed, but Run continues to the VaultSys stage.
				Message = string.Format(Resources.GetString("SaSQLException_Message"),InstallMSDE.GetInstanceName());
				Result=ErrorCodes.CheckFailed;
			}
			catch(Exception myException)
			{
				Message = myException.Message;
				Utility.LogMessage(myException.Message);
				Utility.LogMessage(myException.StackTrace);
				Result=ErrorCodes.CheckFailed;
			}
			finally
			{
				// Runs on both success and failure; closing an already closed reader does nothing.
				SaConn.Close();
				if (null != myReader)
				{
					myReader.Close();
				}
				Utility.LogMessage("  ");
			}
			// Now with the new connection set, the attempt to connect with VaultSys will fail unless the VaultSys account is created.
			// If not, check if VaultSys has sufficient rights on the DB

			string ConnectionStr = string.Format("server={0}\\{1};database={2};User ID=VaultSys;Pwd=VAULTSYS_PASSWORD_PLACEHOLDER", Environment.MachineName, InstanceName, DatabaseName);
			SqlConnection	ThisConn = new SqlConnection(ConnectionStr);
			try
			{
				// Runs even if the sa stage failed; this login is tested on its own.
				ThisConn.Open();
				
				Utility.LogMessage(Resources.GetString("ExistingDatabases"));
				myCommand = new SqlCommand("sp_helpdb", ThisConn);
				myReader = myCommand.ExecuteReader();
				while (myReader.Read()) 
				{
					Utility.LogMessage(string.Format("\t{0,-20} : {1,-20} : {2,-20}",myReader.GetString(0),myReader.GetString(1),myReader.GetString(2)));
				}
				myReader.Close();

				Utility.LogMessage(Resources.GetString("ExistingDBUsers"));
				myCommand = new SqlCommand("sp_helpuser", ThisConn);
				myReader = myCommand.ExecuteReader();
				while (myReader.Read()) 
				{
					// The indexer returns an object, so columns 2 and 3 format even if they are
					// not strings or are NULL.
					Utility.LogMessage(string.Format("\t{0,-20} : {1,-20} : {2,-20} : {3,-20}",myReader.GetString(0),myReader.GetString(1),myReader[2],myReader[3]));
				}
				myReader.Close();

				Utility.LogMessage(Resources.GetString("ExistingDBTables"));
				myCommand = new SqlCommand("sp_tables", ThisConn);
				myReader = myCommand.ExecuteReader();
				while (myReader.Read()) 
				{
					Utility.LogMessage(string.Format("\t{0,-20} : {1,-20} : {2,-20}",myReader.GetString(0),myReader.GetString(1),myReader.GetString(2)));
				}
				myReader.Close();
			}
			catch(SqlException myException)
			{
				string message = string.Empty;
				for (int i = 0; i < myException.Errors.Count; i++) 
				{
					message +=	"Index #" + i + Environment.NewLine +
						"Message: " + myException.Errors[i].Message + Environment.NewLine +
						"LineNumber: " + myException.Errors[i].LineNumber + Environment.NewLine +
						"Source: " + myException.Errors[i].Source + Environment.NewLine +
						"Procedure: " + myException.Errors[i].Procedure + Environment.NewLine;
				}
				Utility.LogMessage(message);
				// Uses the same error-list format as the sa stage, with a message that names the
				// VaultSys login.
				Message=string.Format(Resources.GetString("VaultSysSQLException_Message"), InstallMSDE.GetInstanceName());
				Result=ErrorCodes.CheckFailed;
			}
			catch(Exception myException)
			{
				Message = myException.Message;
				Utility.LogMessage(myException.Message);
				Utility.LogMessage(myException.StackTrace);
				Result=ErrorCodes.CheckFailed;
			}
			finally
			{
				ThisConn.Close();
				// If Open fails here, myReader still holds the closed reader from the first stage,
				// and closing it again does nothing.
				if (null != myReader)
				{
					myReader.Close();
				}
			}

			Utility.LogMessage("  ");
            return Result;
		}
	}
}
