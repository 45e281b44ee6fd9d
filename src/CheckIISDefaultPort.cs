/*
 * Sends a request to the local machine's root web address and classifies the answer to decide
 * whether IIS is serving the default site. The scheme is https when IsSSLRequired finds a nonzero
 * SSL flag on the site root, and http otherwise. The Server header and status come from a normal
 * response or from the response carried by a WebException. They are mapped in order to not
 * responding, another web server, or a bad IIS response. An IIS server with a listed success
 * status leaves success.
 */
using System;
using System.Net;
using BSFrame;

namespace BootStrapper
{
	public class CheckIISDefaultPort : BSCheck
	{
		public CheckIISDefaultPort()
		{
            Action = Resources.GetString("CheckIISDefaultPort_Action");
            HelpKeyword = "HELPID_CheckIISDefaultPort.htm";
		}

		protected override ErrorCodes Run()
		{
			Result = ErrorCodes.DCC_ERROR_SUCCESS;
			Utility.LogMessage(Resources.GetString("Information"), true);

            IISVer iisVersion = IISVersion;
            if (iisVersion == IISVer.IIS_10 || iisVersion == IISVer.IIS_20WIN2K)
            {
                Result = ErrorCodes.PMP_ERROR_IISVER_NOTSUPPORTED;
            }
            else if (iisVersion >= IISVer.IIS_51WINXP)
            {
                string strServer = string.Empty;
                bool bSuccessfulResp = false;

				HttpWebResponse Resp = null;
                HttpWebRequest req = null;
				try
				{
					if(CheckIISSSLEnabled.IsSSLRequired("IIS://LocalHost/W3SVC/1/ROOT"))
						req = (HttpWebRequest)WebRequest.Create("https://" + Environment.MachineName + "/");
					else
						req = (HttpWebRequest)WebRequest.Create("http://" + Environment.MachineName + "/");

					// Redirects are not followed, so a 302 from the root is judged as returned
					// rather than by the page it points to.
					req.AllowAutoRedirect = false;
					Resp = (HttpWebResponse)req.GetResponse();

                    Utility.LogMessage(Resources.GetString("LOG_WebServerAtPort80Response"));
                    Utility.LogMessage("\t ContentType=" + Resp.ContentType);
                    Utility.LogMessage("\t ResponseUri=" + Resp.ResponseUri);
                    Utility.LogMessage("\t Server=" + Resp.Server);
                    Utility.LogMessage("\t StatusCode=" + Resp.StatusCode);
		
					strServer = Resp.Server;
					// Found is in the accepted list, so a root that redirects still counts as a
					// successful response.
					if(Resp.StatusCode == HttpStatusCode.Accepted || Resp.StatusCode == HttpStatusCode.Continue || 
                        Resp.StatusCode == HttpStatusCode.Created || Resp.StatusCode == HttpStatusCode.Found || 
                        Resp.StatusCode == HttpStatusCode.NoContent || Resp.StatusCode == HttpStatusCode.PartialContent || 
                        Resp.StatusCode == HttpStatusCode.OK)
					{
                        bSuccessfulResp = true;
					}
					// Closed here on the success path; an error status's response is closed in the catch.
					Resp.Close();
				}
				catch(Exception Ex)
				{
					// Error statuses such as 404 or 500 arrive as a WebException whose Response
					// still carries the Server header. The server can therefore still be
					// identified, while bSuccessfulResp stays false.
					WebException webEx = (Ex as WebException);
					if(webEx != null)
					{
						Resp = (webEx.Response as HttpWebResponse);
						if(Resp != null)
						{
							strServer = Resp.Server;
							Resp.Close();
						}
					}
				}

				// A missing response or an empty Server header counts as no answer. Otherwise the
				// header must contain IIS, in any case, to go on: Microsoft-IIS/6.0 matches, but a
				// header naming another server fails as a different web server.
				if(Resp == null || strServer == null || strServer.Length == 0)
				{
                    Result = ErrorCodes.PMP_ERROR_IISNOTRESPONDING;
                    Message = Resources.GetString("CheckIISDefaultPort_IIS_Message");
                    ToolTip = Resources.GetString("CheckIISDefaultPort_IIS_ToolTip");
                    Utility.LogMessage(Resources.GetString("RESOLUTION_IISNotResponding"), true);
				}
				else if(strServer.ToUpper().IndexOf("IIS") < 0)
				{
                    Result = ErrorCodes.PMP_ERROR_IISNOTWEBSERVER;
                    Message = Resources.GetString("CheckIISDefaultPort_NOIIS_Message");
                    ToolTip = Resources.GetString("CheckIISDefaultPort_NOIIS_ToolTip");
                    Utility.LogMessage(string.Format(Resources.GetString("RESOLUTION_DifferentWebServer"), 
                        Utility.Arguments.GetValue(IniUtil.BOOTSECTION, "PRODUCTNAME")), true);
				}
                else if (!bSuccessfulResp)
                {
                    // Reached when an IIS server answered with an error status, such as 401 or
                    // 500, or with a status outside the accepted list.
                    Result = ErrorCodes.PMP_ERROR_IISBADRESPONSE;
                    Message = Resources.GetString("CheckIISDefaultPort_BadResp_Message");
                    ToolTip = Resources.GetString("CheckIISDefaultPort_BadResp_ToolTip");
                    Utility.LogMessage(Resources.GetString("RESOLUTION_BadIISResponse"), true);
                }
            }

            Utility.LogMessage("  ");

			return Result;
		}			
	}
}
