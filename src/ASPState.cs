/*
 * Checks that the local IIS server can serve ASP.NET content. It installs a small test package
 * with msiexec, confirms its three files exist on disk, then requests a static text file, an ASPX
 * page and an ASMX web service over HTTP or HTTPS and compares each response with an expected
 * value. The constructor picks the protocol and host once and builds the three URLs that every
 * test uses. Run drives the sequence and stops at the first INSTALL_FAILED, and each step
 * overwrites the inherited Result and Message. CleanUp removes the package through the same
 * msiexec routine.
 */
using System;
using System.Collections;
using BSFrame;
using System.Threading;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Xml;
using System.Security;
using System.Security.Permissions;
using System.Resources;
using System.Windows.Forms;

using System.Web.Services;
using System.Web.Services.Protocols;
using localhost1;
using System.Net;
using System.Net.Sockets;
using Microsoft.Web.Administration;

namespace BootStrapper
{
	/// <summary>
	/// Summary description for ASPState.
	/// </summary>
	public class ASPState : BSCheck
	{
		#region Local Variables

		/// <summary>
		/// Taken from the IISPORTNUMBER argument and used only in HTTP URLs, since the HTTPS URLs
		/// carry no port and rely on the default 443.
		/// </summary>
		private int m_nPort;
		private string m_VirtualLocationURL;
		private string m_VirtualLocationStaticURL;
		private string m_VirtualLocationASPXURL;
		/// <summary>
		/// Stored only when the msiexec process is seen to have exited once the wait loop ends.
		/// </summary>
		private int m_ExitCode;

		/// <summary>
		/// Set by Initialize when installing the package fails; Run then reports
		/// InitializationErrMsg and runs no test.
		/// </summary>
		private bool InitializationError;
		/// <summary>
		/// Set whenever InstallSimpleWebServiceViaMSI runs, from Initialize or CleanUp, and cleared
		/// by Run, which uses it to skip a second Initialize.
		/// </summary>
		private bool InitializationCalled;
		
		/// <summary>
		/// Looked up in the process's current working directory, not beside the executable.
		/// </summary>
		private string m_MSIFilename = "TestASPNet.msi";
		/// <summary>
		/// TestWebService compares the service's reply with this value using the != operator, so
		/// case and whitespace must match exactly.
		/// </summary>
		private string m_CorrectResult = "ASPWebserviceString";
		/// <summary>
		/// Expected first line of the static file; String.Compare here is case-sensitive, so any
		/// difference in case or spacing fails the test.
		/// </summary>
		private string m_CorrectStaticResult = "Static File";
		/// <summary>
		/// Folder under Program Files where VerifyInstallation expects the package's three files.
		/// </summary>
		private string m_InstallationDirectory = "Autodesk Test";
		private string m_StaticFilename = "TestASPNetStatic.txt";
		private string m_ASPXFilename = "TestASPNet.aspx";
		private string m_WebServiceFilename = "TestASPNet.asmx";

		/// <summary>
		/// Wait flag for the msiexec loop; cleared either by the Exited handler or by the loop's
		/// own polling test.
		/// </summary>
		bool m_testloop = true;
		/// <summary>
		/// Copy of Message saved by Initialize so Run can report it, since Run later clears
		/// Message.
		/// </summary>
		string InitializationErrMsg = "";

		// New fields for HTTPS support
		private string m_ServerHost = "localhost";
		/// <summary>
		/// True only when DetermineProtocolAndHost finds an https binding on port 443; it selects
		/// the URL form and turns on ConfigureSSLValidation.
		/// </summary>
		private bool m_UseHTTPS = false;

		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		public ASPState()
		{
			Action = Resources.GetString("CheckASPStatus_Action");
			
			// Set Help field
			HelpKeyword = "HELPID_CheckASPStatus.htm";

			// port number
			m_nPort = Convert.ToInt32(BSFrame.Arguments.Instance.GetValue(String.Empty,"IISPORTNUMBER"));

			// Determine if we should use HTTPS protocol by checking for SSL certificate bindings
			DetermineProtocolAndHost();

			string baseUrl = m_UseHTTPS ? $"https://{m_ServerHost}" : $"http://{m_ServerHost}:{m_nPort}";

			// create the web URL's for the remote tests
			m_VirtualLocationURL = baseUrl + @"/TestASP/TestASPNet.asmx";
			m_VirtualLocationStaticURL = baseUrl + @"/TestASP/TestASPNetStatic.txt";
			m_VirtualLocationASPXURL = baseUrl + @"/TestASP/TestASPNet.aspx";
		}
		
