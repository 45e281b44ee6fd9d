using System;
using System.DirectoryServices;
using System.Diagnostics;
using BSFrame;

namespace BootStrapper
{
	/// <summary>
	/// Checks that anonymous authentication is on for the application's virtual directory and that
	/// the account named there exists and is enabled.
	/// </summary>
	public class CheckAutodeskPLMAnonymousAuth : BSCheck
	{
		/// <summary>
		/// Creates a new instance of CheckAutodeskPLMAnonymousAuth.
		/// </summary>
		public CheckAutodeskPLMAnonymousAuth()
		{
			Action=Resources.GetString("CheckAnonymousUser_Action");
			HelpKeyword="HELPID_CheckAnonymousUser.htm";
		}

		/// <summary>
		/// Dumps the property names and the corresponding values for a directory entry.
		/// </summary>
		/// <param name="de">is the DirectoryEntry object to be logged</param>
		private void LogProperties(DirectoryEntry de)
		{
			// Each property is read in its own try so that one missing property does not stop the
			// others from being logged.
			foreach(string prop in new string [] {"AccessFlags","AccessSSLFlags","AnonymousUserName","AppFriendlyName",
					  "AppIsolated","AppRoot","AuthFlags","Path"})
			{
				try
				{
                    Utility.LogMessage(prop + ": " + de.Properties[prop][0].ToString());
				}
				catch
				{
				}
			}
		}

		protected override ErrorCodes Run()
		{
			// Starts as success; each failing branch below sets CheckFailed itself.
			Result = ErrorCodes.Success;
			Utility.LogMessage(Resources.GetString("Information"),true);
			IISVer iisVersion;
			iisVersion = this.IISVersion;

			//Do not validate anything if IIS version is 3 or 4.
			if((IISVer.IIS3) == iisVersion || (IISVer.IIS4 == iisVersion)) //no test if IIS 3 or 4
			{
				Result = ErrorCodes.CheckSkipped;
			}
			else if(iisVersion >= IISVer.IIS5)
			{
				//Get the Autodesk Data Management virtual directory name that should've been used.
				string ADMVirtDir = (Utility.Arguments.GetValue(IniUtil.MSDESECTION,"AUTODESKVIRTUALDIR"));
				//This is just a precaution. If the virtual directory name has not been specified, go with the default value.
				if(ADMVirtDir == null || ADMVirtDir.Length == 0)
				{
					// Used when the arguments give no virtual directory, so the same default path
					// is checked as in the web service check.
					ADMVirtDir = "AutodeskDM";
				}

				try 
				{
					DirectoryEntry adm  = new DirectoryEntry("IIS://LocalHost/W3SVC/1/ROOT/" + ADMVirtDir); 

					Utility.LogMessage("IIS://LocalHost/W3SVC/1/ROOT/" + ADMVirtDir + " properties -");
					this.LogProperties(adm);
					Utility.LogMessage("   ");
					// Throws if the directory or AuthFlags is missing; the catch below reports
					// that as a failure.
					int authFlags = (int)adm.Properties["AuthFlags"][0];
					// Check if anonymous authentication is disabled.
					int anonymousAuth = 0x00000001;

					// Bit 0x00000001 of AuthFlags marks anonymous access allowed; when clear, the
					// account lookup is skipped altogether.
					if((authFlags & anonymousAuth) == 0)
					{
						Result = ErrorCodes.CheckFailed;
						Message = Resources.GetString("CheckIISAnonymousAuth_Message");
						ToolTip = Resources.GetString("CheckIISAnonymousAuth_ToolTip");
						Utility.LogMessage(Resources.GetString("RESOLUTION_CheckIISAnonymousAuth"),true);
					}
					else
					{
						bool found=false;
                        // The anonymous account is read from the virtual directory, not from site
                        // 1, so a per-directory override is the one checked.
                        string AnonymousName = adm.Properties["AnonymousUserName"].Value.ToString();
						Utility.LogMessage(string.Format(Resources.GetString("LOG_AnonymousUserName"), AnonymousName), true);

						DirectoryEntry ent = new DirectoryEntry("WinNT://"+Environment.MachineName);
						foreach(DirectoryEntry user in ent.Children)
						{
							if(user.SchemaClassName.Equals("User") && user.Name.Equals(AnonymousName, StringComparison.OrdinalIgnoreCase)) // found the user
							{
								found = true;
								Utility.LogMessage(string.Format(Resources.GetString("LOG_AnonymousUserFound"), AnonymousName), true);
								int flags = (int) user.Properties["UserFlags"][0];
								user.Close();
								// if the user is disabled the account-disabled
								// bit (0x0002) is set in the user flags.
								int disableFlag = 0x0002;
								if((flags & disableFlag) == 0)
								{
									Result = ErrorCodes.Success;
								}
								else
								{
									Result = ErrorCodes.CheckFailed;

									Utility.LogMessage(string.Format(Resources.GetString("LOG_AnonymousUserDisabled"), AnonymousName),true);
									Message = string.Format(Resources.GetString("CheckAnonymousUserDisabled_Message"), AnonymousName);
								}
								break;
							}
							user.Close();
						}
						ent.Close();
						if(!found)
						{
							// Unlike CheckAnonymousUser, Result was Success here, so it has to be
							// set to failed explicitly when no match is found.
							Result = ErrorCodes.CheckFailed;
							Message = string.Format(Resources.GetString("CheckAnonymousUserNotFound_Message"), AnonymousName);
						}
						if(Result == ErrorCodes.CheckFailed)
						{
							ToolTip = Resources.GetString("CheckAnonymousUser_ToolTip");
							Utility.LogMessage(string.Format(Resources.GetString("LOG_AnonymousUserNotFound"), AnonymousName),true);
							Utility.LogMessage(string.Format(Resources.GetString("RESOLUTION_CheckAnonymousUser"), AnonymousName),true);
						}
					}
				}
				catch (Exception ex) 
				{
					Result = ErrorCodes.CheckFailed;
					Message = ex.Message;
					Utility.LogMessage(Resources.GetString("Exception"));
					Utility.LogMessage(ex.Message);
					Utility.LogMessage(ex.StackTrace);
				}
			}
			
			Utility.LogMessage("  ");
			return Result;
		}
	}
}
