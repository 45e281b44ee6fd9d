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

            bool msiMissing = false;
            try
            {
                MsiWrapper.MsiInstallState installState;
                installState = MsiWrapper.MsiQueryProductState(Utility.Arguments.GetValue(IniUtil.WSESECTION, "WSEPRODUCTCODE"));
                // msiMissing ends up true when the product is not installed or
                // when the query throws.
                if (installState==MsiWrapper.MsiInstallState.Installed)
                {
                     msiMissing = false;
                }
                else
                {
                     msiMissing = true;
                }
            }
            catch (Exception)
            {
                msiMissing = true;
            }

			bool regMissing = false;
			// regMissing is true when the registry value is absent.
			if (m_regKey != null)
			{
				regMissing = false;
			}
			else
			{
				regMissing = true;
			}

			bool binaryMissing = false;
			if (!msiMissing && !regMissing)
			{
				// The assembly is probed only when both the MSI and registry checks found WSE
				// present; binaryMissing is true when loading fails.
				System.Reflection.Assembly wse = System.Reflection.Assembly.LoadWithPartialName("Microsoft.Web.Services2");
				if (wse == null)
				{
					binaryMissing = true;
				}
				else
				{
					binaryMissing = false;
				}
			}
            
			this.Command = Utility.Arguments.GetValue(IniUtil.WSESECTION, "WSECOMMAND" );
			this.Args = "/norestart " + Utility.Arguments.GetValue(IniUtil.WSESECTION, "WSEARGS" ) + " /l*v \"" + Utility.CreateLogFileName("WSE") + "\"";

			if (regMissing || binaryMissing)
			{
				// 1 of the 2 was valid..
				if (!regMissing || !binaryMissing)
				{
					this.Args = this.Args.Replace("/i", " /fa " );
				}
			}
			this.DisplayName = displayname;

		} //End Constructor


		// Check method for WSE
		public override bool Check()
		{
			bool msiMissing = false;
			try
			{
				MsiWrapper.MsiInstallState installState;
				installState = MsiWrapper.MsiQueryProductState(Utility.Arguments.GetValue(IniUtil.WSESECTION, "WSEPRODUCTCODE"));
				if (installState==MsiWrapper.MsiInstallState.Installed)
				{
					msiMissing = false;
				}
				else
				{
					msiMissing = true; 
				}
			}
			catch (Exception)
			{
				msiMissing = true;
			}

			bool regMissing = false;
			if (m_regKey != null)
			{
				regMissing = false;
			}
			else
			{
				regMissing = true;
			}

			bool binaryMissing = false;
			if (!msiMissing && !regMissing)
			{
				System.Reflection.Assembly wse = System.Reflection.Assembly.LoadWithPartialName("Microsoft.Web.Services2");
				if (wse == null)
				{
					binaryMissing = true;
				}
				else
				{
					binaryMissing = false;
				}
			}

			// Returns true when any one of the three probes indicates WSE is missing.
			if (regMissing == false && binaryMissing == false && msiMissing == false)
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
