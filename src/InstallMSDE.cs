using System;
using BSFrame;

namespace BootStrapper
{
	/// <summary>
	/// Summary description for InstallMSDE.
	/// </summary>
	public class InstallMSDE:BSInstall
	{
		//Constructor
		public InstallMSDE(string displayname)
		{
			this.Command = Utility.Arguments.GetValue(IniUtil.MSDESECTION, "MSDECOMMAND" );
			this.Args =  string.Empty;
						

			// Add SAPWD Parameter... make sure we have one in the System.ini as well, if not,
			// Just use the default.
			if( Utility.Arguments.GetValue(IniUtil.MSDESECTION, "SQLPASSWORD" ) != string.Empty)
			{
				// The exact substring appended to Args is also added to AsterisksOutList, so the
				// two strings must stay identical.
				this.AsterisksOutList.Add(" SAPWD=\"" + Utility.Arguments.GetValue(IniUtil.MSDESECTION, "SQLPASSWORD" ) + "\"");
				this.Args += " SAPWD=\"" + Utility.Arguments.GetValue(IniUtil.MSDESECTION, "SQLPASSWORD" ) + "\"";  
			}
			else
			{
				this.AsterisksOutList.Add(" SAPWD=\"AutodeskVault\"" );
				this.Args += " SAPWD=\"AutodeskVault\"";  

			}
			

			// Add the InstanceName
			this.Args += " INSTANCENAME=\"" + InstallMSDE.GetInstanceName() + "\" ";

			// Add the Security Mode
			if( Utility.Arguments.GetValue(IniUtil.MSDESECTION, "MSDESECURITYMODE" ) != string.Empty)
				this.Args += Utility.Arguments.GetValue(IniUtil.MSDESECTION, "MSDESECURITYMODE" ); 


			// A value that already ends in a quote is taken as pre-quoted and appended as is.
			// Otherwise it is wrapped, so C:\Data becomes DATADIR="C:\Data".
			if( Utility.Arguments.GetValue(IniUtil.MSDESECTION, "MSDEDATADIR" ) != string.Empty)
			{
				string myDir = Utility.Arguments.GetValue(IniUtil.MSDESECTION, "MSDEDATADIR" ).ToString();
				if(myDir.EndsWith("\""))
					this.Args += " DATADIR=" + myDir;
				else
					this.Args += " DATADIR=\"" + myDir + "\"";
			}

			if( Utility.Arguments.GetValue(IniUtil.MSDESECTION, "MSDETARGETDIR" ) != string.Empty) 
			{
				string myDir = Utility.Arguments.GetValue(IniUtil.MSDESECTION, "MSDETARGETDIR" ).ToString();
				if(myDir.EndsWith("\""))
					this.Args += " TARGETDIR=" + myDir;
				else
					this.Args += " TARGETDIR=\"" + myDir + "\"";
			}

			// Add any other parameters
			if( Utility.Arguments.GetValue(IniUtil.MSDESECTION, "MSDEOTHERARGS" ) != string.Empty )
				this.Args += " " + Utility.Arguments.GetValue(IniUtil.MSDESECTION, "MSDEOTHERARGS" );
            
			// Ouput the verbose output to the log file...
			this.Args += " /l*v \"" + Utility.CreateLogFileName("MSDE")+"\"";

			this.DisplayName = displayname;
			// The reboot decision is fixed when this object is constructed, not when the install
			// runs.
			this.ForceReboot = CheckRebootNeeded.WillRebootBeNeeded();

		} //End Constructor

		// This function returns the instance name to use for MSDE to be installed or installed. 
		// We currently use the default of "AUTODESKVAULT"
		public static string GetInstanceName()
		{
			// The local starts empty, so the fallback always applies and the result is always
			// AUTODESKVAULT.
			string szInstanceName = String.Empty;      
			if (szInstanceName == null || szInstanceName.Length == 0)
				szInstanceName = "AUTODESKVAULT";
                    
			return szInstanceName.ToUpper();
		}
    
		/// <summary>
		/// Check this install
		/// This just assigns the need to start MSDE... It does not start this
		/// service because MSDE is always running at this point due to the necissity
		/// of it to already be running prior to any install detections
		/// </summary>
		/// <returns>bool</returns>
		public override bool Check()
		{
			// Returns false when an existing instance is found. Otherwise it returns true and
			// raises the start flag, which takes effect only if the start task's Check runs after
			// this one.
			bool bReturnValue = false;

			//Check for an instance of Vault using SQL Server... if a SQL Server exists, we cannot run this
			if(CheckAutodeskVaultInstance.IsAutodeskVaultInstanceFound() == true)
			{
				return bReturnValue;
			}

			bReturnValue = true;
			InstallStartMSDE.StartMSDE = true;

			return bReturnValue;
		} //End Check

	} //End Class InstallMSDE
} //End Namespace BootStrapper
