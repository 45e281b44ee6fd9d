/*
 * Runs named checks and installs from the BootStrapper assembly without their host. The INI is
 * loaded into the shared Arguments singleton first, because the checks, the installs and the log
 * folder all read from it. Each name is then resolved to a type and run through Execute, or
 * through Check and then Install, and its output is printed.
 */
using System;
using BSFrame;

namespace Example
{
	/// <summary>
	/// Does the host's part: loads the setup INI, creates each named check or install, runs it and
	/// prints what it reports.
	/// Usage: Example.exe setup.ini Name [Name...]
	/// </summary>
	public class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("Usage: Example.exe setup.ini Name [Name...]");
				return 2;
			}
			Arguments.Instance.Load(args[0]);

			for (int i = 1; i < args.Length; i++)
			{
				// With throwOnError true, a name with no BootStrapper type throws and ends the
				// whole run.
				Type type = typeof(BootStrapper.Resources).Assembly.GetType("BootStrapper." + args[i], true);
				// Text holds the log for the entire process, so this length lets the last line
				// print only this step's entries.
				int logStart = LogUtil.Instance.Text.Length;
				Console.WriteLine("== " + args[i]);

				if (typeof(BSCheck).IsAssignableFrom(type))
				{
					BSCheck check = (BSCheck)Activator.CreateInstance(type);
					ErrorCodes result = check.Execute();
					Console.WriteLine("Action:  " + check.Action);
					Console.WriteLine("Result:  " + Utility.ConvertObjectToResString(result));
					Console.WriteLine("Message: " + check.Message);
					Console.WriteLine("ToolTip: " + check.ToolTip);
				}
				else
				{
					// A string constructor is given the name, for example "Foo" for the type
					// BootStrapper.Foo.
					BSInstall install = type.GetConstructor(new Type[] { typeof(string) }) != null
						? (BSInstall)Activator.CreateInstance(type, args[i])
						: (BSInstall)Activator.CreateInstance(type);
					bool needed = install.Check();
					Console.WriteLine("Action:  " + install.DisplayName);
					Console.WriteLine("Check:   " + (needed ? "to install" : "nothing to do"));
					if (needed)
						Console.WriteLine("Result:  " + Utility.ConvertObjectToResString(install.Install()));
				}
				Console.WriteLine("Log:");
				Console.WriteLine(LogUtil.Instance.Text.Substring(logStart));
			}
			return 0;
		}
	}
}
