/*
 * Builds the server product install command from the SERVER section. It adds setup mode switches
 * plus SQL, web and remote database settings read from the MSDE and unnamed sections. The command
 * part is skipped entirely when SERVER has no INSTALL_CMD, but the reboot flags are set in every
 * case.
 */
using System;
using BSFrame;

namespace BootStrapper
{
	public class Server : BSInstall
	{
		public Server()
		{
			// NOTE: Do not implement this class if INSTALL_CMD under the Server section is empty
			if (Arguments.Instance.GetValue("SERVER", "INSTALL_CMD") != string.Empty)
			{
				RetrieveGeneralParameters("SERVER");
				PrepareCommandAndArgs(Arguments.Instance.GetValue("SERVER", "INSTALL_CMD"),
					Arguments.Instance.GetValue("SERVER", "INSTALL_CMD_ARGS"));

				
				Args += " SETUP=1";

				// Passive mode adds /qr+, while quiet mode adds the same properties without it.
				if (Utility.PassiveMode())
				{
					Args += " JALRANIX_SILENT_LICENSE=YES ADDLOCAL=SERVER /qr+";
				}

				if (Utility.QuietMode())
				{
					Args += " JALRANIX_SILENT_LICENSE=YES ADDLOCAL=SERVER";
				}

				string argValue = String.Empty;
				if ((argValue = Arguments.Instance.GetValue("MSDE", "AUTODESKVIRTUALDIR")) != string.Empty)
				{
					Args += " VIRTUALDIRECTORY=" + argValue;
				}

				// EDMWEBSERVER=TRUE is passed only when IIS is not installed.
				if (OperatingSystemInfo.GetIISVersion() == IISVer.NOT_INSTALLED)
				{
					Args += " EDMWEBSERVER=TRUE";
				}

				if ((argValue = Arguments.Instance.GetValue("MSDE", "SQLUSER")) != string.Empty)
				{
					Args += " SQLUSER=" + argValue;
				}

				// A supplied password is quoted and added to AsterisksOutList; the fallback
				// default is appended unquoted.
				if ((argValue = Arguments.Instance.GetValue("MSDE", "SQLPASSWORD")) != string.Empty)
				{
					AsterisksOutList.Add(" SQLPASSWORD=\"" + argValue + "\"");
					Args += " SQLPASSWORD=\"" + argValue + "\"";
				}
				else
				{
					Args += " SQLPASSWORD=SQL_PASSWORD_PLACEHOLDER";
				}

				// Any REMOTESQL value containing the character 1 turns remote SQL on, e.g. 1 or
				// 10.
				if (Arguments.Instance.GetValue(null, "REMOTESQL").IndexOf("1") > -1)
				{
					string shareName = Arguments.Instance.GetValue(null, "SQLSHARENAME");
					string serverName = Arguments.Instance.GetValue(null, "SQLSERVERNAME");
					Args += " REMOTESQL=TRUE";
					Args += " SQLSHARENAME=\"" + shareName + "\"";
					Args += " SQLSERVERNAME=" + serverName;
				}

				EnsureLogFolderExists();
			}

			ForceReboot = Arguments.Instance.GetValue("SERVER", 
				"EDM_FORCE_REBOOT").ToLower() == "yes"? true:false;

			DelayReboot = Arguments.Instance.GetValue("SERVER", 
				"EDM_DELAYREBOOT").ToLower() == "yes"? true:false;

			if (!DelayReboot && Args.ToLower().IndexOf("/norestart") > -1)
			{
				DelayReboot = true;
			}

		}
		
	}
}	
