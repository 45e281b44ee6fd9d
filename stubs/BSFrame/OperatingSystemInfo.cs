// Stand-in for the host framework BSFrame: the facts about Windows, IIS, IE and MDAC, read from
// the registry where Windows keeps them.
using System;

namespace BSFrame
{
	public class OperatingSystemInfo
	{
		private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
		private const string ProductOptionsKey = @"SYSTEM\CurrentControlSet\Control\ProductOptions";
		private const string InetStpKey = @"SOFTWARE\Microsoft\InetStp";

		public readonly string Version;
		public readonly string CSDVersion;
		public readonly string ProductType;
		public readonly uint SuiteMask;
		public readonly uint OperatingSystemSKU;

		private OperatingSystemInfo()
		{
			Version = RegistryUtil.GetStringValue(RegistryUtil.Root.LOCAL_MACHINE, CurrentVersionKey, "CurrentVersion");
			CSDVersion = RegistryUtil.GetStringValue(RegistryUtil.Root.LOCAL_MACHINE, CurrentVersionKey, "CSDVersion");
			ProductType = RegistryUtil.GetStringValue(RegistryUtil.Root.LOCAL_MACHINE, ProductOptionsKey, "ProductType");

			string[] suites = RegistryUtil.GetValue(RegistryUtil.Root.LOCAL_MACHINE, ProductOptionsKey, "ProductSuite") as string[] ?? new string[0];
			foreach (string suite in suites)
			{
				switch (suite)
				{
					case "Small Business": SuiteMask |= 0x0001; break;
					case "Enterprise": SuiteMask |= 0x0002; break;
					case "BackOffice": SuiteMask |= 0x0004; break;
					case "CommunicationServer": SuiteMask |= 0x0008; break;
					case "Terminal Server": SuiteMask |= 0x0010; break;
					case "Small Business(Restricted)": SuiteMask |= 0x0020; break;
					case "DataCenter": SuiteMask |= 0x0080; break;
					case "Personal": SuiteMask |= 0x0200; break;
					case "Blade": SuiteMask |= 0x0400; break;
					case "Storage Server": SuiteMask |= 0x2000; break;
					case "Compute Server": SuiteMask |= 0x4000; break;
					case "WH Server": SuiteMask |= 0x8000; break;
				}
			}

			switch (RegistryUtil.GetStringValue(RegistryUtil.Root.LOCAL_MACHINE, CurrentVersionKey, "EditionID"))
			{
				case "ServerDatacenterCore": OperatingSystemSKU = 12; break;
				case "ServerStandardCore": OperatingSystemSKU = 13; break;
				case "ServerEnterpriseCore": OperatingSystemSKU = 14; break;
				case "ServerMediumBusinessManagement": OperatingSystemSKU = 30; break;
				case "ServerMediumBusinessSecurity": OperatingSystemSKU = 31; break;
				case "ServerMediumBusinessMessaging": OperatingSystemSKU = 32; break;
			}
		}

		/// <summary>
		/// The facts as the registry holds them now.
		/// </summary>
		public static OperatingSystemInfo GetInstance()
		{
			return new OperatingSystemInfo();
		}

		public bool IsDomainController()
		{
			return ProductType == "LanmanNT";
		}

		public static OS GetOSType()
		{
			OperatingSystemInfo info = GetInstance();
			Version version;
			if (!System.Version.TryParse(info.Version, out version))
				return OS.OlderThanXP;
			bool desktop = info.ProductType == "WinNT";
			int number = version.Major * 10 + version.Minor;

			if (number >= 100)
				return OS.WIN10_INT;
			if (number >= 62)
				return desktop ? OS.WinDesk_Win8 : OS.WinServ_Win2012;
			if (number == 61)
				return desktop ? OS.WinDesk_Win7 : OS.WinServ_Win2008x64;
			if (number == 60 && desktop)
				return GetOSServicePack() >= ServicePack.ServicePack1 ? OS.WINDOWS_VISTASP1 : OS.WinDesk_Vista;
			if (number == 60)
				return Is64BitWindows() ? OS.WinServ_Win2008x64 : OS.WinServ_Win2008;
			if (number == 52)
				return desktop ? OS.WinDesk_WinXP : OS.WinServ_Win2003;
			if (number == 51)
				return OS.WinDesk_WinXP;
			return OS.OlderThanXP;
		}

		/// <summary>
		/// The service pack number in CSDVersion ("Service Pack 2"); none is 0.
		/// </summary>
		public static ServicePack GetOSServicePack()
		{
			string digits = new string(Array.FindAll(GetInstance().CSDVersion.ToCharArray(), char.IsDigit));
			return digits.Length == 0 ? ServicePack.None : (ServicePack)int.Parse(digits);
		}

		public static bool Is64BitWindows()
		{
			return Environment.Is64BitOperatingSystem;
		}

		public static IISVer GetIISVersion()
		{
			object major = RegistryUtil.GetValue(RegistryUtil.Root.LOCAL_MACHINE, InetStpKey, "MajorVersion");
			return major == null ? IISVer.NOT_INSTALLED : (IISVer)Convert.ToInt32(major);
		}

		/// <summary>
		/// The IIS 6 metabase compatibility of IIS 7 and later is installed.
		/// </summary>
		public static bool ValidateIIS7MetabaseAccess()
		{
			object metabase = RegistryUtil.GetValue(RegistryUtil.Root.LOCAL_MACHINE, InetStpKey + @"\Components", "Metabase");
			return metabase != null && Convert.ToInt32(metabase) == 1;
		}

		public static bool IsIISValidVersion()
		{
			return GetIISVersion() >= IISVer.IIS5;
		}

		public static string GetIEVersion()
		{
			string version = RegistryUtil.GetStringValue(RegistryUtil.Root.LOCAL_MACHINE, @"SOFTWARE\Microsoft\Internet Explorer", "svcVersion");
			return version != string.Empty ? version : RegistryUtil.GetStringValue(RegistryUtil.Root.LOCAL_MACHINE, @"SOFTWARE\Microsoft\Internet Explorer", "Version");
		}

		public static string GetMDACVersion()
		{
			return RegistryUtil.GetStringValue(RegistryUtil.Root.LOCAL_MACHINE, @"SOFTWARE\Microsoft\DataAccess", "FullInstallVer");
		}

		public override string ToString()
		{
			return string.Format("OS {0} (version {1}, {2}, {3}, suite mask 0x{4:X}, SKU {5}, {6}); IIS {7}; IE {8}; MDAC {9}",
				GetOSType(), Version, CSDVersion == string.Empty ? "no service pack" : CSDVersion, ProductType,
				SuiteMask, OperatingSystemSKU, Is64BitWindows() ? "64-bit" : "32-bit",
				GetIISVersion() == IISVer.NOT_INSTALLED ? "not installed" : ((int)GetIISVersion()).ToString(),
				GetIEVersion(), GetMDACVersion());
		}
	}
}
