/*
 * Builds the command line for the MSDE setup from the MSDE argument section. It appends the
 * password, instance name, security mode, data and install folders and any extra arguments. Check
 * decides whether it runs, based on setup type, the base check and whether a local instance
 * already exists.
 */
using System;
using BSFrame;
using Microsoft.Win32;

namespace BootStrapper
{
	public class MSDE : BSInstall
	{
		public MSDE()
		{
			RetrieveGeneralParameters("MSDE");
			// Prepare the command and args
			PrepareCommandAndArgs(Arguments.Instance.GetValue("MSDE", "INSTALL_CMD"),
				Arguments.Instance.GetValue("MSDE", "INSTALL_CMD_ARGS"));

		

			// Set the SAPWD
            string password = Arguments.Instance.GetValue("MSDE", "EDM_MSDE_SAPWD");
            // An empty configured password falls back to a fixed default.
            if (password == string.Empty)
				password = "SA_PASSWORD_PLACEHOLDER";
			string argToMask = " SAPWD=\"" + password + "\"";

			// The same fragment, leading space included, goes into both AsterisksOutList and Args,
			// so the list entry matches the text in Args exactly.
			AsterisksOutList.Add(argToMask);
			Args += argToMask;

			// Set the INSTANCENAME
			Args += " INSTANCENAME=\"" + GetInstanceName() + "\" ";

			// Set the SECURITYMODE
            string authentication = Arguments.Instance.GetValue("MSDE", "EDM_MSDE_SECURITYMODE");
            if (authentication != string.Empty)
			{
				argToMask = "SECURITYMODE=\"" + authentication + "\" ";
				AsterisksOutList.Add(argToMask);
				Args += argToMask;
			}
			

			// Set DATADIR (i.e. DB Data File Path)
			if (Arguments.Instance.GetValue("MSDE", "DATADIR") != string.Empty)
			{
				string targetDir = Arguments.Instance.GetValue("MSDE", "DATADIR");
				// A value already ending in a quote is taken as quoted and appended as is.
				// Anything else is wrapped, e.g. C:\Data becomes DATADIR="C:\Data".
				if (targetDir.EndsWith("\""))
					Args += " DATADIR=" + targetDir;
				else
					Args += " DATADIR=\"" + targetDir + "\"";
			}

			//Set the TargetDir(i.e. Install Path) for the prereq
			if (Arguments.Instance.GetValue("MSDE", "TARGETDIR") != string.Empty)
			{
			    string targetDir = Arguments.Instance.GetValue("MSDE", "TARGETDIR");
				if (targetDir.EndsWith("\""))
					Args += " TARGETDIR=" + targetDir;
				else
					Args += " TARGETDIR=\"" + targetDir + "\"";
			}


			// other args
		    if (Arguments.Instance.GetValue("MSDE", "OTHERARGS") != string.Empty)
			{
				Args += " " + Arguments.Instance.GetValue("MSDE", "OTHERARGS");
			}


			IfQuietModeAddBackslashQ();

			EnsureLogFolderExists();
			ForceReboot = RebootNeeded.WillRebootBeNeeded();			
		}

		public static string GetInstanceName()
		{
			string instName = Arguments.Instance.GetValue("MSDE", "EDM_MSDE_INSTANCENAME");
			// Null or empty falls back to the default name, and the result is always uppercased,
			// e.g. vault becomes VAULT.
			if (instName == null || instName.Length == 0)
			{
				instName = "AUTODESKVAULT";
			}
			return instName.ToUpper();
		}
		
		public override bool Check()
		{
			// For non-server setups, true from the base check runs the install; for SERVER setups
			// the base check is skipped. Otherwise the install runs only when no local instance is
			// found, and that case also sets StartMSDE.StartProperty.
			if (InstallSetupType != SetupType.SERVER && base.Check()) // need to be installed
			{
				return true;
			}

			if (!AutodeskVaultInstance.IsLocalAutodeskVaultInstanceFound())
			{
				StartMSDE.StartProperty = true;
				return true;
			}

			return false;
		}
	}
}
