// Stand-in for the host framework BSFrame: the setup log, one file in one log folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BSFrame
{
	/// <summary>
	/// An error written to the log: a title, a message and a stack trace.
	/// </summary>
	public class ErrorLogItem
	{
		public string Title = string.Empty;
		public string Message = string.Empty;
		public string Trace = string.Empty;

		public ErrorLogItem()
		{
		}

		public ErrorLogItem(Exception ex)
		{
			Title = ex.GetType().Name;
			Message = ex.Message;
			Trace = ex.StackTrace;
		}

		public override string ToString()
		{
			return Title + ": " + Message + Environment.NewLine + Trace;
		}
	}

	/// <summary>
	/// The setup log. The folder is [SETUP] LOG_FOLDER of the setup arguments, else a folder under
	/// the temp path; the log file is Setup_ plus a timestamp.
	/// </summary>
	public class LogUtil
	{
		public enum EventLogEntryType
		{
			Error = 1,
			Warning = 2,
			Information = 4,
		}

		private static readonly LogUtil instance = new LogUtil();
		private readonly StringBuilder text = new StringBuilder();
		private string fileName;

		public static LogUtil Instance
		{
			get { return instance; }
		}

		public static string LogFolder
		{
			get
			{
				string folder = Arguments.Instance.GetValue("SETUP", "LOG_FOLDER");
				return folder != string.Empty ? folder : Path.Combine(Path.GetTempPath(), "BootStrapperLogs");
			}
		}

		/// <summary>
		/// Everything written to the log in this process.
		/// </summary>
		public string Text
		{
			get { return text.ToString(); }
		}

		public void WriteMessage(string message)
		{
			text.AppendLine(message);
			if (fileName == null || Path.GetDirectoryName(fileName) != LogFolder)
				fileName = Utility.CreateLogFileName("Setup_");
			File.AppendAllText(fileName, message + Environment.NewLine);
		}

		public void WriteMessage(ErrorLogItem item)
		{
			WriteMessage(item.ToString());
		}

		public string FormatMessage(string message, string trace)
		{
			return message + Environment.NewLine + trace;
		}

		/// <summary>
		/// Writes the message to the log and to the Application event log.
		/// </summary>
		public void LogApplicationMessage(string message, EventLogEntryType type)
		{
			WriteMessage(message);
			EventLog.WriteEntry("BootStrapper", message, (System.Diagnostics.EventLogEntryType)type);
		}

		/// <summary>
		/// Writes the message to every target: the log and the Application event log.
		/// </summary>
		public void LogMulticastMessage(string message, EventLogEntryType type)
		{
			LogApplicationMessage(message, type);
		}
	}
}
