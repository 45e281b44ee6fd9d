using System;
using System.IO;
using System.Diagnostics;

using BSFrame;


namespace BootStrapper
{
	/// <summary>
	/// Summary description for CheckEventLogInfo.
	/// </summary>
	public class CheckEventLogInfo : BSCheck
	{
		public CheckEventLogInfo()
		{
			Action = Resources.GetString("CheckEventLogInfo_Action");
			HelpKeyword = "HELPID_CheckGatherLogFiles.htm";
		}

		/// <summary>
		/// Copies Error and Warning entries of the Application and System logs into new files, one
		/// for each log. Result fails only if reading or writing throws.
		/// </summary>
		protected override ErrorCodes Run()
		{
			Result = ErrorCodes.Success;

			Utility.LogMessage(Resources.GetString("Information"), true);
			StreamWriter streamWriter = null;
			try 
			{		
				EventLog[] logs = EventLog.GetEventLogs();
				foreach (EventLog log in logs) 
				{
					
					switch (log.LogDisplayName)
					{
						case "Application":		
							string strAppLogToFile = Utility.CreateLogFileName("App_Log_");
							streamWriter = new StreamWriter(strAppLogToFile, true);
							Utility.LogMessage(string.Format(Resources.GetString("AppLogMessage"), strAppLogToFile));
            				break;
						case "System":
							string strSysLogToFile = Utility.CreateLogFileName("Sys_Log_");
							streamWriter = new StreamWriter(strSysLogToFile, true);
							Utility.LogMessage(string.Format(Resources.GetString("SysLogMessage"), strSysLogToFile));
							break;
						default:
							// Any other log is skipped before streamWriter is reassigned, so the
							// writer closed below always belongs to this log.
							continue;
					} 

					// The following cycles through the entries and copies them accordingly based on 
					// Entry Type. The logic can be inserted to specifically write accourding to Entry Type
					foreach(EventLogEntry entry in log.Entries)
					{
						if (streamWriter != null)
						{
							if (entry.EntryType == EventLogEntryType.Error ||
								entry.EntryType == EventLogEntryType.Warning)
							{
								streamWriter.Write("\tSource: " + entry.Source + Environment.NewLine);
								streamWriter.Write("\tDate: " + entry.TimeGenerated.ToString() + Environment.NewLine);
								streamWriter.Write("\tEntry : " + entry.Message + Environment.NewLine);
							}
						}
					}
				
					// A failure before this line leaves the current writer for the catch to close.
					if (streamWriter != null)
					{
						streamWriter.Flush();
						streamWriter.Close();
					}
				}
			} 
			catch(Exception ex)
			{
				Utility.LogMessage(ex.Message);
				Utility.LogMessage(ex.StackTrace);
				if (streamWriter != null)
					streamWriter.Close();
				Result = ErrorCodes.ValidationFailed;
			}
			Utility.LogMessage("   ");
			return Result;
		}
	}
}
