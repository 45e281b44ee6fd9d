using BSFrame;

namespace BootStrapper
{
	/// <summary>
	/// Summary description for InstallMSXML.
	/// </summary>
	public class InstallMSXML:BSInstall
	{
		//Constructor
		public InstallMSXML(string displayname)
		{
			// Set the MSXML Installation Command line and arguments

			this.Command = Utility.Arguments.GetValue(IniUtil.MSXMLSECTION, "MSXMLCOMMAND" );
			this.Args = Utility.Arguments.GetValue(IniUtil.MSXMLSECTION, "MSXMLARGS" ) + " /l*v \""+Utility.CreateLogFileName("MSXML")+"\"";
			this.DisplayName = displayname;

		}


		// Check method for MSXML
		public override bool Check()
		{
			//Just check for the prescence of the regkey entry that we are told to do this for
			if( RegistryUtil.GetValue(RegistryUtil.Root.ClassesRoot, Utility.Arguments.GetValue(IniUtil.MSXMLSECTION, "MSXMLREG"), string.Empty) == null)
			{
					// Install when the configured ClassesRoot key has no default value.
					return true;
			}
			return false;
		}//End Check

	} //End Class InstallMSXML
} //End Namespace BootStrapper
