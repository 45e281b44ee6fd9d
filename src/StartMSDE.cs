using System.Diagnostics;
using BSFrame;

namespace BootStrapper
{
	/// <summary>
	/// Starts the database engine service after MSDE.Check or SQL2005EXPRESS.Check decided to install it.
	/// </summary>
	public class StartMSDE:BSInstall
	{
		//Constructor
		public StartMSDE(string displayname)
		{
			this.Command = Arguments.Instance.GetValue("MSDE", "MSDESTART" );
			// The service name is MSSQL$ plus the instance name, for example MSSQL$AUTODESKVAULT.
			this.Args = Arguments.Instance.GetValue("MSDE", "MSDESTARTARGS" ) + " MSSQL$" + MSDE.GetInstanceName() ;
			this.DisplayName = displayname;
			this.ProcWndStyle = ProcessWindowStyle.Minimized;

		} //End Constructor

		/// <summary>
		/// Static to determine wether or not we should attempt to start MSDE
		/// This is a class variable so static... can be referenced from other classes
		/// </summary>
		public static bool StartProperty
		{
			get{ return m_Run;}
			set{ m_Run = value;}
		}

		/// <summary>
		/// Check this install
		/// </summary>
		/// <returns>bool</returns>
		public override bool Check()
		{
			return m_Run;
		} //End Check

		/// <summary>
		/// Defaults to false and is set only by MSDE.Check and SQL2005EXPRESS.Check, so the start task runs only
		/// after this process has decided to install the engine.
		/// </summary>
		static private bool m_Run = false;

	} //End Class StartMSDE
} //End Namespace BootStrapper
