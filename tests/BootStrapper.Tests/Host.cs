using System;
using System.Collections.Generic;
using System.IO;
using BSFrame;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BootStrapper.Tests
{
	/// <summary>
	/// Does the host's part for a test: loads the setup INI and writes the Windows facts into the
	/// registry (under Mono, files in /etc/mono/registry). The keys a test writes are removed after it.
	/// </summary>
	public abstract class Host : IDisposable
	{
		private readonly List<string> keys = new List<string>();
		protected readonly string Folder = Path.Combine(Path.GetTempPath(), "bs-test-" + Guid.NewGuid().ToString("N"));

		protected Host()
		{
			Directory.CreateDirectory(Folder);
			Ini(string.Empty);
		}

		/// <summary>
		/// Loads an INI file with these lines; [SETUP] LOG_FOLDER points into the test's folder.
		/// </summary>
		protected void Ini(string text)
		{
			string path = Path.Combine(Folder, "setup.ini");
			File.WriteAllText(path, text + "\n[SETUP]\nLOG_FOLDER=" + Path.Combine(Folder, "logs"));
			Arguments.Instance.Load(path);
		}

		/// <summary>
		/// Sets a value under HKEY_LOCAL_MACHINE; a null name only creates the key.
		/// </summary>
		protected void Reg(string key, string name, object value)
		{
			keys.Add(key);
			using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(key))
			{
				if (name != null)
					regKey.SetValue(name, value);
			}
		}

		/// <summary>
		/// Windows facts: CurrentVersion, service pack, ProductType and ProductSuite names.
		/// </summary>
		protected void Windows(string version, string servicePack, string productType, params string[] suites)
		{
			Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentVersion", version);
			Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion", servicePack);
			Reg(@"SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType", productType);
			Reg(@"SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductSuite", suites);
		}

		protected void Iis(int majorVersion)
		{
			Reg(@"SOFTWARE\Microsoft\InetStp", "MajorVersion", majorVersion);
		}

		public virtual void Dispose()
		{
			foreach (string key in keys)
				Registry.LocalMachine.DeleteSubKeyTree(key, false);
			Directory.Delete(Folder, true);
		}
	}
}
