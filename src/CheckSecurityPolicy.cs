using System;
using System.Management;
using System.DirectoryServices;
using BSFrame;
using Microsoft.Win32;

namespace BootStrapper
{
	public class CheckSecurityPolicy : BSFrame.BSCheck
	{
		/// <summary>
		/// These are the forceguest values: 0 is the classic model, and 1 is guest only.
		/// </summary>
		private readonly int LSA_CLASSIC = 0;
		private readonly int LSA_GUEST_ONLY = 1;


		public CheckSecurityPolicy():base()
		{
			this.Action = BootStrapper.Resources.GetString("CheckSecurityPolicy_Action");
			this.HelpKeyword = "HELPID_CheckSecurityPolicy.htm";
		}

		private bool IsPartOfWorkGroup()
		{
			bool retFlag = false;

			try
			{
				ManagementClass computer = new ManagementClass("Win32_ComputerSystem");
				foreach (ManagementObject comp in computer.GetInstances())
				{
					// Several instances are OR'ed, so any instance outside a domain marks the
					// machine a workgroup member.
					if (comp["PartOfDomain"] != null)
					{
						bool partOfdomain = (bool)comp["PartOfDomain"];
						if (!partOfdomain)
						{
							retFlag = true;
						}
					}
				}
			}
			catch { }

			return retFlag;
		}

		/// <summary>
		/// This alternative ADSI test is not called by Run.
		/// </summary>
		private bool IsPartOfWorkGroupADSI()
		{
			bool retVal = false;

			try
			{
				DirectoryEntry localDomainEntry = new DirectoryEntry("WinNT://" + Environment.UserDomainName);
				ActiveDs.IADsDomain adsLocalDomain = (ActiveDs.IADsDomain)localDomainEntry.NativeObject;
				// Get basic information about the domain.
				retVal = adsLocalDomain.IsWorkgroup;
			}
			catch
			{
				// Some how call to get IsWorkgroup fails. We check to see if UserDomainName match
				// the MachineName. If so, we treat it as in Workgroup.
				if (Environment.MachineName == Environment.UserDomainName)
				{
					retVal = true;
				}
			}

			return retVal;
		}


		protected override BSFrame.ErrorCodes Run()
		{
			this.Result = BSFrame.ErrorCodes.CANCELLED;

			BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("Information"), true);

			// Applies only to OS LH machines in a workgroup. Everything else stays CANCELLED.
			if (this.OSType == BSFrame.OS.LH && IsPartOfWorkGroup())
			{
				this.Result = BSFrame.ErrorCodes.SUCCESS;
				// Get the network access setting first
				RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa");
				// consider it is not set, ok to continue 
				if (regKey == null)
				{
					this.Result = BSFrame.ErrorCodes.CHECK_FAILED_INFORMATION_EXCLAMATION;
				}
				else
				{
					// A missing forceguest value reads as -1, so it is reported as a missing key is.
					int lsaSetting = (int)regKey.GetValue("forceguest", -1);
					// Guest only warns, and any other non-classic value is only informational.
					if (lsaSetting != LSA_CLASSIC)
					{
						if (lsaSetting == LSA_GUEST_ONLY)
						{
							this.Result = BSFrame.ErrorCodes.CHECK_FAILED_WARN;
						}
						else
						{
							this.Result = BSFrame.ErrorCodes.CHECK_FAILED_INFORMATION_EXCLAMATION;
						}
					}
				}

				if (this.Result == BSFrame.ErrorCodes.CHECK_FAILED_INFORMATION_EXCLAMATION
					|| this.Result == BSFrame.ErrorCodes.CHECK_FAILED_WARN)
				{
					this.Message = BootStrapper.Resources.GetString("CheckSecurityPolicy_Message");
					this.ToolTip = BootStrapper.Resources.GetString("CheckSecurityPolicy_ToolTip");
					BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("RESOLUTION_CheckSecurityPolicy"), true);
				}
			}
			BSFrame.Utility.LogMessage("  ");
			return this.Result;
		}
	}
}