		/// <summary>
		/// Raised only because EnableRaisingEvents is set before subscribing. It typically runs on
		/// a thread-pool thread, so it just clears the shared loop flag.
		/// </summary>
		private void p_Exited(object sender, System.EventArgs e)
		{
			m_testloop = false;
		}

		/// <summary>
		/// Determines if we should use HTTPS protocol by checking for SSL certificate bindings
		/// </summary>
		private void DetermineProtocolAndHost()
		{
			// Scans every IIS site, not only the one named in the arguments, and switches to HTTPS
			// on the first https binding on port 443. Any exception during name resolution or the
			// scan falls back to HTTP in the catch below.
			try
			{
				// Check if site has SSL certificate bindings to determine protocol
				// First try to get the current machine's hostname
				string hostname = Dns.GetHostEntry(Environment.MachineName).HostName;
				m_ServerHost = hostname;

				// Use IIS Administration API to check for SSL bindings
				using (ServerManager serverManager = new ServerManager())
				{
					// Look for the site that has HTTPS bindings on port 443
					foreach (Site site in serverManager.Sites)
					{
						foreach (Microsoft.Web.Administration.Binding binding in site.Bindings)
						{
							if (binding.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase) && 
								binding.EndPoint.Port == 443)
							{
								m_UseHTTPS = true;
								
								Log.Information += $"Detected HTTPS binding on port 443, using HTTPS protocol.\n";
								// Returning here keeps the resolved DNS host name for the HTTPS
								// URLs; every other outcome resets the host to localhost.
								return;
							}
						}
					}
				}

				// Fallback to HTTP if no HTTPS bindings found
				m_UseHTTPS = false;
				m_ServerHost = "localhost"; // Keep localhost for HTTP
				
				Log.Information += $"No HTTPS binding detected, using HTTP protocol on port {m_nPort}.\n";
			}
			catch (Exception ex)
			{
				// If there's an error detecting protocol, fall back to HTTP
				m_UseHTTPS = false;
				m_ServerHost = "localhost";
				
				Log.Information += $"Error detecting protocol configuration, falling back to HTTP: {ex.Message}\n";
			}
		}

