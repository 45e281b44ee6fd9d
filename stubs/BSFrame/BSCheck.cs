// Stand-in for the host framework BSFrame: the base of every prerequisite check, with the part
// of the host that runs one (Execute).
using System;

namespace BSFrame
{
	/// <summary>
	/// The text a check leaves for the log.
	/// </summary>
	public class CheckLog
	{
		public string Information = string.Empty;
		public string Result = string.Empty;
	}

	public abstract class BSCheck
	{
		public string Action = string.Empty;
		public string HelpKeyword = string.Empty;
		public string Message = string.Empty;
		public string ToolTip = string.Empty;
		public ErrorCodes Result = ErrorCodes.SUCCESS;
		public CheckLog Log = new CheckLog();

		public virtual ErrorCodes Initialize()
		{
			return ErrorCodes.SUCCESS;
		}

		public virtual ErrorCodes CleanUp()
		{
			return ErrorCodes.SUCCESS;
		}

		protected abstract ErrorCodes Run();

		/// <summary>
		/// Runs the check as the host does: Initialize, Run, CleanUp. The result of Run is kept,
		/// an exception out of Run fails the check, and the check's text goes to the log.
		/// </summary>
		public ErrorCodes Execute()
		{
			try
			{
				Initialize();
				Result = Run();
			}
			catch (Exception ex)
			{
				Result = ErrorCodes.FAILURE;
				Message = ex.Message;
				LogUtil.Instance.WriteMessage(new ErrorLogItem(ex));
			}
			finally
			{
				CleanUp();
			}
			if (Log.Result == string.Empty)
				Log.Result = Utility.ConvertObjectToResString(Result);
			LogUtil.Instance.WriteMessage(Action + ": " + Log.Result + Environment.NewLine + Log.Information);
			return Result;
		}
	}
}
