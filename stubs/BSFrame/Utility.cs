// Stand-in for the host framework BSFrame: the host's helpers and its own few strings.
using System;
using System.IO;
using System.Resources;
using Microsoft.Web.Administration;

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
		/// The IIS web site of that name exists and is started.
		/// </summary>
		public static bool CheckIISWebSiteEnabledByName(string name)
		{
			using (ServerManager serverManager = new ServerManager())
			{
				Site site = serverManager.Sites[name];
				return site != null && site.State == ObjectState.Started;
			}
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
		/// The framework's text for a value; an enum value's text is named after its type and number
		/// (ErrorCodes_0), since names that mean the same share one value. The value's name when
		/// there is no text.
		/// </summary>
		public static string ConvertObjectToResString(object value)
		{
			string name = value is Enum ? value.GetType().Name + "_" + Convert.ToInt32(value) : value.ToString();
			return ResourceFile.GetString(name) ?? value.ToString();
		}
	}
}
