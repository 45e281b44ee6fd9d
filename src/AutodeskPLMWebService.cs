/*
 * Checks that the web application answers over HTTP. It builds the URL of a known service page
 * under the configured virtual directory, then picks the host and scheme from the IIS version and
 * the directory's SSL requirement. It sends one request without following redirects and logs the
 * response headers. Result starts as SUCCESS and becomes ERROR_INSTALL_FAILURE when the request
 * throws or the status is outside an accepted set, with Message giving the reason. On IIS versions
 * above IIS80 a metabase access check runs first and ends the check early when it fails.
 */
using System;
using System.Net;
using BSFrame;
using System.Text;
using System.ServiceProcess;

using System.Management;
using System.DirectoryServices;
using Microsoft.Web.Administration;
using BootStrapper;

namespace BootStrapper
{
    public class AutodeskPLMWebService : BSCheck
    {
        public AutodeskPLMWebService()
        {
            // The action text is formatted with the raw argument, which may be null or empty here,
            // before Run substitutes the default directory name.
            Action = string.Format(Resources.GetString("CheckAutodeskPLMWebService_Action"), Arguments.Instance.GetValue("MSDE", "AUTODESKVIRTUALDIR"));
            HelpKeyword = "HELPID_CheckGatherLogFiles.htm";
        }

        protected override ErrorCodes Run()
        {
            Result = ErrorCodes.SUCCESS;
            string autodeskVDir = Arguments.Instance.GetValue("MSDE", "AUTODESKVIRTUALDIR");
            // An unset or empty argument falls back to the default directory name, so the URL
            // always has a non-empty path segment.
            if ((autodeskVDir == null) || (autodeskVDir.Length == 0))
                autodeskVDir = "AutodeskDM";
            string testFileName = "/Services/KnowledgeVaultService.asmx";
            string url = string.Format(@"http://localhost:{0}/{1}{2}", Arguments.Instance.GetValue(String.Empty, "IISPORTNUMBER"), autodeskVDir, testFileName);

            IISVer ver = OperatingSystemInfo.GetIISVersion();
            // Servers older than IIS 6.0 keep the localhost URL built from the port; newer ones
            // are probed by machine name with a scheme chosen from the SSL setting.
            if (ver >= IISVer.IIS60)
            {
                // Only versions strictly above IIS80 get the metabase access check; on failure the
                // help topic and message are replaced and no request is sent.
                if (ver > IISVer.IIS80)
                {
                    if (!OperatingSystemInfo.ValidateIIS7MetabaseAccess())
                    {
                        Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                        HelpKeyword = "HELPID_VistaIIS7.htm";
                        Message = Resources.GetString("VistaIIS7MetabaseAccessFailure");
                        Log.Information += Message;
                        return Result;
                    }
                }

                // ADSI path of the virtual directory under the configured site ID, used only to
                // ask whether SSL is required.
                string adsiPath = string.Format(@"IIS://LocalHost/W3SVC/{0}/ROOT/{1}", Arguments.Instance.GetValue(string.Empty, "IISWEBSITEID"), autodeskVDir);

                if (IISSSLEnabled.IsSSLRequired(adsiPath))
                {
                    // Machine-name URLs carry no port, so the scheme's default port (443 here, 80
                    // below) is used instead of IISPORTNUMBER.
                    url = @"https://" + System.Environment.MachineName + "/" + autodeskVDir + testFileName;
                }
                else
                {
                    url = @"http://" + System.Environment.MachineName + "/" + autodeskVDir + testFileName;
                }
            }

            HttpWebResponse response = null;
            try
            {

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // Redirects are not followed, so a 302 answer is judged as Found, which the status
                // test below accepts, rather than by the target's status.
                request.AllowAutoRedirect = false;
                // GetResponse throws WebException for error statuses such as 404 or 500, so those
                // reach the catch block rather than the status test below.
                response = (HttpWebResponse)request.GetResponse();				

                Log.Information += string.Format(BootStrapper.Resources.GetString("LOG_AutodeskPLMWebAppResponse"), autodeskVDir) + System.Environment.NewLine;
                Log.Information += "\t ContentType=" + response.ContentType + System.Environment.NewLine;
                Log.Information += "\t ResponseUri=" + response.ResponseUri + System.Environment.NewLine;
                Log.Information += "\t Server=" + response.Server + System.Environment.NewLine;
                Log.Information += "\t StatusCode=" + response.StatusCode.ToString() + System.Environment.NewLine;                              

                response.Close();		
                
            }
            catch (Exception e)
            {
                                			
                // Connection, name resolution and HTTP error failures all land here; response
                // stays null, so the status test below is skipped and the exception text stays in
                // Message.
                Message = e.Message;
                ErrorLogItem errorLog = new ErrorLogItem();
                errorLog.Title = BootStrapper.Resources.GetString("Exception");
                errorLog.Message = e.Message;
                errorLog.Trace = e.StackTrace;


                LogUtil.Instance.WriteMessage(errorLog);
                Result = ErrorCodes.ERROR_INSTALL_FAILURE;
            }		

            // Only responses obtained without an exception are tested; Continue, OK, Created,
            // Accepted and Found pass, while for example 204 NoContent fails with a message naming
            // the URL.
            if ((response != null) 
                && (response.StatusCode != HttpStatusCode.Accepted)			    
                && (response.StatusCode != HttpStatusCode.Continue)
                && (response.StatusCode != HttpStatusCode.Created)	
                && (response.StatusCode != HttpStatusCode.Found)
                && (response.StatusCode != HttpStatusCode.OK))
            {
                Result = ErrorCodes.ERROR_INSTALL_FAILURE;                
                Message = string.Format(BootStrapper.Resources.GetString("BadAutodeskPLMResp_Message"), url);
            }

            return Result;
        }
    }
}
