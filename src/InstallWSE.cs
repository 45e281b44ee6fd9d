using System;
using BSFrame;

namespace BootStrapper
{
	/// <summary>
	/// Summary description for InstallWSE.
	/// </summary>
	public class InstallWSE:BSInstall
	{
		private string m_regKey;

		//Constructor
		public InstallWSE(string displayname)
		{
			// Read once here; Check reuses this value instead of reading the registry again.
			m_regKey = RegistryUtil.GetValue(RegistryUtil.Root.LocalMachine, Utility.Arguments.GetValue(IniUtil.WSESECTION, "WSEREG"), Utility.Arguments.GetValue(IniUtil.WSESECTION, "WSEVAR")) as string;

            bool msiInstalled = false;
            try
            {
                MsiWrapper.MsiInstallState installState;
                installState = MsiWrapper.MsiQueryProductState(Utility.Arguments.GetValue(IniUtil.WSESECTION, "WSEPRODUCTCODE"));
                // Despite its name, msiInstalled ends up true when the product is not installed or
                // when the query throws.
                if (installState==MsiWrapper.MsiInstallState.Installed)
                {
                     msiInstalled = false;
                }
                else
                {
                     msiInstalled = true;
                }
            }
            catch (Exception)
            {
                msiInstalled = true;
            }

			bool regInstalled = false;
			// regInstalled is true when the registry value is absent.
			if (m_regKey != null)
			{
				regInstalled = false;
			}
			else
			{
				regInstalled = true;
			}

			bool binaryInstalled = false;
			if (!msiInstalled && !regInstalled)
			{
				// The assembly is probed only when both the MSI and registry checks found WSE
				// present; binaryInstalled is true when loading fails.
				System.Reflection.Assembly wse = System.Reflection.Assembly.LoadWithPartialName("Microsoft.Web.Services2");
				if (wse == null)
				{
					binaryInstalled = true;
				}
				else
				{
					binaryInstalled = false;
				}
			}
            
			this.Command = Utility.Arguments.GetValue(IniUtil.WSESECTION, "WSECOMMAND" );
			this.Args = "/norestart " + Utility.Arguments.GetValue(IniUtil.WSESECTION, "WSEARGS" ) + " /l*v \"" + Utility.CreateLogFileName("WSE") + "\"";

			if (regInstalled || binaryInstalled)
			{
				// 1 of the 2 was valid..
				if (!regInstalled || !binaryInstalled)
				{
					this.Args = this.Args.Replace("/i", " /fa " );
				}
			}
			this.DisplayName = displayname;

		} //End Constructor


		// Check method for WSE
		public override bool Check()
		{
			bool msiInstalled = false;
			try
			{
				MsiWrapper.MsiInstallState installState;
				installState = MsiWrapper.MsiQueryProductState(Utility.Arguments.GetValue(IniUtil.WSESECTION, "WSEPRODUCTCODE"));
				if (installState==MsiWrapper.MsiInstallState.Installed)
				{
					msiInstalled = false;
				}
				else
				{
					msiInstalled = true; 
				}
			}
			catch (Exception)
			{
				msiInstalled = true;
			}

			bool regInstalled = false;
			if (m_regKey != null)
			{
				regInstalled = false;
			}
			else
			{
				regInstalled = true;
			}

			bool binaryInstalled = false;
			if (!msiInstalled && !regInstalled)
			{
				System.Reflection.Assembly wse = System.Reflection.Assembly.LoadWithPartialName("Microsoft.Web.Services2");
				if (wse == null)
				{
					binaryInstalled = true;
				}
				else
				{
					binaryInstalled = false;
				}
			}

			// Returns true when any one of the three probes indicates WSE is missing.
			if (regInstalled == false && binaryInstalled == false && msiInstalled == false)
			{
				return false;
			}
			else
			{
				return true;
			}
		}//End Check

	} //End Class InstallWSE
} //End Namespace BootStrapper
