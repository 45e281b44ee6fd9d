/*
 * Checks the SQL Server instance behind the vault and logs what it holds: version and service-pack
 * level, the databases SQLUtil lists with size and owner, and, for the vault master database, its
 * users and tables. Run first decides whether the instance can be reached, either a remote server
 * that must accept a connection or a local instance that must exist and be started if it does not
 * answer. It then passes that outcome to GetSqlDBInfo, which opens two connections in turn and
 * closes each in a finally block. Result and Message are state shared by both methods, and a
 * failure leaves ERROR_INSTALL_FAILURE or a more specific code there.
 */
using System;
using BSFrame;
using System.Data.SqlClient;
using System.Collections;
using System.Text;
using System.ServiceProcess;

using System.Management;
using System.DirectoryServices;
using System.Security.Principal;
using System.Security.Permissions;
using Microsoft.Win32;

namespace BootStrapper
{
    public class AutodeskVaultDB : BSCheck
    {		
        public AutodeskVaultDB()
        {
            Action = string.Format(BootStrapper.Resources.GetString("CheckAutodeskVaultDB_Action"), SQLUtil.GetInstanceName());
            HelpKeyword = "HELPID_CheckAutodeskVaultDB.htm";
        }

        /// <summary>
        /// Appends one log line per row, each column left-aligned in 20 characters and followed by
        /// a colon; GetString throws on NULL or non-string columns, so every column read must be
        /// text.
        /// </summary>
        private void WriteSqlDataToLog(SqlDataReader myReader)
        {
            while (myReader.Read()) 
            {  
                StringBuilder buf = new StringBuilder();
                for (int i = 0; i < myReader.FieldCount; i++)
                {
                    buf.AppendFormat("{0,-20} :", myReader.GetString(i));
                }
                Log.Information += buf.ToString() + System.Environment.NewLine;
            }               
        }


        protected override ErrorCodes Run()
        {
            Result = ErrorCodes.SUCCESS;

            // A remote server cannot be started from here, so only a successful connection test
            // leads to gathering details; otherwise the SA-login error code is reported.
            if(SQLUtil.IsSQLRemote())
            {
                if(AutodeskVaultInstance.IsConnectionAvailable())
                {
                    GetSqlDBInfo(true);
                }
                else
                {
                    Result = ErrorCodes.ERROR_SA_LOGIN_FAILED;
                    Message = BootStrapper.Resources.GetString("RemoteSQLConnect_Message");                
                    Log.Information += BootStrapper.Resources.GetString("RemoteSQLConnect_Message") + System.Environment.NewLine;
                }
            }
            else
            {
                // A local instance that exists but does not answer is started, and GetSqlDBInfo
                // receives whether that worked; false makes it report the instance as not running.
                if(AutodeskVaultInstance.IsLocalAutodeskVaultInstanceFound())
                {
                    bool startSuccess = false;                
                    if (AutodeskVaultInstance.IsConnectionAvailable())
                    {
                        startSuccess = true;
                    }
                    else                    
                    {
                        startSuccess = AutodeskVaultInstance.EnsureLocalInstanceIsRunning() ;                                        
                    }

                    // Run reads the outcome from Result, which GetSqlDBInfo sets, rather than from
                    // its return value.
                    GetSqlDBInfo(startSuccess);                   							
                }
                else // Something is wrong. 
                {
                    // Reached when no local instance is found; no connection is attempted.
                    Result = ErrorCodes.ERROR_AUTODESKVAULTINSTANCE_NOT_FOUND;
                    Message = String.Format(BootStrapper.Resources.GetString("AutodeskVaultInstanceNotFound"), SQLUtil.GetInstanceName());                                
                }
            }

            return Result;
        }

