/*
 * Fails validation when the local machine already holds 16 or more SQL Server instances and none
 * of them has the name this setup will use. Instance names come from the InstalledInstances value
 * under the Microsoft SQL Server registry key. On 64-bit Windows that key is read from the
 * Wow6432Node view. A remote SQL server skips the count and asks for a rerun instead.
 */
using System;
using Microsoft.Win32;
using BSFrame;

namespace BootStrapper
{
	public class SQLInstanceCount : BSCheck
	{
		public const int MAX_MSDE_INSTANCE = 16;

		public SQLInstanceCount()
		{
			Action = Resources.GetString("CheckSQLInstanceCount_Action");
			HelpKeyword = "HELPID_CheckSQLInstanceCount.htm";
		}

		/// <summary>
		/// Returns 0 when the key or the value is missing and -1 when reading fails, so having no
		/// instances and a read error give different results.
		/// </summary>
		private int GetMSSQLInstanceCount()
		{
			int count = 0;

			try
			{
				RegistryKey rkMSSQL = null;
				if (OperatingSystemInfo.Is64BitWindows())
					rkMSSQL = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server");
				else
					rkMSSQL = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server");
			
				if (rkMSSQL == null)
				{
					count = 0;
				}
				else
				{
					string[] instances = (string[])rkMSSQL.GetValue("InstalledInstances");
					rkMSSQL.Close();
					if (instances != null)
					{
						count = instances.Length;
					}
				}
			}
			catch
			{
				count = -1;

			}

			return count;
		}
        protected override ErrorCodes Run()
        {
            Result = ErrorCodes.VALIDATION_OK;

            if (SQLUtil.IsSQLRemote())
            {
                Result = ErrorCodes.BSCHECK_ASK_RERUN;
                Message = Resources.GetString("RemoteSQLInstance_Message");
                Log.Information += Resources.GetString("RemoteSQLInstance_Message") + Environment.NewLine;
                return Result;
            }

            try
            {
                RegistryKey rkMSSQL = null;
                if (OperatingSystemInfo.Is64BitWindows())   
                    rkMSSQL = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server");
                else 
                    rkMSSQL = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server");

                if (rkMSSQL != null)
                {
                    string[] instances = (string[])rkMSSQL.GetValue("InstalledInstances");
                    rkMSSQL.Close();
                    // An existing instance with the target name passes even at the limit. For
                    // example, 16 instances without it fail, while 15 instances, or 16 that
                    // include it, pass. Names are compared case-insensitively.
                    if (instances != null && instances.Length >= MAX_MSDE_INSTANCE)
                    {
						bool bFound = false;

						string instanceName = SQLUtil.GetInstanceName();
						foreach(string inst in instances)
						{
							if (inst.ToUpper().Equals(instanceName.ToUpper()))
							{
								bFound = true;
								break;
							}
						}

						if (!bFound)
						{
							Result = ErrorCodes.ERROR_INSTALL_FAILURE;
							Message = String.Format(Resources.GetString("CheckSQLInstanceCount_Message"), 
								Arguments.Instance.GetValue("SETUP", "PRODUCT_NAME"));
							ToolTip = Resources.GetString("CheckSQLInstanceCount_ToolTip");
							Log.Information += Resources.GetString("RESOLUTION_CheckSQLInstanceCount") + Environment.NewLine;
						}
                    }
                }

            }
            catch (Exception e)
            {
            	// Exceptions are only logged; Result keeps VALIDATION_OK, so a registry failure
            	// does not block setup.
            	ErrorLogItem error = new ErrorLogItem();
            	error.Title =Resources.GetString("Exception");
            	error.Message = e.Message;
                error.Trace = e.StackTrace;
                LogUtil.Instance.WriteMessage(error);
            }

            return Result;
        }

	}
}	
