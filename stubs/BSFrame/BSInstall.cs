// Stand-in for the host framework BSFrame: the base of every installer step, with the part of
// the host that runs one (Install).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace BSFrame
{
	public class BSInstall
	{
		public string Command = string.Empty;
		public string Args = string.Empty;
		public string DisplayName = string.Empty;
		public List<string> AsterisksOutList = new List<string>();
		public bool ForceReboot;
		public bool DelayReboot;
		public ProcessWindowStyle ProcWndStyle = ProcessWindowStyle.Normal;
		public SetupType InstallSetupType = SetupType.NONE;
		private string productCode = string.Empty;

		/// <summary>
		/// Reads the section's general keys: DISPLAY_NAME, PRODUCT_CODE and SETUP_TYPE.
		/// </summary>
		protected void RetrieveGeneralParameters(string section)
		{
			DisplayName = Arguments.Instance.GetValue(section, "DISPLAY_NAME");
			if (DisplayName == string.Empty)
				DisplayName = section;
			productCode = Arguments.Instance.GetValue(section, "PRODUCT_CODE");
			if (Arguments.Instance.GetValue(section, "SETUP_TYPE").ToUpper() == "SERVER")
				InstallSetupType = SetupType.SERVER;
		}

		protected void PrepareCommandAndArgs(string command, string args)
		{
			Command = command;
			Args = args;
		}

		protected void IfQuietModeAddBackslashQ()
		{
			if (Utility.QuietMode())
				Args += " /q";
		}

		protected void EnsureLogFolderExists()
		{
			Directory.CreateDirectory(LogUtil.LogFolder);
		}

		/// <summary>
		/// True when the step must run: its product is not installed yet.
		/// </summary>
		public virtual bool Check()
		{
			return productCode == string.Empty || !MsiWrapper.IsProductInstalled(productCode);
		}

		/// <summary>
		/// Runs Command with Args as the host does and waits for it; exit code 0 is success, and a
		/// command that cannot be started (or is empty) fails.
		/// </summary>
		public ErrorCodes Install()
		{
			string commandLine = Command + " " + Args;
			foreach (string secret in AsterisksOutList)
				commandLine = commandLine.Replace(secret, "***");
			LogUtil.Instance.WriteMessage(DisplayName + ": " + commandLine);

			ProcessStartInfo startInfo = new ProcessStartInfo(Command, Args);
			startInfo.UseShellExecute = false;
			startInfo.WindowStyle = ProcWndStyle;
			try
			{
				using (Process process = Process.Start(startInfo))
				{
					process.WaitForExit();
					LogUtil.Instance.WriteMessage(DisplayName + ": exit code " + process.ExitCode);
					return process.ExitCode == 0 ? ErrorCodes.SUCCESS : ErrorCodes.INSTALL_FAILED;
				}
			}
			catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
			{
				LogUtil.Instance.WriteMessage(new ErrorLogItem(ex));
				return ErrorCodes.INSTALL_FAILED;
			}
		}
	}
}
