// Stand-in for the host framework BSFrame: Windows Installer's product list. A product is
// installed when its Uninstall key exists; its DisplayVersion is the VersionString.
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BSFrame
{
	public class MsiWrapper
	{
		public enum MsiError
		{
			ERROR_SUCCESS = 0,
			ERROR_MORE_DATA = 234,
			ERROR_UNKNOWN_PRODUCT = 1605,
			ERROR_UNKNOWN_PROPERTY = 1608,
		}

		private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

		public static bool IsProductInstalled(string productCode)
		{
			return RegistryUtil.IsRegKeyExist(RegistryUtil.Root.LOCAL_MACHINE, UninstallKey + productCode);
		}

		/// <summary>
		/// Copies a product property into the ANSI buffer, as MsiGetProductInfo does. On input
		/// length is the buffer size in characters; on output, the value's length. A value that
		/// does not fit with its terminating null gives ERROR_MORE_DATA.
		/// </summary>
		public static MsiError MsiGetProductInfo(string productCode, string property, IntPtr value, ref IntPtr length)
		{
			string text;
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey + productCode))
			{
				if (key == null)
					return MsiError.ERROR_UNKNOWN_PRODUCT;
				if (property != "VersionString" || key.GetValue("DisplayVersion") == null)
					return MsiError.ERROR_UNKNOWN_PROPERTY;
				text = key.GetValue("DisplayVersion").ToString();
			}

			int bufferLength = length.ToInt32();
			length = new IntPtr(text.Length);
			if (text.Length >= bufferLength)
				return MsiError.ERROR_MORE_DATA;

			byte[] bytes = System.Text.Encoding.Default.GetBytes(text + "\0");
			Marshal.Copy(bytes, 0, value, bytes.Length);
			return MsiError.ERROR_SUCCESS;
		}

		/// <summary>
		/// The four parts of a dotted version; missing parts are 0.
		/// </summary>
		public static int[] GetVersion(string version)
		{
			int[] parts = new int[4];
			string[] fields = version.Split('.');
			for (int i = 0; i < parts.Length && i < fields.Length; i++)
				parts[i] = int.Parse(fields[i]);
			return parts;
		}
	}
}
