using System;
using System.Text;
using System.IO;
using BSFrame;

namespace BootStrapper
{
	/// <summary>
	/// Summary description for InstallServer.
	/// </summary>
	public class InstallServer:BSInstall
	{
		private string m_MSIName;

		//Constructor
		public InstallServer(string displayname)
		{
			this.m_MSIName = string.Empty;
			this.DisplayName = displayname;
            
			//The first argument is the MSI name
			this.m_MSIName = Utility.Arguments.GetValue(IniUtil.BOOTSECTION, "MSI");
			// An empty MSI setting leaves Command and Args unset.
			if (this.m_MSIName != string.Empty)
			{
				string szArgValue = string.Empty;
				// The MSI must sit beside the executable; if it is missing, the constructor
				// throws.
				FileInfo fileExe = new FileInfo(Utility.ExecutablePath() + "\\" + m_MSIName);
	               
				if(fileExe.Exists)
				{

					// Initialize our Command
					this.Command = "msiexec.exe";

					// Log the Product we are bootstrapping
					Utility.LogMessage(Utility.ResourceFile.GetString("LOG_Product") + Utility.Arguments.GetValue(IniUtil.BOOTSECTION, "MSI").ToString());

					//Set the args we want to pass
					this.Args = "/norestart /i \"" + Utility.ExecutablePath() + "\\" + Utility.Arguments.GetValue(IniUtil.BOOTSECTION, "MSI") + "\" SETUP=1";
                    
					// Output verbose to the log file -
					// Naming convention is to not only describe the output file as a Log file, but
					// also to show exactly which MSI we are bootstrapping fo... This goes to 
					// the InstallLogFile
					this.Args += " /l*v \"" + Utility.CreateLogFileName(m_MSIName) + "\"";
                    
					//pass the Virtual Directory, if we have one
					if((szArgValue = Utility.Arguments.GetValue(IniUtil.MSDESECTION, "AUTODESKVIRTUALDIR")) != string.Empty)
					{
						// The value is appended without quotes.
						this.Args += " VIRTUALDIRECTORY=" + szArgValue;
					}
                    


					// EDMWEBSERVER=TRUE is added only for IIS 6.
					if(Utility.GetIISVersion() == IISVer.IIS6)
					{
						this.Args +=" EDMWEBSERVER=TRUE";
					}


					//ADD SQLUSER and SQLPASSWORD 
					if((szArgValue = Utility.Arguments.GetValue(IniUtil.MSDESECTION, "SQLUSER")) != string.Empty)
					{
						this.Args += " SQLUSER=" + szArgValue;
					}

					if((szArgValue = Utility.Arguments.GetValue(IniUtil.MSDESECTION, "SQLPASSWORD")) != string.Empty)
					{
						this.AsterisksOutList.Add(" SQLPASSWORD=\"" + szArgValue + "\"");
						this.Args += " SQLPASSWORD=\"" + szArgValue + "\"";
					}
					else
					{
						// This default matches the SAPWD fallback in InstallMSDE, so the product
						// installer and the database engine agree.
						this.Args += " SQLPASSWORD=AutodeskVault";
					}
				}
				else
				{
					Exception e = new Exception(Utility.ResourceFile.GetString("ErrorMsiNotFound"));
					throw e;
				}

				Utility.LogMessage("----------------------------------",true);
			}
		} //End Constructor Function


		/// <summary>
		/// Runs unless the product code reports Installed; any other state, including unknown, runs
		/// the installer.
		/// </summary>
		public override bool Check()
		{
			bool bReturnValue = true;

			// Check if MSI is installed, if so then no need to run this task
			if(MsiWrapper.MsiQueryProductState(Utility.Arguments.GetValue(IniUtil.BOOTSECTION, "MSIPRODUCTCODE")) == MsiWrapper.MsiInstallState.Installed)
			{
				bReturnValue = false;
			}
			
			return bReturnValue;
		}

	} //End Class InstallServer
} //End Namespace BootStrapper
