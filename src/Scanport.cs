/*
 * Checks whether the IIS port from IISPORTNUMBER is free or is served by a web server whose Server
 * header contains EDMWS; it applies only below IIS6. A plain TCP connect probes the port first: a
 * SocketException means the port is free and gives SUCCESS. If the connect succeeds, the result
 * turns to failure and an HTTP request to /AutodeskDM/Services/ fetches a Server header. That
 * header can come from a normal response or from the one attached to a WebException. Only an EDMWS
 * header restores SUCCESS.
 */
using System;
using System.Text;
using BSFrame;

using System.Web;
using System.Web.Services.Protocols;
using System.Net;
using System.Net.Sockets;


namespace BootStrapper
{
    /// <summary>
    /// Check whether the web server port is in use. If it is, check whether it is an EdmWs application or not.
    /// If not, a fatal error is returned
    /// </summary>
    public class Scanport : BSCheck
    {
        /// <summary>
        /// Setup object
        /// </summary>
        public Scanport() : base()
        {
            Action = Resources.GetString("CheckScanport_Action");
            HelpKeyword = "HELPID_CheckScanport.htm";
        }       
        
        /// <summary>
        /// Run check
        /// </summary>
        /// <returns></returns>
        protected override ErrorCodes Run()
        {
            Result = ErrorCodes.ERROR_FUNCTION_NOT_CALLED;
            // With IIS6 or later the check returns ERROR_FUNCTION_NOT_CALLED (not applicable).
            if (OperatingSystemInfo.GetIISVersion() >= IISVer.IIS6)
                return Result;

            String serverHeader = String.Empty;
            TcpClient client = new TcpClient();
            HttpWebResponse response = null;

            try
            {
                String portNumber = Arguments.Instance.GetValue(String.Empty, "IISPORTNUMBER");
                // A non-numeric port value throws here, before Result changes, so the general
                // catch leaves the check as not applicable.
                client.Connect("localhost", Convert.ToInt32(portNumber));
                client.Close();

                // Set only after a successful connect: the port counts as in use by something else
                // until an EDMWS header proves otherwise.
                Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(String.Format("http://localhost:{0}/AutodeskDM/Services/", portNumber));
                // Redirects are not followed, so the Server header comes from the process on this
                // port and not from a redirect target.
                request.AllowAutoRedirect = false;
                response = (HttpWebResponse)request.GetResponse();
                serverHeader = response.Server;
            }
            catch (System.Net.Sockets.SocketException)
            {
                // Port is free
                Result = ErrorCodes.SUCCESS;
                client.Close();
            }
            // We are here if port IS in use
            catch (Exception ex)
            {
                // Error statuses such as 404 raise a WebException that still carries the response;
                // its Server header is used, so an EdmWs server answering 404 still passes.
                System.Net.WebException webex = ex as System.Net.WebException;
                if (webex != null)
                {
                    response = webex.Response as System.Net.HttpWebResponse;
                    if (response != null)
                    {
                        serverHeader = response.Server;
                    }
                }
            }

            if (response != null)
            {
                // Logs whichever response was obtained, normal or error status, then closes it.
                Log.Information += Resources.GetString("LOG_WebServerAtPort80Response");
                Log.Information += "\t ContentType=" + response.ContentType;
                Log.Information += "\t ResponseUri=" + response.ResponseUri;
                Log.Information += "\t Server=" + response.Server;
                Log.Information += "\t StatusCode=" + response.StatusCode;
                response.Close();
            }

            // Check if we got an EdmWs response
            if (serverHeader != string.Empty)
            {
                // Case-insensitive substring match, e.g. a header of "EdmWs" becomes "EDMWS" and
                // sets SUCCESS; any other header leaves the failure.
                if(serverHeader.ToUpper().IndexOf("EDMWS") >= 0)
                    Result = ErrorCodes.SUCCESS;
            }

            // Reached as failure only when the connect succeeded and no EDMWS header was found,
            // including when no HTTP response arrived at all.
            if (Result == ErrorCodes.ERROR_INSTALL_FAILURE)
            {
                Message = Resources.GetString("CheckScanportOtherWS_Message");
                ToolTip = String.Format(Resources.GetString("CheckScanportOtherWS_ToolTip"),
                                       "Autodesk Web Server");
            }

            return Result;
        }
    }
}
