/*
 * Builds the SQL Server 2005 Express setup command from the SQL2005EXPRESS section. When a local
 * instance already exists, it asks for an engine upgrade of that instance. Otherwise it installs
 * all features as a new instance with a password, security mode and data folder.
 */
using System;
using BSFrame;

namespace BootStrapper
{
	public class SQL2005EXPRESS : BSInstall
	{
		public SQL2005EXPRESS()
		{
			RetrieveGeneralParameters("SQL2005EXPRESS");
			// Prepare the command and args
			PrepareCommandAndArgs(Arguments.Instance.GetValue("SQL2005EXPRESS", "INSTALL_CMD"),
				Arguments.Instance.GetValue("SQL2005EXPRESS", "INSTALL_CMD_ARGS"));

			// An existing instance needs only UPGRADE and INSTANCENAME; the password, security and
			// folder settings apply only to a new instance.
			if (AutodeskVaultInstance.IsLocalAutodeskVaultInstanceFound())
			{
				Args += " UPGRADE=SQL_Engine ";

				// Set the INSTANCENAME
				Args += " INSTANCENAME=\"" + GetInstanceName() + "\" ";
			}
			else // add a new instance
            { 
                Args += " ADDLOCAL=ALL ";

				// Set the INSTANCENAME
				Args += " INSTANCENAME=\"" + GetInstanceName() + "\" ";

				// Set the SAPWD
				string password = Arguments.Instance.GetValue("SQL2005EXPRESS", "EDM_MSDE_SAPWD");
				if (password == string.Empty)
					password = "SA_PASSWORD_PLACEHOLDER";
				string argToMask = " SAPWD=\"" + password + "\"";

				AsterisksOutList.Add(argToMask);
				Args += argToMask;

				// Set the SECURITYMODE
				string authentication = Arguments.Instance.GetValue("SQL2005EXPRESS", "EDM_MSDE_SECURITYMODE");
				if (authentication != string.Empty)
				{
					argToMask = " SECURITYMODE=\"" + authentication + "\" ";
					Args += argToMask;
				}

				// Set INSTALLDATADIR (i.e. DB Data File Path)
				if (Arguments.Instance.GetValue("SQL2005EXPRESS", "DATADIR") != string.Empty)
				{
					string targetDir = Arguments.Instance.GetValue("SQL2005EXPRESS", "DATADIR");
					// A value already ending in a quote is appended as is, and anything else is
					// wrapped in quotes.
					if (targetDir.EndsWith("\""))
						Args += " INSTALLDATADIR=" + targetDir;
					else
						Args += " INSTALLDATADIR=\"" + targetDir + "\"";
				}
			}

			IfQuietModeAddBackslashQ();

			EnsureLogFolderExists();
		}

		/// <summary>
		/// Uses the same fallback and uppercasing as MSDE.GetInstanceName, but reads from the
		/// SQL2005EXPRESS section.
		/// </summary>
		public static string GetInstanceName()
		{
			string instName = Arguments.Instance.GetValue("SQL2005EXPRESS", "EDM_MSDE_INSTANCENAME");
			if (instName == null || instName.Length == 0)
			{
				instName = "AUTODESKVAULT";
			}

			return instName.ToUpper();
		}



		/// <summary>
		/// Returns true in both branches, so the install always runs; only a missing local instance
		/// also sets StartMSDE.StartProperty.
		/// </summary>
		public override bool Check()
		{
			bool install = true;

			// Check for a current instance of SQL2005
			bool  machineHasAVInstance = AutodeskVaultInstance.IsLocalAutodeskVaultInstanceFound();
			
			if (machineHasAVInstance)
			{
				install = true;
			}
			else
			{
				StartMSDE.StartProperty = true;
				install = true;
			}

			return install;
		}
	}
}
