using System;
using System.Resources;

namespace BootStrapper
{
	/// <summary>
	/// The resource strings of the checks and installs (Resources.resx, embedded in this assembly).
	/// </summary>
	public class Resources
	{
		private static readonly ResourceManager resourceManager =
			new ResourceManager("BootStrapper.Resources", typeof(Resources).Assembly);

		public static string GetString(string name)
		{
			return resourceManager.GetString(name);
		}
	}
}
