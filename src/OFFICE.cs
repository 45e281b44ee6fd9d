/*
 * Runs an install described by the OFFICE section, but only on machines where a registry key for
 * Office version 9.0, 10.0 or 11.0 was found.
 */
using System;
using BSFrame;

namespace BootStrapper
{
	public class OFFICE : BSInstall
	{
		private bool m_bOfficeRegKeyFound = false;
		
		public OFFICE()
		{
			RetrieveGeneralParameters("OFFICE");
			PrepareCommandAndArgs(Arguments.Instance.GetValue("OFFICE", "INSTALL_CMD"),
				"/norestart " + Arguments.Instance.GetValue("OFFICE", "INSTALL_CMD_ARGS"));

			IfQuietModeAddBackslashQ();

			EnsureLogFolderExists();
			// Only the value yes, in any letter case, turns the flag on; any other value leaves it
			// false.
			ForceReboot = Arguments.Instance.GetValue("OFFICE", 
				"EDM_FORCE_REBOOT").ToLower() == "yes"? true:false;

			DelayReboot = Arguments.Instance.GetValue("OFFICE", 
				"EDM_DELAYREBOOT").ToLower() == "yes"? true:false;

			// DelayReboot is also forced on when /norestart appears anywhere in Args, in any
			// letter case.
			if (!DelayReboot && Args.ToLower().IndexOf("/norestart") > -1)
			{
				DelayReboot = true;
			}

            // Any one of the three version keys is enough; they are read once here and Check
            // reuses the result.
            if (RegistryUtil.IsRegKeyExist(RegistryUtil.Root.LOCAL_MACHINE, @"SOFTWARE\Microsoft\Office\9.0"))
                m_bOfficeRegKeyFound = true;

            if (RegistryUtil.IsRegKeyExist(RegistryUtil.Root.LOCAL_MACHINE, @"SOFTWARE\Microsoft\Office\10.0"))
                m_bOfficeRegKeyFound = true;

            if (RegistryUtil.IsRegKeyExist(RegistryUtil.Root.LOCAL_MACHINE, @"SOFTWARE\Microsoft\Office\11.0"))
                m_bOfficeRegKeyFound = true;
		}
		
		public override bool Check()
		{
			if (!m_bOfficeRegKeyFound)
			{
				return false;
			}

			return base.Check();
		}

	}
}	
