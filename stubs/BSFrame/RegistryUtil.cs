// Stand-in for the host framework BSFrame: a thin wrapper over Microsoft.Win32.Registry.
using Microsoft.Win32;

namespace BSFrame
{
	public class RegistryUtil
	{
		public enum Root
		{
			LOCAL_MACHINE,
			LocalMachine = LOCAL_MACHINE,
		}

		private static RegistryKey OpenKey(Root root, string key)
		{
			return Registry.LocalMachine.OpenSubKey(key.TrimEnd('\\'));
		}

		public static bool IsRegKeyExist(Root root, string key)
		{
			using (RegistryKey regKey = OpenKey(root, key))
			{
				return regKey != null;
			}
		}

		public static bool ValueExists(Root root, string key, string name)
		{
			return GetValue(root, key, name) != null;
		}

		/// <summary>
		/// The value, or null when the key or the value is missing.
		/// </summary>
		public static object GetValue(Root root, string key, string name)
		{
			using (RegistryKey regKey = OpenKey(root, key))
			{
				return regKey == null ? null : regKey.GetValue(name);
			}
		}

		/// <summary>
		/// The value as a string, or string.Empty when the key or the value is missing.
		/// </summary>
		public static string GetStringValue(Root root, string key, string name)
		{
			object value = GetValue(root, key, name);
			return value == null ? string.Empty : value.ToString();
		}
	}
}
