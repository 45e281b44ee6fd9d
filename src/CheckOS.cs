/*
 * Rejects unsupported operating systems and logs what was found. Run logs the OperatingSystemInfo
 * description, plus the raw CSDVersion string on Windows 2000. It then tests, in order: below NT,
 * below 2000, 2000 before Service Pack 4, XP Home, and XP before Service Pack 1. The first failing
 * test sets the result, and every other system gets success. For 2000 the service pack comes from
 * Win2K_GetOSServicePack reading the registry, while XP uses the OSServicePack property.
 */
using System;
using BSFrame;
using Microsoft.Win32;


namespace BootStrapper
{
	public class CheckOS : BSCheck
	{
		public CheckOS()
		{
			Action = Resources.GetString("CheckOS_Action");
			HelpKeyword = "HELPID_CheckOS.htm";
		}

		/// <summary>
		/// Maps CSDVersion text exactly: Service Pack 3 gives SP_3, an empty string gives SP_0, and
		/// any other text gives NONE. A missing key stays NONE, and a missing value throws in
		/// ToString and is caught, which also gives NONE.
		/// </summary>
		private ServicePack Win2K_GetOSServicePack()
		{
			ServicePack servicePack = ServicePack.NONE;
			try
			{
				//It seems that Windows 2000  has service pack installed in OS Operating System version, but Windows
				//XP and Windows 2003 Server have in the Service Pack property
				RegistryKey regOS = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
				if(null != regOS)
				{
					string strServPack = regOS.GetValue("CSDVersion").ToString();
					regOS.Close();
					if(strServPack!=null && strServPack.Length>0)
					{
						if(strServPack.Equals("Service Pack 1"))
							servicePack = ServicePack.SP_1;
						else if(strServPack.Equals("Service Pack 2"))
							servicePack = ServicePack.SP_2;
						else if(strServPack.Equals("Service Pack 3"))
							servicePack = ServicePack.SP_3;
						else if(strServPack.Equals("Service Pack 4"))
							servicePack = ServicePack.SP_4;
						else if(strServPack.Equals("Service Pack 5"))
							servicePack = ServicePack.SP_5;
						else if(strServPack.Equals("Service Pack 6"))
							servicePack = ServicePack.SP_6;
						else if(strServPack.Equals("Service Pack 7"))
							servicePack = ServicePack.SP_7;
						else if(strServPack.Equals("Service Pack 8"))
							servicePack = ServicePack.SP_8;
						else if(strServPack.Equals("Service Pack 9"))
							servicePack = ServicePack.SP_9;
						else
							servicePack = ServicePack.NONE;
					}
					else
					{
						servicePack = ServicePack.SP_0;
					}
				}
			}
			catch
			{
			}

			return servicePack;
		}
		
		protected override ErrorCodes Run()
		{
			Utility.LogMessage(Resources.GetString("Information"), true);
            Utility.LogMessage(OperatingSystemInfo.GetInstance().ToString());

            if (OSType == OS.WIN2K)
			{
				//Additional info can be got from registry
				try
				{
					RegistryKey regOS = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
					if(null != regOS)
					{
						Utility.LogMessage("Operating System=Windows 2000");
						Utility.LogMessage("Service Pack=" + regOS.GetValue("CSDVersion").ToString());
						regOS.Close();
					}
				}
				catch
				{
				}
			}
			// Success is set only after the logging, and each branch below replaces it with the
			// first failure that matches.
			Result = ErrorCodes.DCC_ERROR_SUCCESS;
			// The less-than tests treat the OS enum as ordered by release, so a smaller value
			// means an older system.
			if(OSType < OS.WINNT)
			{
				Result = ErrorCodes.PMP_ERROR_NT;
				Message = Resources.GetString("CheckOS_NT_Message");
				ToolTip = Resources.GetString("CheckOS_NT_ToolTip");
			}
			else if(OSType < OS.WIN2K)
			{
				// PMP_ERROR_2000
				Result = ErrorCodes.PMP_ERROR_2000;
				Message = Resources.GetString("CheckOS_2000_Message");
				ToolTip = Resources.GetString("CheckOS_2000_ToolTip");
			}
			else if( OSType == OS.WIN2K && Win2K_GetOSServicePack() < ServicePack.SP_4)
			{
				// PMP_ERROR_2000SP
				Result = ErrorCodes.PMP_ERROR_2000SP;
				Message = Resources.GetString("CheckOS_2000SP_Message");
				ToolTip = Resources.GetString("CheckOS_2000SP_ToolTip");
			}
			else if (OSType == OS.WINXP)
			{
				uint VER_SUITE_PERSONAL			= 0x00000200;

				// 0x200 is the personal-suite bit of the suite mask. When it is set, XP fails as
				// the Home edition before its service pack is looked at.
				if (OperatingSystemInfo.GetInstance().SuiteMask > 0U && 
					(OperatingSystemInfo.GetInstance().SuiteMask & VER_SUITE_PERSONAL) != 0)
				{
					// PMP_ERROR_XPHOME
					//It is Windows XP Home OS, but not Professional OS
					Result = ErrorCodes.PMP_ERROR_XPHOME;
					Message = Resources.GetString("CheckOS_XPHome_Message");
					ToolTip = Resources.GetString("CheckOS_XPHome_ToolTip");
				}
				else if (OSServicePack < ServicePack.SP_1)
				{
					// PMP_ERROR_XPSP
					//The operating system service pack must be greater than or
					//equal to Windows XP Service Pack 1
					Result = ErrorCodes.PMP_ERROR_XPSP;
					Message = Resources.GetString("CheckOS_XPSP_Message");
					ToolTip = Resources.GetString("CheckOS_XPSP_ToolTip");
				}
			}

            Utility.LogMessage("  ");

			return Result;
		}
	}
}
