// Stand-in for part of the host framework BSFrame (not available outside the setup program that
// loads this plug-in): its event log search, over System.Diagnostics.EventLog.
using System;
using System.Collections;
using System.Diagnostics;

namespace BSFrame
{
	public class EventViewerLogUtil
	{
		/// <summary>
		/// An entry found in the event log. The caller only asks whether there are any.
		/// </summary>
		public class LogEntry
		{
		}

		/// <summary>
		/// The entries of the log on that machine whose event ID is messageId, or null when there
		/// are none. Throws as EventLog does when the log cannot be read.
		/// </summary>
		public static LogEntry[] GetMessageFromEventVwLog(string logName, string machineName, int messageId)
		{
			ArrayList found = new ArrayList();
			using (EventLog log = new EventLog(logName, machineName))
			{
				foreach (EventLogEntry entry in log.Entries)
				{
					// The event ID is the instance ID without its two severity bits, as the Event Viewer shows it.
					if ((entry.InstanceId & 0x3FFFFFFF) == messageId)
						found.Add(new LogEntry());
				}
			}
			return found.Count == 0 ? null : (LogEntry[])found.ToArray(typeof(LogEntry));
		}
	}
}
