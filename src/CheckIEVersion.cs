/*
 * Fails when the reported browser major version is below 6. It passes otherwise, including when no
 * version string is available.
 */
using System;
using BSFrame;


namespace BootStrapper
{
	public class CheckIEVersion : BSCheck
	{
		public CheckIEVersion()
		{
			Action = Resources.GetString("CheckIEVersion_Action");
            HelpKeyword = "HELPID_CheckIEVersion.htm";
		}

		protected override ErrorCodes Run()
		{
			Result = ErrorCodes.DCC_ERROR_SUCCESS;
			Utility.LogMessage(Resources.GetString("Information"), true);

			string strIEVer = IEVersion;
			Utility.LogMessage(string.Format(Resources.GetString("LOG_IEVersion"), strIEVer), true);
			if (strIEVer != null && strIEVer.Length > 0)
			{
				// Only the text before the first dot is compared: 5.50.4807 gives 5, which fails,
				// while 6.0.2900 gives 6, which passes.
				string[] arrIEVerParts = strIEVer.Split(".".ToCharArray());
				if (arrIEVerParts != null)
				{
                    if (int.Parse(arrIEVerParts[0]) < 6)
					{
                        Result = ErrorCodes.PMP_ERROR_IEVER_NOTSUPPORTED;
                        Message = Resources.GetString("CheckIEVersion_Message");
                        ToolTip = Resources.GetString("CheckIEVersion_ToolTip");
                        Utility.LogMessage(Resources.GetString("RESOLUTION_CheckIEVersion"), true);
					}
				}
			}

			Utility.LogMessage("  ");

			return Result;
		}		
	}
}
