using System;
using System.Management;

using Microsoft.Win32;
using BSFrame;
using System.ServiceProcess;
using System.Diagnostics;

namespace BootStrapper
{
	/// <summary>
	/// Summary description for CheckFirewallExistence.
	/// </summary>
	public class CheckFirewallExistence : BSCheck
	{
		/// <summary>
		/// Each row is {process name, display name}. Rows are checked in order and the first
		/// running process wins.
		/// </summary>
		private string[,] m_strKnownFirewalls = new string[,] {{"zlclient","Zone Alarm"}, {"blackice","Black Ice"},{"alg","Windows Firewall"}};

		public CheckFirewallExistence()
		{
			Action = Resources.GetString("CheckFirewallExistence_Action");
			HelpKeyword = "HELPID_CheckFirewallExistence.htm";
		}

		/// <summary>
		/// Returns the display name of the first enabled product reported by the SecurityCenter WMI
		/// namespace. On any error, or if none is enabled, it returns string.Empty.
		/// </summary>
		public static string GetFireWallNameFromSecurityCenter()
		{
			string strFirewallName = string.Empty;
			try
			{
				// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/security/security/firewallproduct.asp
				ManagementPath path = new ManagementPath();
				path.Server = Environment.MachineName;
				path.NamespacePath = @"root\SecurityCenter";
				ManagementScope scope = new ManagementScope(path);
				ObjectQuery query = new ObjectQuery("Select * from FirewallProduct");
				ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
				foreach (ManagementObject queryObj in searcher.Get())
				{
					if ((bool)queryObj["enabled"])
					{
						strFirewallName = queryObj["displayName"].ToString();
						break;
					}
				}
			}
			catch {}

			return strFirewallName;
		}

		public static bool IsServiceRunning(string strServiceName)
		{
			if (strServiceName == null || strServiceName.Trim() == string.Empty)
				return false;

			ServiceController[] services = ServiceController.GetServices();
			foreach(ServiceController service in services)
			{
				if (service.ServiceName.ToLower().Equals(strServiceName.ToLower()))
				{
					if (service.Status == ServiceControllerStatus.Running)
						return true;
					else
						break;
				}
			}

			return false;
		}

		/// <summary>
		/// The firewall counts as on only if SharedAccess is running. It counts as off only if
		/// EnableFirewall reads 0; a missing key or unreadable value leaves it on.
		/// </summary>
		public static bool  IsWindowsFirewallEnabled()
		{
			bool bIsEnabled = true;
			// Look at the registry setting to see if the SharedAccess service is enabled.
			// We don't know how mandatory vs optional works. 
			// In SP2 Network setup wizard will not allow you to uncheck it, 
			// but regedit will let you modifyit, so we will assume that Network Setup wizard
			// uses this registry setting as on/off
			if(IsServiceRunning("SharedAccess"))
			{
				try
				{
					RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile");
					if (key != null)
					{
						int nIsEnabled = int.Parse(key.GetValue("EnableFirewall").ToString());
						if (nIsEnabled == 0)
						{
							bIsEnabled = false;
						}
						key.Close();
					}
				}
				catch {}
			}
			else
			{
				bIsEnabled = false;
			}

			return bIsEnabled;
		}

		public string GetFireWallNameFromProcessList()
		{
			string strName = string.Empty;

			try
			{
				for (int i=0; i < m_strKnownFirewalls.GetLength(0); i++)
				{
					Process[] procs = Process.GetProcessesByName(m_strKnownFirewalls[i,0]);
					if (procs != null && procs.Length > 0)
					{
						strName = m_strKnownFirewalls[i,1];
						break;
					}
				}
			}
			catch {}

			return strName;
		}

		protected override ErrorCodes Run()
		{
			// NotApplicable is kept when no firewall is found. Errors are swallowed and also leave
			// this result.
			Result = ErrorCodes.NotApplicable;
			Utility.LogMessage(Resources.GetString("Information"), true);

			try
			{
				string strFirewallName = GetFireWallNameFromSecurityCenter();
				if (strFirewallName == string.Empty)
				{
					// GetFireWallNameFromSecurityCenter does not aways give the correct results on XP SP2
					// Treat XP SP2 specially
					if (OSType == OS.XP && OSServicePack > 1)
					{
						// Windows FlreWall is built into XP SP2. If it is turned off msconfig will show neither StartUp nor service
						if (IsWindowsFirewallEnabled())
						{
							strFirewallName = "Windows Firewall";
						}
					}
					else
					{
						strFirewallName = GetFireWallNameFromProcessList();
					}
				}

				if (strFirewallName != string.Empty)
				{
					Result = ErrorCodes.InvalidDefaultProxySettings;
					Message = string.Format(Resources.GetString("CheckFirewallExistence_Message"), strFirewallName);
					ToolTip = Resources.GetString("CheckFirewallExistence_ToolTip");
					Utility.LogMessage(Resources.GetString("RESOLUTION_CheckFirewallExistence"), true);
				}
			}
			catch {}

			Utility.LogMessage("  ");
			return Result;
		}
	}
}