		/// <summary>
		/// Configures SSL validation based on the protocol being used. 
		/// Note: Certificate validation issues are logged to help diagnose certificate chain problems.
		/// </summary>
		private void ConfigureSSLValidation()
		{
			// The callback is stored on ServicePointManager, so it applies process-wide to every
			// later HTTPS request and stays in place after the test. Under HTTP nothing is
			// changed.
			if (m_UseHTTPS)
			{
				// Configure ServicePointManager to use the logging SSL certificate validation
				System.Net.ServicePointManager.ServerCertificateValidationCallback = 
					new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);
			}
		}

		/// <summary>
		/// Callback to validate server certificates. 
		/// Accepts only valid certificates; any validation issue is logged.
		/// </summary>
		private bool ValidateServerCertificate(object sender, 
			System.Security.Cryptography.X509Certificates.X509Certificate certificate,
			System.Security.Cryptography.X509Certificates.X509Chain chain,
			System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			// Acceptance follows the platform's own chain and name checks. Any SslPolicyErrors
			// flag, such as a name mismatch or an untrusted root, rejects the connection, and the
			// request then fails with a WebException.
			if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
			{
				return true; // Certificate is valid
			}

			// Log certificate issues for debugging
			Log.Information += $"SSL Certificate validation issues detected: {sslPolicyErrors}\n";

			return false; // Reject certificates with validation issues
		}

		/// <summary>
		/// Runs msiexec quietly to install (/i) or remove (/x) the test package and blocks until
		/// the wait loop ends. Returns false when the package file is missing or any step throws,
		/// and true otherwise, whatever exit code msiexec produced.
		/// </summary>
		public bool InstallSimpleWebServiceViaMSI(bool bInstall)
		{
			bool bResult = true;
			
			// Set before anything can fail, so even a missing package counts as initialization
			// having been attempted.
			InitializationCalled = true;
			Process p = null;
			try
			{
				string strMSI = Directory.GetCurrentDirectory() + @"\" + m_MSIFilename;
				if(!File.Exists(strMSI))
					return false;

				string arguments = "";
				// Embedded double quotes are doubled so each value stays inside its quoted
				// property, e.g. a site name My"Site becomes IISWEBSITENAME="My""Site"; a null
				// argument becomes an empty value.
				if(bInstall)
					arguments =  
						" /q /i \"" + 
						strMSI + "\" " + 
						"IISPORTNUMBER=\"" + (BSFrame.Arguments.Instance.GetValue(String.Empty,"IISPORTNUMBER") ?? "").Replace("\"", "\"\"") + "\" " +
						"IISWEBSITENAME=\"" + (BSFrame.Arguments.Instance.GetValue(String.Empty,"IISWEBSITENAME") ?? "").Replace("\"", "\"\"") + "\" " +
						"REBOOT=ReallySuppress";
				else
					arguments = 
						" /q /x \""  +
						strMSI + "\"" + 
						" REBOOT=ReallySuppress";

				p =
					Process.Start(new ProcessStartInfo("msiexec.exe",arguments));

				// Must be set before subscribing, or Exited is never raised.
				p.EnableRaisingEvents = true;

				p.Exited += new EventHandler(p_Exited);

				m_testloop = true;

				// Polls every seven seconds and stops once the process has exited, runs one thread
				// or fewer, or stops responding, whichever comes first. A still-running process
				// with a single thread therefore also ends the wait. DoEvents keeps the UI message
				// pump working between sleeps.
				while(m_testloop == true)
				{
					Thread.Sleep(7000);
					m_testloop = !(p.HasExited) && (p.Threads.Count > 1) && p.Responding;
					Application.DoEvents();
					Thread.Sleep(0);

				}

				// When the wait ended for a reason other than exit, msiexec may still be running
				// and no exit code is recorded.
				if(p.HasExited)
				{
					m_ExitCode = p.ExitCode;
				}
			}
			catch(Exception)
			{
				bResult = false;
			}
			finally
			{
				// Close only releases the Process object's resources; it does not stop msiexec.
				if(p != null)
					p.Close();
			}
			return bResult;
		}

		/// <summary>
		/// Collects the paths of any missing test files. When some are missing, it logs them, puts
		/// a count message in Message and returns INSTALL_FAILED; when all three exist it returns
		/// SUCCESS.
		/// </summary>
		public BSFrame.ErrorCodes VerifyInstallation()
		{
			Result = ErrorCodes.SUCCESS;

			ArrayList arrFiles = new ArrayList();

			//get appropriate directory path
			string strInstallationDir = null;
			// On 64-bit Windows the ProgramFiles(x86) variable gives the 32-bit program folder;
			// elsewhere the ordinary Program Files folder is used.
			if(OperatingSystemInfo.Is64BitWindows())
			{
				strInstallationDir = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
				strInstallationDir = Path.Combine(strInstallationDir, m_InstallationDirectory);
			}
			else
			{
				strInstallationDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
				strInstallationDir = Path.Combine(strInstallationDir, m_InstallationDirectory);
			}

			// check those simple web service test files

			// first, does the file exist
			string strTest = Path.Combine(strInstallationDir, m_StaticFilename);
				
			if(!File.Exists(strTest))
			{
				arrFiles.Add(strTest);
			}

			strTest = Path.Combine(strInstallationDir, m_ASPXFilename); 
			if(!File.Exists(strTest))
			{
				arrFiles.Add(strTest);
			}

			strTest = Path.Combine(strInstallationDir, m_WebServiceFilename); 
			if(!File.Exists(strTest))
			{
				arrFiles.Add(strTest);
			}
			
			// Okay, there were issues with the installation files so
			// we don't want to run the service to remove them but we
			// do want some information about what files were not
			// found
			if(arrFiles.Count > 0)
			{
				// Let's log a message with a lit of missing file names
				string Msg = string.Format(Resources.GetString("CheckASPStatus_UnableToFindFile"),arrFiles.Count.ToString());
				Log.Information += Msg;

				Log.Information += Resources.GetString("CheckASPStatus_CouldNotFindFollowing");

				// Joins the names with commas and inserts the And resource before the last one.
				// For missing a, b and c the log gets "a, " "b, " And "c"; for two files "a, " And
				// "b"; for one just "a".
				int nCount = 0;
				foreach(string strFilename in arrFiles)
				{
					nCount++;
					Log.Information += strFilename;
					if(nCount < arrFiles.Count)
					{
						Log.Information += ", ";
					}
					if(nCount + 1 == arrFiles.Count)
					{
						Log.Information += Resources.GetString("CheckASPStatus_And");
					}
				}
				// Message carries only the count line; the file names appear only in the log.
				Message = Msg;
				Result = ErrorCodes.INSTALL_FAILED;
			}
			return Result;
		}
		
		/// <summary>
		/// Writes the fault's detail XML to a new temp file, with a URL element naming the request
		/// address appended to its root. With no detail, the fault message is written as plain
		/// text. The temp path is returned even if writing failed, since errors are only logged.
		/// </summary>
		public string CopySoapErrorToLogFile(SoapException soapError, string strSourceURL)
		{
			string filename = Path.GetTempFileName();
	
			try
			{
			
				XmlDocument doc = new XmlDocument();
				// A null resolver keeps LoadXml from fetching external DTDs or entities referenced
				// by the fault detail.
				doc.XmlResolver = null;
				if(soapError.Detail != null)
				{
					if(soapError.Detail.OuterXml.Length != 0) 
					{

						doc.LoadXml(soapError.Detail.OuterXml);
					
						XmlElement parent = doc.CreateElement("URL");

						parent.InnerText =
							strSourceURL;

						doc.DocumentElement.AppendChild(parent);

						// A null encoding makes XmlTextWriter write UTF-8.
						XmlTextWriter xmlWriter = new XmlTextWriter(filename, null);
						xmlWriter.Formatting = Formatting.Indented;
						
						// Save the document to a file and auto-indent the output.
						doc.Save(xmlWriter);
						xmlWriter.Close();
					}
					else
					{
						File.WriteAllText(filename, soapError.Message);
					}
				}
				else
				{
					File.WriteAllText(filename, soapError.Message);
				}

			}
			catch(Exception ex) 
			{
				Log.Information += String.Format(Resources.GetString("CheckASPStatus_SoapErrorProcessing"),ex.Message);
			}

			return filename;

		}

		/// <summary>
		/// Fetches the static file and passes only when its first line equals the expected text. A
		/// network failure, timeout or HTTP error status returns INSTALL_FAILED early, before any
		/// comparison.
		/// </summary>
		public BSFrame.ErrorCodes TestStaticHttpFile()
		{
			Result = ErrorCodes.SUCCESS;

			// Configure SSL validation for HTTPS requests
			ConfigureSSLValidation();

			string test = "";
			
			try
			{
				WebRequest req = WebRequest.Create(m_VirtualLocationStaticURL);
				req.Timeout = 30000; // 30 second timeout
				
				StreamReader reader =
					new StreamReader(req.GetResponse().GetResponseStream());
				// Only the first line is read. An empty file gives null, which String.Compare
				// ranks below the expected text, so the test fails.
				test = reader.ReadLine();
				reader.Close();
				
				Log.Information += $"Successfully accessed static file via {(m_UseHTTPS ? "HTTPS" : "HTTP")}.\n";
			}
			catch (WebException webEx)
			{
				Result = ErrorCodes.INSTALL_FAILED;
				
				// Provide more specific error information for SSL issues
				if (m_UseHTTPS && webEx.Message.Contains("SSL"))
				{
					Message = $"HTTPS connection failed for {m_VirtualLocationStaticURL}. SSL/Certificate error: {webEx.Message}";
					Log.Information += $"HTTPS connection failed due to SSL/Certificate issues. Please verify SSL certificate configuration.\n";
				}
				else
				{
					Message = 
						String.Format(
						Resources.GetString("CheckASPStatus_StaticFileFailed"),
						m_VirtualLocationStaticURL);
				}

				ErrorLogItem error =
					new ErrorLogItem(webEx);
				LogUtil.Instance.WriteMessage(error);
				Log.Information += Message + "\n";
				return Result;
			}
			catch (Exception ex)
			{
				Result = ErrorCodes.INSTALL_FAILED;
				Message = 
					String.Format(
					Resources.GetString("CheckASPStatus_StaticFileFailed"),
					m_VirtualLocationStaticURL);

				ErrorLogItem error =
					new ErrorLogItem(ex);
				LogUtil.Instance.WriteMessage(error);
				Log.Information += Message + "\n";
				return Result;
			}
			
			if(String.Compare(test,m_CorrectStaticResult) != 0)
			{
				Result = ErrorCodes.INSTALL_FAILED;

				Log.Information += 
					String.Format(
					Resources.GetString("CheckASPStatus_StaticExpected"),
					m_VirtualLocationStaticURL,
					test,
					m_CorrectStaticResult);
				
				Message = 
					String.Format(
					Resources.GetString("CheckASPStatus_StaticFileFailed"), 
					m_VirtualLocationStaticURL);
			}
			else
			{
				Log.Information += Resources.GetString("CheckASPStatus_Passed"); 
			}
			
			return Result;
		}

		/// <summary>
		/// Requests the test page and treats an empty body, after trimming, as success. Any text
		/// the page returns is taken as a failure report and inserted into the TempDirectory
		/// resource message.
		/// </summary>
		public BSFrame.ErrorCodes TestASPXFile()
		{
			Result = ErrorCodes.SUCCESS;
			
			// Configure SSL validation for HTTPS requests
			ConfigureSSLValidation();
			
			string test ="";

			try
			{
				WebRequest req =
					WebRequest.Create(m_VirtualLocationASPXURL);
				req.Timeout = 30000; // 30 second timeout

				StreamReader reader =
					new StreamReader(req.GetResponse().GetResponseStream());

				test = reader.ReadToEnd();
				reader.Close();

				Log.Information += $"Successfully executed ASPX page via {(m_UseHTTPS ? "HTTPS" : "HTTP")}.\n";
			}
			catch(SoapException soapEx)
			{
				Result = ErrorCodes.INSTALL_FAILED;
					
				string strLogUrl = CopySoapErrorToLogFile(soapEx,m_VirtualLocationASPXURL);
				if(strLogUrl.Length == 0)
				{
					return Result;
				}

				Message = 
					String.Format(
						Resources.GetString("CheckASPStatus_HtmlErrorGenerated"),
						strLogUrl);

				ErrorLogItem error =
					new ErrorLogItem(soapEx);
				LogUtil.Instance.WriteMessage(error);
				Log.Information += Message;
				return Result;
			}
			catch(WebException webEx)
			{
				Result = ErrorCodes.INSTALL_FAILED;
				
				// Provide more specific error information for SSL issues
				if (m_UseHTTPS && webEx.Message.Contains("SSL"))
				{
					Message = $"HTTPS ASPX test failed for {m_VirtualLocationASPXURL}. SSL/Certificate error: {webEx.Message}";
					Log.Information += $"HTTPS ASPX test failed due to SSL/Certificate issues.\n";
				}
				else
				{
					Message = 
						String.Format(
						Resources.GetString("CheckASPStatus_ASPFailed"), 
						m_VirtualLocationASPXURL);
				}
				
				ErrorLogItem error =
					new ErrorLogItem(webEx);
				LogUtil.Instance.WriteMessage(error);
				Log.Information += Message + webEx.Message + "\n";
				return Result;
			}
			catch(Exception ex)
			{
				Result = ErrorCodes.INSTALL_FAILED;
				Message = 
					String.Format(
					Resources.GetString("CheckASPStatus_ASPFailed"), 
					m_VirtualLocationASPXURL);
				
				ErrorLogItem error =
					new ErrorLogItem(ex);
				LogUtil.Instance.WriteMessage(error);
				Log.Information += Message + ex.Message + "\n";
				return Result;
			}
			

			// Trimming makes whitespace-only output count as empty, so a body consisting of a
			// single newline passes.
			test = test.Trim();

			if(test.Length == 0)
			{
				Log.Information += Resources.GetString("CheckASPStatus_ASPXSuccess"); 
			}
			else
			{
				Message = 
					String.Format(
					Resources.GetString("CheckASPStatus_TempDirectory"), 
					test);

				Result = ErrorCodes.INSTALL_FAILED;
				Log.Information += Message;
			}
			
			return Result;
		}
		
		/// <summary>
		/// Calls TestReturnString on the generated proxy and passes only on an exact match with
		/// m_CorrectResult. SOAP faults are saved to a temp file whose path goes into Message.
		/// </summary>
		public BSFrame.ErrorCodes TestWebService()
		{
			Result = ErrorCodes.SUCCESS;

			// Configure SSL validation for HTTPS requests
			ConfigureSSLValidation();

			string test = "";
			
			try
			{
				ASPString ws = new ASPString();	
				// Pointing the proxy at the computed URL makes the HTTP or HTTPS choice and the
				// port apply to this call too.
				ws.Url = m_VirtualLocationURL;
				ws.Timeout = 30000; // 30 second timeout
				test = ws.TestReturnString();
				
				Log.Information += $"Successfully called web service via {(m_UseHTTPS ? "HTTPS" : "HTTP")}.\n";
			}
			catch(SoapException soapEx)
			{
					
				string strLogUrl = CopySoapErrorToLogFile(soapEx,m_VirtualLocationURL);
				if(strLogUrl.Length == 0)
				{
					return Result;
				}

				Message = 
					String.Format(
						Resources.GetString("CheckASPStatus_HtmlErrorGenerated"),
						strLogUrl);

				ErrorLogItem error =
					new ErrorLogItem(soapEx);
				LogUtil.Instance.WriteMessage(error);
				Log.Information += Message;
				Result = ErrorCodes.INSTALL_FAILED;
				return Result;
			}
			catch(WebException webEx)
			{
				Result = ErrorCodes.INSTALL_FAILED;
				
				// Provide more specific error information for SSL issues
				if (m_UseHTTPS && webEx.Message.Contains("SSL"))
				{
					Message = $"HTTPS web service test failed. SSL/Certificate error: {webEx.Message}";
					Log.Information += $"HTTPS web service test failed due to SSL/Certificate issues.\n";
				}
				else
				{
					Message = Resources.GetString("CheckASPStatus_WebServiceException");
				}

				ErrorLogItem error =
					new ErrorLogItem(webEx);
				LogUtil.Instance.WriteMessage(error);
				Log.Information += Message + webEx.Message + "\n";
				return Result;
			}
			catch(Exception ex)
			{
				Message = Resources.GetString("CheckASPStatus_WebServiceException");
				
				ErrorLogItem error =
					new ErrorLogItem(ex);
				LogUtil.Instance.WriteMessage(error);
				Log.Information += Message + ex.Message + "\n";
				Result = ErrorCodes.INSTALL_FAILED;
				return Result;
			}
			
			if(test != this.m_CorrectResult)
			{
				Result = ErrorCodes.INSTALL_FAILED;
				Log.Information += Resources.GetString("CheckASPStatus_NotSuccessful"); 
				Message = Resources.GetString("CheckASPStatus_NotSuccessful"); 
			}
			else
			{
				Log.Information += Resources.GetString("CheckASPStatus_WebServicePassed");
			}
			
			return Result;
		}

		/// <summary>
		/// Test ASPNetFilters
		/// </summary>
		/// <returns></returns>
		public BSFrame.ErrorCodes TestASPNetFilters()
		{
			// Returns SUCCESS without running anything when ASPNETFilters.Check reports false;
			// otherwise it runs the single-install command. Only an exception turns the result
			// into INSTALL_FAILED.
			Result = ErrorCodes.SUCCESS;

			try
			{
				ASPNETFilters aspNETFilters = new ASPNETFilters();
				SingleInstallCommand command = new SingleInstallCommand(aspNETFilters);
				if(aspNETFilters.Check() == false) return Result;
				command.Run(Result);
			}
			catch (Exception ex)
			{
				Message = ex.Message;
				ErrorLogItem error = new ErrorLogItem(ex);
				LogUtil.Instance.WriteMessage(error);
				Result = ErrorCodes.INSTALL_FAILED;
				return Result;
			}

			return Result;
		}

		/// <summary>
		/// Initialize
		/// </summary>
		/// <returns></returns>
		public override BSFrame.ErrorCodes Initialize()
		{
			// Does nothing on an unsupported IIS version. Otherwise it installs the test package
			// unless the product code below is already reported installed. When the install fails,
			// it sets InitializationError for Run to act on.
			InitializationError = false;

			if(!OperatingSystemInfo.IsIISValidVersion())
			{
				Result = ErrorCodes.SUCCESS_NO_ACTION;
				return Result;
			}

			try
			{
				// When the product is already installed, no msiexec run happens and
				// InitializationCalled is left unchanged.
				if(!BSFrame.MsiWrapper.IsProductInstalled("{09BD1315-B92A-485F-9439-DBE37C80B2E7}"))
				{
					if(!InstallSimpleWebServiceViaMSI(true))
					{
						Message =
							 String.Format(
							 Resources.GetString("CheckASPStatus_NoFind"),
							 Directory.GetCurrentDirectory() + @"\" + m_MSIFilename);

						LogUtil.Instance.WriteMessage(Message);
						InitializationError = true;
						Result = ErrorCodes.INSTALL_FAILED;
					}
				}
			}
			catch(Exception ex)
			{
				ErrorLogItem error =
					new ErrorLogItem(ex);

				LogUtil.Instance.WriteMessage(error);
						
				InitializationError = true;
				Result = ErrorCodes.INSTALL_FAILED;
				Message = Resources.GetString("CheckASPStatus_Installation");
			}
			
			// Saved whether or not an error occurred; Run reads it only when InitializationError
			// is set.
			InitializationErrMsg = Message;
			return Result;
		}

		/// <summary>
		/// Cleanup
		/// </summary>
		/// <returns></returns>
		public override BSFrame.ErrorCodes CleanUp()
		{
			// Uninstalls the package through the same msiexec routine and reports through its own
			// return value, leaving Result untouched. A missing package file yields INSTALL_FAILED
			// with the not-found message.
			BSFrame.ErrorCodes mycleanupResult = BSFrame.ErrorCodes.SUCCESS;

			if(!OperatingSystemInfo.IsIISValidVersion())
			{
				mycleanupResult = ErrorCodes.SUCCESS_NO_ACTION;
				return mycleanupResult;
			}
			
			try
			{
				if(!InstallSimpleWebServiceViaMSI(false))
				{
					Message =
						 String.Format(
						 Resources.GetString("CheckASPStatus_NoFind"),
						 Directory.GetCurrentDirectory() + @"\" + m_MSIFilename);

					LogUtil.Instance.WriteMessage(Message);
					mycleanupResult = ErrorCodes.INSTALL_FAILED;
				}
			}
			catch (Exception ex)
			{
				Message = Resources.GetString("CheckASPStatus_Uninstallation");
				ErrorLogItem error =
					new ErrorLogItem(ex);
				LogUtil.Instance.WriteMessage(error);
				mycleanupResult = ErrorCodes.INSTALL_FAILED;
			}

			return mycleanupResult;
		}


		protected override BSFrame.ErrorCodes Run()
		{
			//call initialize

			Result = ErrorCodes.SUCCESS;

			// Initialize is skipped when an msiexec run already happened since the last Run, from
			// Initialize or CleanUp. Clearing the flag afterwards makes the next Run initialize
			// again.
			if(!InitializationCalled) Initialize();

			InitializationCalled = false;

			if(InitializationError)
			{
				Message = InitializationErrMsg;
				LogUtil.Instance.WriteMessage(Message);
				Log.Information += Message;
				Result = ErrorCodes.INSTALL_FAILED;
				return Result;
			}

			Message = "";
			//check for iis
			if(!OperatingSystemInfo.IsIISValidVersion())
			{
				Result = ErrorCodes.SUCCESS_NO_ACTION;
				return Result;
			}

			//check for IIS 7
			if(OperatingSystemInfo.GetIISVersion() > IISVer.IIS6 && !OperatingSystemInfo.ValidateIIS7MetabaseAccess())
			{
				Result = ErrorCodes.INSTALL_FAILED;
				HelpKeyword = "HELPID_VistaIIS7.htm";
				Message = Resources.GetString("VistaIIS7MetabaseAccessFailure");
				Log.Information += Message;
				return Result;
			}

			//Verify all the files have been installed.
			Result = VerifyInstallation();

			//Stop the process if the install failed.
			if(Result == ErrorCodes.INSTALL_FAILED) return Result;

			// Installation checks done, move on to the service checks
            
			Result = TestASPNetFilters();
			//Stop the process if the install failed.
			if(Result == ErrorCodes.INSTALL_FAILED) return Result;

			Result = TestStaticHttpFile();

			//Stop the process if the test failed.
			if(Result == ErrorCodes.INSTALL_FAILED)
			{
				// Only a failed static-file test triggers the permission repair, and this run
				// still returns INSTALL_FAILED, so the repair can only benefit a later run.
				AutoFixStaticHttpFile();
				return Result;
			}

			Result = TestASPXFile();

			//Stop the process if the test failed.
			if(Result == ErrorCodes.INSTALL_FAILED) return Result;

			// Earlier steps return SUCCESS or INSTALL_FAILED, so reaching this point means all of
			// them succeeded, and the web service result decides the outcome.
			Result = TestWebService();

			return Result;
		}

		/// <summary>
		/// Auto-fix for Static file to old permission setting
		/// </summary>
		public void AutoFixStaticHttpFile()
		{
			// On 32-bit Windows, ProgramFilesX86 resolves to the ordinary Program Files folder.
			string File = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToString() + "\\Autodesk Test\\TestASPNetStatic.txt";

			try
			{
				// Opening the file for reading is only a probe; an access-denied error triggers
				// removal of a Deny-Read rule for BUILTIN\Users.
				System.IO.FileStream objFileStream = System.IO.File.OpenRead(File);
				objFileStream.Close();
			}
			catch (UnauthorizedAccessException)
			{
				// BUILTIN\Users is identified by its well-known SID, so the rule matches
				// regardless of the system's language. Only a matching Deny rule for Read rights
				// is removed, and any other exception from the probe is left to propagate.
				System.Security.AccessControl.FileSystemAccessRule rule = new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null), System.Security.AccessControl.FileSystemRights.Read, System.Security.AccessControl.AccessControlType.Deny);
				System.Security.AccessControl.FileSecurity fileSec = System.IO.File.GetAccessControl(File);

				// Delete the rule to allow users to read.
				fileSec.RemoveAccessRule(rule);

				// Save the std security.
				System.IO.File.SetAccessControl(File, fileSec);
			}
		}
	}
}
