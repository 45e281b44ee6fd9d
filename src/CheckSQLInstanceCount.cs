using System;
using Microsoft.Win32;
using BSFrame;

namespace BootStrapper
{
	public class CheckSQLInstanceCount : BSFrame.BSCheck
	{
        /// <summary>
        /// Warns only when at least this many instances are installed and none of them is the
        /// product's own instance, which could be reused.
        /// </summary>
        public const int MAX_MSDE_INSTANCE = 16;

		// Methods begin
		///<summary>
		/// The constructor of the check
		///</summary>
		public CheckSQLInstanceCount() : base()
		{
			this.Action = BootStrapper.Resources.GetString("CheckSQLInstanceCount_Action");
			this.HelpKeyword = "HELPID_CheckSQLInstanceCount.htm";
		}

		/// <summary>
		/// To smiply check if there is any Microsoft SQL Server existed
		/// i.e
		/// HKLM\Software\Microsoft\Microsoft SQL Server\InstalledInstances
		/// Return -1 if some exception return from OpenSubKey.
		///        0 if no key with MSDE instance name exist.
		///        >0 if some keys exist.
		/// </summary>
		/// <returns></returns>
		private int GetMSSQLInstanceCount()
		{
			int retVal = 0;

			try
			{
				RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server");
				if (rootKey == null)
				{
					retVal = 0;
				}
				else
				{
					String[] subKeys = (String[])rootKey.GetValue("InstalledInstances");
					if (subKeys != null)
					{
						retVal = subKeys.Length;
					}
				}
			}
			catch
			{
				// -1 distinguishes a read failure from "none installed" (0).
				retVal = -1;
			}

			return retVal;
		}

		/// <summary>
		/// The method to run the CheckSQLInstanceCount function
		/// if success, the result will return as SUCCESS
		/// If error , the error code will be return
		/// </summary>
		/// <returns>
		/// Result status will return the status of the check
		/// </returns>
		protected override BSFrame.ErrorCodes Run()
		{
			this.Result = BSFrame.ErrorCodes.SUCCESS;

			BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("Information"), true);

			try
			{
                RegistryKey sqlRootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server");
                if (sqlRootKey != null)
                {
                    String[] sqlInstances = (String[])sqlRootKey.GetValue("InstalledInstances");
                    sqlRootKey.Close();

                    if (sqlInstances != null && sqlInstances.Length >= MAX_MSDE_INSTANCE)
                    {
                        bool found = false;
                        string jalranixVaultSQLInstance = InstallMSDE.GetInstanceName();
                        foreach (string instance in sqlInstances)
                        {
                            // The instance-name match is case-insensitive. A null instance name
                            // throws, is logged, and the result stays SUCCESS.
                            if (instance.ToUpper().Equals(jalranixVaultSQLInstance.ToUpper()))
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            this.Result = BSFrame.ErrorCodes.CHECK_FAILED_WARN;
                            this.Message = String.Format(BootStrapper.Resources.GetString("CheckSQLInstanceCount_Message"),
                                BSFrame.Utility.Arguments.GetValue(IniUtil.BOOTSECTION, "PRODUCTNAME"));
                            this.ToolTip = BootStrapper.Resources.GetString("CheckSQLInstanceCount_ToolTip");
                            BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("RESOLUTION_CheckSQLInstanceCount"));
                        }
                    }
                }
			}
			catch (System.Exception ex)
			{
				BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("Exception"));
				BSFrame.Utility.LogMessage(ex.Message);
				BSFrame.Utility.LogMessage(ex.StackTrace);
			}

			BSFrame.Utility.LogMessage("");

			return this.Result;
		}
		// method ends
	}
}
