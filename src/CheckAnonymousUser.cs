/*
 * Checks that the IIS anonymous-access account exists on the local machine and is enabled.
 * GetIISAnonymousUserName reads the account name from the metabase entry for site 1. Run skips the
 * check on IIS 3 and IIS 4. Otherwise it searches the local WinNT directory for a User entry with
 * that name, ignoring case, and tests the account-disabled bit in its UserFlags. Result starts at
 * CheckFailed and becomes Success only when the account is found and enabled.
 */
using System;
using System.DirectoryServices;
using System.Diagnostics;
using BSFrame;

namespace BootStrapper
{
	public class CheckAnonymousUser : BSCheck
	{
		public CheckAnonymousUser()
		{
			Action=Resources.GetString("CheckAnonymousUser_Action");
			HelpKeyword="HELPID_CheckAnonymousUser.htm";
		}

		public static string GetIISAnonymousUserName()
		{
			// This default is returned whenever the metabase can't be read or gives an empty name.
			string AnonymousName = "IUSR_" + Environment.MachineName;
			try
			{
                DirectoryEntry w3svc1 = new DirectoryEntry("IIS://localhost/w3svc/1");
                // A missing property leaves Value null, so ToString throws and the empty catch
                // keeps the default name.
                string desiredName = w3svc1.Properties["AnonymousUserName"].Value.ToString();

                //	to make this test still work, keep default value if no tag in 
                //	metabase!
                //
                if((desiredName != null) && (desiredName.Length > 0))
					AnonymousName = desiredName;
			}
			catch{}
			return AnonymousName;
		}

		protected override ErrorCodes Run()
		{
			IISVer iisVersion;
			iisVersion = this.IISVersion;

			// This check is skipped when run on IIS 3 or IIS 4

			if((IISVer.IIS3) == iisVersion || (IISVer.IIS4 == iisVersion))
			{
				// Returns before anything is logged, so skipped runs leave no log entry.
				return ErrorCodes.CheckSkipped;
			}

			string Anonymous = GetIISAnonymousUserName();

			// Stays CheckFailed unless a matching enabled user is found.
			Result = ErrorCodes.CheckFailed;
			Utility.LogMessage(Resources.GetString("Information"),true);
			Utility.LogMessage(string.Format(Resources.GetString("LOG_AnonymousUserName"),Anonymous),true);

			try
			{
				bool found=false;
				DirectoryEntry ent = new DirectoryEntry("WinNT://"+Environment.MachineName);
				// Non-matching entries are closed as the loop passes them, and break stops at the
				// first match.
				foreach(DirectoryEntry user in ent.Children)
				{
					if(user.SchemaClassName.Equals("User") && user.Name.Equals(Anonymous, StringComparison.OrdinalIgnoreCase)) // found the user
					{
						found = true;
						Utility.LogMessage(string.Format(Resources.GetString("LOG_AnonymousUserFound"),Anonymous),true);
						// Read before Close, because the entry is not used after it is closed.
						int flags = (int) user.Properties["UserFlags"][0];
						user.Close();
						// if the user is disabled the account-disabled
						// bit (0x0002) is set in the user flags.
						int disableFlag = 0x0002;
						// For example, flags 0x0201 give 0x0201 & 0x0002 = 0, so Success; flags
						// 0x0203 give 2, so CheckFailed.
						if((flags & disableFlag) == 0)
						{
							Result = ErrorCodes.Success;
						}
						else
						{
							Result = ErrorCodes.CheckFailed;

							Utility.LogMessage(string.Format(Resources.GetString("LOG_AnonymousUserDisabled"),Anonymous),true);
							Message = string.Format(Resources.GetString("CheckAnonymousUserDisabled_Message"),Anonymous);
						}
						break;
					}
					user.Close();
				}
				ent.Close();
				// No match leaves Result at CheckFailed from the start; only the message is set
				// here.
				if(!found)
				{
					Message = string.Format(Resources.GetString("CheckAnonymousUserNotFound_Message"),Anonymous);
				}
			}
			catch(Exception e)
			{
				Result = ErrorCodes.CheckFailed;
				Message = e.Message;
				Utility.LogMessage(Resources.GetString("Exception"));
				Utility.LogMessage(e.Message);
				Utility.LogMessage(e.StackTrace);
			}
			// The not-found, disabled and exception paths all reach this block and write the same
			// tooltip and resolution lines.
			if(Result == ErrorCodes.CheckFailed)
			{
				ToolTip = Resources.GetString("CheckAnonymousUser_ToolTip");
				Utility.LogMessage(string.Format(Resources.GetString("LOG_AnonymousUserNotFound"),Anonymous),true);
				Utility.LogMessage(string.Format(Resources.GetString("RESOLUTION_CheckAnonymousUser"),Anonymous),true);
			}
			Utility.LogMessage("");
			return Result;
		}
	}
}