        /// <summary>
        /// When startSuccess is false no query runs. A failed first login returns before the second
        /// connection is tried, while query errors after a connect are logged and the method
        /// continues to the next step.
        /// </summary>
        private ErrorCodes GetSqlDBInfo(bool startSuccess)
        {
            if(startSuccess)
            {
                string saPassword = Arguments.Instance.GetValue("MSDE", "EDM_MSDE_SAPWD");
                if ((saPassword == null) || (saPassword.Length == 0))
                    saPassword = "<sa-password>"; 

                // Name of the database whose users and tables are listed below.
                string dbKV = "KnowledgeVaultMaster";

                SqlConnection saMstrCon = null;
                try
                {
                    try
                    {
                        // A connect failure has its own handler so Message names the instance
                        // instead of the raw exception text; the outer finally still runs, but
                        // saMstrCon is null then.
                        saMstrCon = SQLUtil.ConnectToServer();
                    }
                    catch (Exception e)
                    {
                        Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                        Message = string.Format(BootStrapper.Resources.GetString("SALoginFailed_Message"), SQLUtil.GetInstanceName());
                        ErrorLogItem errorLog = new ErrorLogItem();
                        errorLog.Title = BootStrapper.Resources.GetString("Exception");
                        errorLog.Message = e.Message;
                        errorLog.Trace = e.StackTrace;


                        LogUtil.Instance.WriteMessage(errorLog);
                        return Result;
                    }

                    // Version and product level are logged only when SQLUtil returns non-null; a
                    // missing value is skipped, not treated as an error.
                    string master_db_version = SQLUtil.GetVersion(saMstrCon);
                    if (master_db_version != null)
                    {
                        Log.Information += string.Format(BootStrapper.Resources.GetString("DatabaseVersion"), master_db_version) + System.Environment.NewLine;												
                    }

                    string master_db_servicePack = SQLUtil.GetProductLevel(saMstrCon);
                    if (master_db_servicePack != null)
                    {
                        Log.Information += string.Format(BootStrapper.Resources.GetString("DatabaseServicePack"), master_db_servicePack) + System.Environment.NewLine;
                    }						
                }
                catch (Exception e)
                {
                    // Errors after a successful connect keep the raw exception text in Message and
                    // do not stop the database listing that follows.
                    Message = e.Message;
                    ErrorLogItem errorLog = new ErrorLogItem();
                    errorLog.Title = BootStrapper.Resources.GetString("Exception");
                    errorLog.Message = e.Message;
                    errorLog.Trace = e.StackTrace;


                    LogUtil.Instance.WriteMessage(errorLog);
                    Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                }
                finally
                {
                    if (saMstrCon != null)
                    {
                        saMstrCon.Close();
                    }
                }

                //
                // Get all databases.
                //
                string dbUser = "VaultSys";
                string dbPasswd = "<vaultsys-password>";
                SqlConnection adminCon = null;
                try
                {
                    try
                    {
                        // The database listing uses the VaultSys login on master, separate from
                        // the first connection, so it succeeds or fails on that login alone.
                        adminCon = SQLUtil.ConnectToServer("master", dbUser, dbPasswd);
                    }
                    catch (Exception e)
                    {
                        Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                        Message = string.Format(BootStrapper.Resources.GetString("SALoginFailed_Message"), SQLUtil.GetInstanceName());
                        ErrorLogItem errorLog = new ErrorLogItem();
                        errorLog.Title = BootStrapper.Resources.GetString("Exception");
                        errorLog.Message = e.Message;
                        errorLog.Trace = e.StackTrace;


                        LogUtil.Instance.WriteMessage(errorLog);
                        return Result;
                    }

                    Log.Information += BootStrapper.Resources.GetString("ExistingDatabases") + System.Environment.NewLine;
                    // A null or empty list logs the heading with no rows beneath it.
                    ArrayList dbs = SQLUtil.GetDatabases(adminCon);
                    if (dbs != null)
                    {
                        if (dbs.Count != 0)
                        {
                            foreach (SQLUtil.Database db in dbs)
                            {
                                Log.Information += string.Format("\t{0,-20} : {1,-20} : {2,-20}", db.Name, db.Size.ToString(), db.Owner) + System.Environment.NewLine;
                            }
                        }
                    }

                    // Both the name check and GetDatabase must find the vault master database
                    // before its users and tables are read.
                    if (SQLUtil.IsDBNameInTheList(dbs, dbKV)) 
                    {
                        SQLUtil.Database db = SQLUtil.GetDatabase(dbs, dbKV);					
                        if (db != null)					
                        {
                            Log.Information += BootStrapper.Resources.GetString("ExistingDBUsers") + System.Environment.NewLine;
                            // The connection to master is closed and replaced with one bound to
                            // the vault database, since users and tables are read per database;
                            // finally closes this later connection.
                            adminCon.Close();
                            // If this reconnect throws, adminCon still holds the closed master
                            // connection, which finally closes again; calling Close on a closed
                            // SqlConnection has no effect.
                            adminCon = SQLUtil.ConnectToServer(db.Name, dbUser, dbPasswd);
                            ArrayList users = SQLUtil.GetDatabaseUsers(adminCon);
                            foreach (SQLUtil.User user in users)
                            {
                                Log.Information += string.Format("\t{0,-20} : {1,-20} : {2,-20} ", user.UserName, user.GroupName, user.LoginName) + System.Environment.NewLine;
                            }
                            Log.Information += BootStrapper.Resources.GetString("ExistingDBTables") + System.Environment.NewLine;
                            ArrayList tables = SQLUtil.GetDatabaseTables(adminCon);
                            foreach (SQLUtil.Table table in tables)
                            {
                                // Each table row repeats the database name in its first column,
                                // then table name and owner.
                                Log.Information += string.Format("\t{0,-20} : {1,-20} : {2,-20} ", db.Name, table.Name, table.Owner) + System.Environment.NewLine;
                            }						
                        }								
                    }	
                }
                catch (Exception e)
                {
                    // Failures in listing, reconnecting or reading users and tables end here with
                    // the raw exception text; entries logged before the failure stay in the log.
                    Message = e.Message;
                    ErrorLogItem errorLog = new ErrorLogItem();
                    errorLog.Title = BootStrapper.Resources.GetString("Exception");
                    errorLog.Message = e.Message;
                    errorLog.Trace = e.StackTrace;


                    LogUtil.Instance.WriteMessage(errorLog);
                    Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                }
                finally
                {
                    if (adminCon != null)
                    {
                        adminCon.Close();
                    }                
                }
            }
            else
            {
                // Reached when the local instance could not be started; Message names the service
                // and the resolution text goes to the log.
                Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                Message = String.Format(BootStrapper.Resources.GetString("LOG_AutodeskVaultInstanceNotRunning"), SQLUtil.GetServiceName());   		
                Log.Information += string.Format(BootStrapper.Resources.GetString("RESOLUTION_AutodeskVaultInstanceNotRunning"), SQLUtil.GetServiceName()) + System.Environment.NewLine; 		
            }
            return Result;
        }
    }
}
