using BSFrame;

namespace BootStrapper
{
	/// <summary>
	/// Summary description for InstallMDAC.
	/// </summary>
	public class InstallMDAC:BSInstall
	{
		//Constructor
		public InstallMDAC(string displayname)
		{
			// Run the MDAC installer
			this.Command = Utility.Arguments.GetValue(IniUtil.MDACSECTION, "MDACCOMMAND" );
			this.Args = Utility.Arguments.GetValue(IniUtil.MDACSECTION, "MDACARGS" );

			this.DisplayName = displayname;
			this.ForceReboot = true; //We always want these to Reboot

		} //End Constructor


		/// <summary>
		/// Check this install
		/// </summary>
		/// <returns>bool</returns>
		public override bool Check()
		{
			// True means the install runs and a relaunch is queued. When no reboot is expected,
			// the task is skipped entirely.
			if( CheckRebootNeeded.WillRebootBeNeeded() == true )
			{
				// We add our Custom bootstrapper entry to run at next logon... We do this because the 
				// Machine Reboot will only occur after all the bootstrapping has been done.
                string strCommand = Utility.ExecutablePath() + "\\setup.exe REBOOTED=1 " + Utility.Arguments.CreateCmdLineString();
				// Setup is relaunched once at the next logon with REBOOTED=1 and the current
				// arguments. An existing ADMSetup value is overwritten.
				RegistryUtil.SetValue(RegistryUtil.Root.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce", "ADMSetup", strCommand);
				return true;
			}
			return false;
		} //End Check

	} //End Class InstallMDAC
} //End Namespace BootStrapper
