/*
 * Checks that the SQL Server holding the target instance has major version 14, 15 or 16.
 * GetSQLVersion opens a connection through SQLUtil and parses its ServerVersion string. Run first
 * looks for the instance, remotely or locally, and only then reads the version.
 */
using System;
using BSFrame;
using System.Data.SqlClient;

namespace BootStrapper
{
	public class SQLServerVersion : BSCheck
	{
		public SQLServerVersion()
		{
			Action = Resources.GetString("CheckSQLServerVersion_Action");  
            HelpKeyword = "HELPID_CheckSQLServerVersion.htm";
        }

		/// <summary>
		/// Returns null when connecting or parsing fails; the connection is closed either way.
		/// </summary>
		public static Version GetSQLVersion()
		{
			Version version = null;
			SqlConnection cnn = null;
			
			try
			{
				cnn = SQLUtil.ConnectToServer();
				version = new Version(cnn.ServerVersion);
			}
			catch
			{
			}
			finally
			{
				if (cnn != null)
				{
					cnn.Close();
				}
			}

			return version;
		}
		

        protected override ErrorCodes Run()
        {
		    // Starts as ask-rerun, so if no instance is found the check ends that way with no
		    // message.
		    Result = ErrorCodes.BSCHECK_ASK_RERUN;
	    	bool vaultInstanceFound = false;

		
		    try
		    {
			    if (SQLUtil.IsSQLRemote())
			    {
			        vaultInstanceFound = AutodeskVaultInstance.IsConnectionAvailable();
			    }
			    else
			    {
				    vaultInstanceFound = AutodeskVaultInstance.IsLocalAutodeskVaultInstanceFound();
			    }
			

			    if (vaultInstanceFound)
			    {
			        Version sqlVersion = GetSQLVersion();
					Log.Information += String.Format(Resources.GetString("LOG_CheckSQLServerVersion"), sqlVersion.ToString()) 
						+ Environment.NewLine;
    
					// Accepts majors 14, 15 and 16 when Minor is 0 or Build meets the per-major
					// minimum. For example, 15.00.2000 parses to 15.0.2000 and passes, while any
					// 13.x version fails.
					if ((sqlVersion.Major == 14 && sqlVersion.Build >= 1000) ||
						(sqlVersion.Major == 14 && sqlVersion.Minor == 0) ||
						(sqlVersion.Major == 15 && sqlVersion.Build >= 2000) ||
						(sqlVersion.Major == 15 && sqlVersion.Minor == 0) ||
						(sqlVersion.Major == 16 && sqlVersion.Build >= 1000) ||
						(sqlVersion.Major == 16 && sqlVersion.Minor == 0))

				    {
					    Result = ErrorCodes.VALIDATION_OK;
				    }
				    else
				    {
					    Result = ErrorCodes.BSCHECK_WRONG_INSTALLATION;
					    Message = Resources.GetString("CheckSQLServerVersion_Message");
					    ToolTip = Resources.GetString("CheckSQLServerVersion_ToolTip");
						Log.Information += Resources.GetString("RESOLUTION_CheckSQLServerVersion") 
							+ Environment.NewLine;
    				
				    }
			    }
		    }
		    catch(Exception)
		    {
			    // A null version from GetSQLVersion throws on ToString and also lands here,
			    // leaving Result as ask-rerun.
			    Message = String.Format(Resources.GetString("CheckSQLServerError_Message"));
				Log.Information += Resources.GetString("CheckSQLServerError_Message") 
					+ Environment.NewLine;
		    }

            return Result;
        }
	}
}	
