using BSFrame;

namespace BootStrapper
{
	/// <summary>
	/// Summary description for InstallStartMSDE.
	/// </summary>
	public class InstallStartMSDE:BSInstall
	{
		//Constructor
		public InstallStartMSDE(string displayname)
		{
			this.Command = Utility.Arguments.GetValue(IniUtil.MSDESECTION, "MSDESTART" );
			// The service name is MSSQL$ plus the instance name, for example MSSQL$AUTODESKVAULT.
			this.Args = Utility.Arguments.GetValue(IniUtil.MSDESECTION, "MSDESTARTARGS" ) + " MSSQL$" + InstallMSDE.GetInstanceName() ;
			this.DisplayName = displayname;
			this.Minimized = true;

		} //End Constructor

		/// <summary>
		/// Static to determine wether or not we should attempt to start MSDE
		/// This is a class variable so static... can be referenced from other classes
		/// </summary>
		public static bool StartMSDE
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
		/// Defaults to false and is set only by InstallMSDE.Check, so the start task runs only
		/// after this process has decided to install the engine.
		/// </summary>
		static private bool m_Run = false;

	} //End Class InstallStartMSDE
} //End Namespace BootStrapper
