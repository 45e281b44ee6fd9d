// Stand-in for the host framework BSFrame: the host's helpers and its own few strings.
using System;
using System.IO;
using System.Resources;

namespace BSFrame
{
	public class Utility
	{
		/// <summary>
		/// The framework's own strings (Strings.resx of this assembly).
		/// </summary>
		public static readonly ResourceManager ResourceFile =
			new ResourceManager("BSFrame.Strings", typeof(Utility).Assembly);

		/// <summary>
		/// Quiet mode: [SETUP] QUIET = yes in the setup arguments.
		/// </summary>
		public static bool QuietMode()
		{
			return Arguments.Instance.GetValue("SETUP", "QUIET").ToLower() == "yes";
		}

		/// <summary>
		/// Passive mode: [SETUP] PASSIVE = yes in the setup arguments.
		/// </summary>
		public static bool PassiveMode()
		{
			return Arguments.Instance.GetValue("SETUP", "PASSIVE").ToLower() == "yes";
		}

		/// <summary>
		/// A new file name in the log folder: prefix, timestamp, ".log".
		/// </summary>
		public static string CreateLogFileName(string prefix)
		{
			Directory.CreateDirectory(LogUtil.LogFolder);
			return Path.Combine(LogUtil.LogFolder, prefix + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".log");
		}

		/// <summary>
		/// The framework's text for a value, such as a result code; the value's name when it has none.
		/// </summary>
		public static string ConvertObjectToResString(object value)
		{
			return ResourceFile.GetString(value.ToString()) ?? value.ToString();
		}
	}
}
