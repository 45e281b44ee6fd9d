using System;
using System.Net;
using System.Diagnostics;
using System.DirectoryServices;
using BSFrame;

namespace BootStrapper
{
	/// <summary>
	/// Requests the vault web service page and fails unless the reply comes back with an accepted
	/// status.
	/// </summary>
	public class CheckAutodeskPLMWebService : BSCheck
	{
		#region Constructor

		public CheckAutodeskPLMWebService()
		{
			// The raw argument is used here without the AutodeskDM default that Run applies, so an
			// empty value shows up as an empty slot in the action text.
			Action=string.Format((Resources.GetString("CheckAutodeskPLMWebService_Action")), (Utility.Arguments.GetValue(IniUtil.MSDESECTION,"AUTODESKVIRTUALDIR")));
			HelpKeyword="HELPID_CheckGatherLogFiles.htm";
		}

		#endregion

		#region Methods

		/// <summary>
		/// Tests to determine if a simple request to the KnowledgeVaultService.asmx file returns the proper response.  For PLM, this is not a SOAP test.
		/// </summary>
		/// <returns>
		/// <para>ErrorCodes.Success if the request was successful</para>
		/// <para>ErrorCodes.CheckFailed if the request fails to get the proper response</para>
		/// </returns>
		protected override ErrorCodes Run()
		{
			Result = ErrorCodes.Success;
			Utility.LogMessage(Resources.GetString("Information"),true);
			string ADMVirtDir = (Utility.Arguments.GetValue(IniUtil.MSDESECTION,"AUTODESKVIRTUALDIR"));
			if(ADMVirtDir == null || ADMVirtDir.Length == 0)
			{
				ADMVirtDir = "AutodeskDM";
			}
			string KVSService = "/Services/KnowledgeVaultService.asmx"; 
			
			// Only used before IIS 5; from IIS 5 on, the URL uses the machine name and the scheme
			// follows the directory's SSL setting.
			string serviceCall = "http://localhost/" + ADMVirtDir + KVSService;

			if(this.IISVersion >= IISVer.IIS5)
			{
				string adm = "IIS://LocalHost/W3SVC/1/ROOT/" + ADMVirtDir;
				if (CheckIISSSLEnabled.IsSSLRequired(adm))
				{
					serviceCall = "https://"+ Environment.MachineName + "/" + ADMVirtDir + KVSService;
				}
				else
				{
					serviceCall = "http://"+ Environment.MachineName + "/" + ADMVirtDir + KVSService;
				}
			}

			
			
			HttpWebResponse Resp=null;
			try
			{
				HttpWebRequest WebRequest = (HttpWebRequest) HttpWebRequest.Create(serviceCall);
				// Redirects are not followed, so a 302 from the server is seen here and counts as
				// an accepted reply below.
				WebRequest.AllowAutoRedirect = false;
				// GetResponse throws for 4xx and 5xx statuses, so those reach the catch and Resp
				// stays null.
				Resp = (HttpWebResponse) WebRequest.GetResponse();
				//Logs key header information and status code information sent from the IIS web application.
				Utility.LogMessage(string.Format(Resources.GetString("LOG_AutodeskPLMWebAppResponse"),ADMVirtDir));
				Utility.LogMessage("\t ContentType=" + Resp.ContentType);
				Utility.LogMessage("\t ResponseUri=" + Resp.ResponseUri);
				Utility.LogMessage("\t Server=" + Resp.Server);
				Utility.LogMessage("\t StatusCode=" + Resp.StatusCode);

				Resp.Close();
			}
			catch( Exception e )
			{
				Message=e.Message;
				Utility.LogMessage(e.Message);
				Utility.LogMessage(e.StackTrace);
				Result=ErrorCodes.CheckFailed;
			}
			// Resp is closed by now, but StatusCode can still be read from it; a null Resp means
			// the catch has already set the failure.
			if((Resp != null)&&(Resp.StatusCode != HttpStatusCode.Accepted)
				&&(Resp.StatusCode != HttpStatusCode.Continue)
				&&(Resp.StatusCode != HttpStatusCode.Created)
				&&(Resp.StatusCode != HttpStatusCode.Redirect)
				&&(Resp.StatusCode != HttpStatusCode.OK)) 
			{
				Message = string.Format(Resources.GetString("BadAutodeskPLMResp_Message"), serviceCall);
				Result = ErrorCodes.CheckFailed;
			}
			Utility.LogMessage("");
			return Result;
		}


		#endregion
	}
}
