// Stand-in for the host framework BSFrame (not available outside the setup program that loads
// this plug-in): the setup arguments, read from the INI file that the host loads.
using System;
using System.Collections.Generic;
using System.IO;

namespace BSFrame
{
	/// <summary>
	/// The setup arguments: an INI file of sections and keys. Keys before the first section
	/// header form the unnamed section, read with a null or empty section name.
	/// </summary>
	public class Arguments
	{
		private static readonly Arguments instance = new Arguments();
		private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public static Arguments Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Replaces the arguments with those of the INI file at the given path.
		/// </summary>
		public void Load(string path)
		{
			values.Clear();
			string section = string.Empty;
			foreach (string rawLine in File.ReadAllLines(path))
			{
				string line = rawLine.Trim();
				if (line.Length == 0 || line.StartsWith(";"))
					continue;
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					section = line.Substring(1, line.Length - 2).Trim();
					continue;
				}
				int equals = line.IndexOf('=');
				if (equals > 0)
					values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
			}
		}

		/// <summary>
		/// The value of a key in a section; string.Empty when it is missing.
		/// </summary>
		public string GetValue(string section, string key)
		{
			string value;
			return values.TryGetValue((section ?? string.Empty) + "\n" + key, out value) ? value : string.Empty;
		}
	}
}
