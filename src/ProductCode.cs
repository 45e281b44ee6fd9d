/*
 * Runs a generic install described by the argument section the caller names, reading its command,
 * arguments and reboot settings; /norestart in the arguments also turns on DelayReboot.
 */
using System;
using BSFrame;
using System.Windows.Forms;

namespace BootStrapper
{
	public class ProductCode : BSInstall
	{
		public ProductCode(string section)
		{
			RetrieveGeneralParameters(section);
			PrepareCommandAndArgs(Arguments.Instance.GetValue(section, "INSTALL_CMD"),
				Arguments.Instance.GetValue(section, "INSTALL_CMD_ARGS"));

			IfQuietModeAddBackslashQ();

			EnsureLogFolderExists();
			ForceReboot = Arguments.Instance.GetValue(section, 
				"EDM_FORCE_REBOOT").ToLower() == "yes"? true:false;

			DelayReboot = Arguments.Instance.GetValue(section, 
				"EDM_DELAYREBOOT").ToLower() == "yes"? true:false;

			if (!DelayReboot && Args.ToLower().IndexOf("/norestart") > -1)
			{
				DelayReboot = true;
			}

		}
	}
}	
