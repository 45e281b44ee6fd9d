/*
 * Checks that the IIS anonymous account for the configured website exists as a local Windows user
 * and is not disabled, reporting the outcome through the inherited Result, Message, ToolTip and
 * Log members. GetIISAnonymousUserName reads the site's AnonymousUserName from the IIS metabase
 * and falls back to IUSR_ plus the machine name. Run skips the check when IIS is absent or
 * minimal, or on WIN10_INT and later systems. Otherwise it presets failure, walks the machine's
 * WinNT account entries, and sets success only for a matching user whose disabled flag is clear.
 */
using System;
using System.DirectoryServices;
using BSFrame;

namespace BootStrapper
{
	public class AnonymousUser : BSFrame.BSCheck
	{
		#region Constructor

		/// <summary>
		/// The action text and help topic keyword are fixed at construction for the check framework
		/// to use.
		/// </summary>
		public AnonymousUser()
		{
			Action = Resources.GetString( "CheckAnonymousUser_Action" );
			HelpKeyword = "HELPID_CheckAnonymousUser.htm";
		}

		#endregion

		public static string GetIISAnonymousUserName()
		{
			// The default is returned whenever the metabase read throws or yields an empty name;
			// on a machine named WEB01 it is IUSR_WEB01.
			string DEFAULT_ANONYMOUS_USER = "IUSR_" + System.Environment.MachineName;
			string retrievedAnonymousUser = DEFAULT_ANONYMOUS_USER;
			DirectoryEntry website = null;
			
			try
			{
				website = new DirectoryEntry( string.Format("IIS://localhost/w3svc/{0}", Arguments.Instance.GetValue(string.Empty, "IISWEBSITEID")));
				string theAnonymousUser = website.Properties["AnonymousUserName"].Value.ToString();

				if (theAnonymousUser != null && theAnonymousUser.Length > 0)
				{
					retrievedAnonymousUser = theAnonymousUser;
				}
			}
			catch
			{}
			finally
			{
				// Close runs whether or not the lookup threw.
				if (website != null)
					website.Close();
			}

            return retrievedAnonymousUser;
		}

		protected override ErrorCodes Run()
		{
			IISVer iisVersion = OperatingSystemInfo.GetIISVersion();

			// FUNCTION_NOT_CALLED marks the check as not performed rather than failed.
			if(iisVersion == IISVer.IISNONE || iisVersion == IISVer.IISMIN)
			{
				return ErrorCodes.FUNCTION_NOT_CALLED;
			}
			else if (OperatingSystemInfo.GetOSType() >= OS.WIN10_INT)
			{
				return ErrorCodes.FUNCTION_NOT_CALLED;
			}

			// Failure is the starting state, so the not-found and exception paths keep it without
			// setting it again.
			Result = ErrorCodes.INSTALL_ENVIRONMENT_INCORRECT;

			string anonymousUser = GetIISAnonymousUserName();
            string websiteName = Arguments.Instance.GetValue(string.Empty, "IISWEBSITENAME");
            Log.Information = String.Format( Resources.GetString( "LOG_AnonymousUserName" ), websiteName, anonymousUser );

			try 
			{		
                bool found = false;

				DirectoryEntry accounts = new DirectoryEntry( "WinNT://" + System.Environment.MachineName );

				foreach ( DirectoryEntry user in accounts.Children ) 
				{
					// The schema class filter skips groups and other objects with the same name;
					// the name match ignores case.
					if (user.SchemaClassName.Equals("User") && user.Name.Equals( anonymousUser, StringComparison.OrdinalIgnoreCase ) ) 
					{
                        found = true;

                        Log.Information = String.Format( Resources.GetString( "LOG_AnonymousUserFound" ), anonymousUser);

						// The flags value is read before the entry is closed and cast to int
						// afterwards.
						object userFlags = user.Properties["UserFlags"][0];
						user.Close();
						int userFlagsValue = (int)userFlags;
					
						// This is the disabled-account bit of the user flags.
						int accountdisabled = 0x0002;
						if ((userFlagsValue & accountdisabled) == accountdisabled)
						{
                            Result = ErrorCodes.INSTALL_ENVIRONMENT_INCORRECT;

                            Log.Information += string.Format( Resources.GetString( "LOG_AnonymousUserDisabled" ), anonymousUser);

                            Message = String.Format( Resources.GetString( "CheckAnonymousUserDisabled_Message" ), anonymousUser);
						}
						else
							Result = ErrorCodes.SUCCESS_NO_REBOOT;

						// Enumeration stops at the first match, which is already closed above; the
						// Close below handles only non-matching entries.
						break;
					}
					user.Close();
				}
				accounts.Close();

                // Result is still the preset failure here, so only the message distinguishes a
                // missing user.
                if ( !found )
                {
                    Message = String.Format(Resources.GetString("CheckAnonymousUserNotFound_Message"), anonymousUser);
                }
			}
			catch (Exception ex) {
				
				// Any error while enumerating or reading flags counts as an environment failure;
				// the message is shown and the stack trace goes to the error log.
				Result = ErrorCodes.INSTALL_ENVIRONMENT_INCORRECT;
				Message = ex.Message;

				ErrorLogItem item = new ErrorLogItem();
				item.Title = Resources.GetString( "Exception" );
				item.Message = ex.Message;
				item.Trace = ex.StackTrace;
				LogUtil.Instance.WriteMessage( item );
			}

			// This branch covers the missing-user, disabled-user and exception outcomes alike.
			if ( Result == ErrorCodes.INSTALL_ENVIRONMENT_INCORRECT )
			{
				ToolTip = Resources.GetString( "CheckAnonymousUser_ToolTip" );
                Log.Information = String.Format( Resources.GetString( "LOG_AnonymousUserNotFound" ), anonymousUser) + Environment.NewLine;
			}

			return Result;
		}
	}
}
