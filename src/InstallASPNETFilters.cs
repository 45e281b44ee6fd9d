using BSFrame;

namespace BootStrapper
{
	/// <summary>
	/// Summary description for InstallASPNETFilters.
	/// </summary>
	public class InstallASPNETFilters : BSInstall
	{
		//Constructor
		public InstallASPNETFilters(string displayname)
		{
			string szASPRegLocation;
			// No separator is inserted, so the InstallRoot value and ASPCOMMAND together must form
			// a complete path.
			szASPRegLocation = RegistryUtil.GetStringValue(RegistryUtil.Root.LocalMachine,@"SOFTWARE\Microsoft\.NETFramework\", "InstallRoot");

			// Set the ASPNET Installation Command line and arguments

			this.Command = szASPRegLocation + Utility.Arguments.GetValue(IniUtil.ASPFILTERSECTION, "ASPCOMMAND" );
			// Leading space keeps the configured arguments apart from whatever they are appended
			// to.
			this.Args = " " + Utility.Arguments.GetValue(IniUtil.ASPFILTERSECTION, "ASPARGS" );
			this.DisplayName = displayname;
			this.Minimized=true;

		}


		// Check method for ASP.NET 2.0
		public override bool Check()
		{
			CheckIISDotNetInterop objCheck = new CheckIISDotNetInterop();

			// Runs only for NotInstalled; every other extension status skips this task.
			return objCheck.CheckASPNETExtensions() == ASPNETExtensionStatus.NotInstalled;
		}//End Check

	} //End Class InstallASPNETFilters
} //End Namespace BootStrapper
