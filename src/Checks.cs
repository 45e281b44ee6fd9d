using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;
using System.Management;
using System.Data.SqlClient;
using System.ServiceProcess;
using Microsoft.Win32;
using Microsoft.Web.Administration;

namespace BootStrapper
{
	/// <summary>
	/// This class represents the Vault Instance site compatibility check action.
	/// </summary>
	public class AutodeskVaultInstanceSiteCompatibility : BSFrame.BSCheck
	{
		#region Constructor

		/// <summary>
		/// Constructor: Initializes the object to check site compatibility.
		/// </summary>
		public AutodeskVaultInstanceSiteCompatibility()
		{
			HelpKeyword = "HELPID_MultiSitePreCheck.htm";
			Action = string.Format(Resources.GetString("CheckAutodeskVaultInstanceSiteCompatibility_Action"));
		}

		#endregion Constructor

		#region Protected Methods

		/// <summary>
		/// Is the information that is provided compatible by site requirements for Autodesk VaultInstance?
		/// </summary>
		/// <returns>ErrorCodes represecting an according resolution.</returns>
		protected override BSFrame.ErrorCodes Run()
		{
			try
			{
				// Start from failure so that any early return which does not set Result itself
				// reports the check as failed.
				Result = BSFrame.ErrorCodes.PREREQ_INSTALL_FAILURE;

				// A remote SQL server has no local instance to inspect, so the local checks below
				// run only when SQL is on this machine.
				if (false == BSFrame.SQLUtil.IsSQLRemote())
				{
					// test for the local instance
					if (AutodeskVaultInstance.IsLocalAutodeskVaultInstanceFound())
					{
						// ensure the local instance is running
						if (false == AutodeskVaultInstance.EnsureLocalInstanceIsRunning())
						{
							Result = BSFrame.ErrorCodes.PREREQ_INSTALL_FAILURE;
							Message = string.Format(Resources.GetString("LOG_AutodeskVaultInstanceNotRunning"), BSFrame.SQLUtil.GetServiceName());
							AddToLog("RESOLUTION_AutodeskVaultInstanceNotRunning", BSFrame.SQLUtil.GetServiceName());
							return Result;
						}
					}
					else
					{
						// With SQL expected locally and no local instance, there is nothing to
						// check, so the check is skipped rather than failed.
						Result = BSFrame.ErrorCodes.PREREQ_INSTALL_SKIPPED;
						return Result;
					}
				}

				// test for existence of database server
				if (AutodeskVaultInstance.IsConnectionAvailable())
				{
					AddToLog("LOG_AutodeskVaultInstanceFound", BSFrame.SQLUtil.GetComputerNameAndInstanceName());
				}
				else
				{
					Result = BSFrame.ErrorCodes.PREREQ_INSTALL_FAILURE;
					Message = string.Format(Resources.GetString("SQLConnectFailed_Message"), BSFrame.SQLUtil.GetComputerNameAndInstanceName());
					Log.Information += Message;
					return Result;
				}


				// CheckSiteCompatibility sets Result and Message itself; an exception from it or
				// from the argument checks it calls ends up in the catch below as a failure.
				CheckSiteCompatibility();
			}
			catch (Exception e)
			{
				BSFrame.ErrorLogItem err = new BSFrame.ErrorLogItem();
				err.Title = BSFrame.Utility.ResourceFile.GetString("Exception");
				err.Message = e.Message;
				err.Trace = e.StackTrace;
				BSFrame.LogUtil.Instance.WriteMessage(err);
				Result = BSFrame.ErrorCodes.PREREQ_INSTALL_FAILURE;
				Message = BSFrame.Utility.ResourceFile.GetString("Exception");     
			}
			// Result at this point is whatever the last step set: skipped, success or failure.
			return Result; 
		}

		#endregion Protected Methods

		#region Private Methods


		/// <summary>
		/// Checks that the hardware and software for this server is compatible with the KVM.
		/// </summary>
		private void CheckSiteCompatibility()
		{
			// check that the KVM is a member site-enabled version
			if (false == IsMultiSiteCapableKVMPresent())
			{
				Result = BSFrame.ErrorCodes.PREREQ_INSTALL_SKIPPED;
				return;
			}

			// The master database name must match the one tested in IsMultiSiteCapableKVMPresent,
			// or the table checks there prove nothing about this connection.
			SqlConnection sqlConn = BSFrame.SQLUtil.ConnectToServer("KnowledgeVaultMaster");

			// get the Products from the KVM
			ArrayList knownProducts = BSFrame.SQLUtil.GetProducts(sqlConn);

			// get the Facilities from the KVM
			ArrayList knownFacilities = BSFrame.SQLUtil.GetFacilities(sqlConn);

			// get the list of products to be installed
			ArrayList newProducts = GetNewProducts();

			// get the list of facilities to be installed
			ArrayList newFacilities = GetNewFacilities();

			// Get a list of all sites in the KVM Sites table
			ArrayList sites = BSFrame.SQLUtil.GetAllSites(sqlConn);
			sqlConn.Close();

			// Is this server already a member site?
			if (IsThisServerAMemberSite(sites))
			{
				// If so then check to see if this is a valid upgrade scenario, else abort.

				// Is this server being upgraded?  If so then the new products must include a version equal of greater to the
				// KVM installed products. All other installation scenarios are fine.
				if (IsNewProductListEqualOrGreaterThanKVMProductList(newProducts, knownProducts)) {
					// A server that is already a member site only needs every master-database
					// product in its new list; facilities and version limits are not checked on
					// this path.
					Result = BSFrame.ErrorCodes.STATUS_PREREQ_INSTALL_SUCCESS;
				}
				else
				{
					Result = BSFrame.ErrorCodes.PREREQ_INSTALL_FAILURE;
					Message = Resources.GetString("ServerNotCompatibleWithDatabase");

					string productList = String.Empty;

					// Lists every product the master database holds, for example "'A'; 'B'; ", so
					// the user can see what the upgrade must include.
					foreach (BSFrame.SQLUtil.Product p in knownProducts)
					{
						productList += string.Format("'{0}'; ", p.DisplayName);
					}

					AddToLog("ServerNotCompatibleWithDatabase-NewProductListIsLess", productList);
				}

				// Member sites are fully decided above; the checks below apply only to servers
				// joining as a new site.
				return;
			}
			// KVM Multi-Site capable?  If not, then abort because KVM must be first
			if (false == IsKVMMultiSiteEnabled(knownFacilities))
			{
				Result = BSFrame.ErrorCodes.PREREQ_INSTALL_FAILURE;
				Message = Resources.GetString("KVMNotMultisiteEnabled");
				if (sites.Count > 0) {
					// The first row of the Sites table is shown as the site where multi-site
					// should be enabled first.
					Message += "  " + String.Format(Resources.GetString("KVMNotMultisiteEnabled-EnableFirstSite"),sites[0]);
				}
				Log.Information += Message;
				return;
			}

			// else this is an edge or file server installation for multi-site installation scenario
			// Test that the products are the same, no product version is newer and the facility model has not grown.

			// Are the desired new products the same as what is known, without newer versions or new facilities? If so then success.
			if (true == ProductListsEqual(knownProducts, newProducts)
				&& false == NewProductVersionsGreaterThanKVM(knownProducts, newProducts)
				&& false == AddingNewFacilities( knownFacilities, newFacilities))
			{
				// Success needs the same products, no newer version and no facility outside the
				// master database's set.
				Result = BSFrame.ErrorCodes.STATUS_PREREQ_INSTALL_SUCCESS;
				return;
			}

			// Else something in the intended installation is not compatible with the KVM.
			Message = Resources.GetString("ServerNotCompatibleWithDatabase");

			string correctProducts = String.Empty;
			foreach (BSFrame.SQLUtil.Product p in knownProducts)
			{
				// Show display name, version and SP related to the current version of the software
				System.Version v = new Version(p.Version);
				// The minor version part is shown as the service pack, for example 2.1 gives
				// "(SP1)" and 2.0 gives no suffix.
				if (v.Minor == 0)
				{
					correctProducts += string.Format("\t{0} {1}\r\n", p.DisplayName, p.Version);
				}
				else
				{
					correctProducts += string.Format("\t{0} {1}  (SP{2})\r\n", p.DisplayName, p.Version, v.Minor);
				}
			}

			AddToLog("ServerNotCompatibleWithDatabase-CorrectProductList", correctProducts);

			string maxFacilities = String.Empty;
			foreach (BSFrame.SQLUtil.Facility f in knownFacilities)
			{
				maxFacilities += string.Format("\t{0}\r\n", f.DisplayName);
			}
			// The facility hint is only logged when the master database lists at least one
			// facility.
			if (String.Empty != maxFacilities)
			{
		AddToLog("ServerNotCompatibleWithDatabase-MaxPossibleFacilityList", maxFacilities);
			}
		}

		/// <summary>
		/// Compare the new facilities list with the KVM's list.
		/// </summary>
		/// <param name="allSystemFacilities">Collection of system facilities.</param>
		/// <param name="allNewFacilities">Collection of new facilities.</param>
		/// <returns>True if any new facility to be installed is not among the KVM's facilities, else false.</returns>
		private bool AddingNewFacilities(ArrayList allSystemFacilities, ArrayList allNewFacilities)
		{
			if (null == allSystemFacilities)  {
				throw new ArgumentNullException("allSystemFacilities");
			}

			if (null == allNewFacilities) {
				throw new ArgumentNullException("allNewFacilities");
			}

			foreach (BSFrame.SQLUtil.Facility f in allNewFacilities) {
				// Contains uses the Facility type's equality, so the match rule is whatever that
				// type defines, not reference identity.
				if (false == allSystemFacilities.Contains(f)) {
					AddToLog("AddingNewFacility", f.FacilityName);
					// Stops at the first unknown facility, so only that one is logged.
					return true;
				}
			}

			AddToLog("NotAddingNewFacility");
			return false;
		}

		/// <summary>
		/// Compare the new product versions with what is installed in the KVM.
		/// </summary>
		/// <param name="allSystemProducts">Collection of system products.</param>
		/// <param name="allNewProducts">Collection of new products.</param>
		/// <returns>True if the version of any of the products is greater than the version that is installed in the KMV, else false.</returns>
		private bool NewProductVersionsGreaterThanKVM(ArrayList allSystemProducts, ArrayList allNewProducts)
		{
			if (null == allSystemProducts)  {
				throw new ArgumentNullException("allSystemProducts");
			}

			if (null == allNewProducts) {
				throw new ArgumentNullException("allNewProducts");
			}

			foreach (BSFrame.SQLUtil.Product np in allNewProducts) {
				// IndexOf uses Product equality and returns -1 for a product that is not in the
				// list; callers must make sure every new product is present before this runs.
				BSFrame.SQLUtil.Product kp = (BSFrame.SQLUtil.Product)allSystemProducts[allSystemProducts.IndexOf(np)];
				// Any single product with a newer version than the master database counts, even if
				// the others are equal or older.
				if (np.VersionObject > kp.VersionObject) {
					AddToLog("NewProductVersionGreaterThanKVM", np.DisplayName, np.Version, kp.Version);
					return true;
				}
			}

			AddToLog("NewProductVersionNotGreaterThanKVM");
			return false;
		}

		/// <summary>
		/// Test that the product that are to be installed are the same that are installed
		/// on the server that has the KVM installed.
		/// </summary>
		/// <param name="allSystemProducts">The products that are installed on the server with the KVM.</param>
		/// <param name="allNewProducts">The products that is desired to be installed in this scenario.</param>
		/// <returns>True if the proposed product installation is the same as defined for the KVM server, else false.</returns>
		private bool ProductListsEqual(ArrayList allSystemProducts, ArrayList allNewProducts)
		{
			if (null == allSystemProducts)  {
				throw new ArgumentNullException("allSystemProducts");
			}

			if (null == allNewProducts) {
				throw new ArgumentNullException("allNewProducts");
			}

			// check for count first
			if (allSystemProducts.Count != allNewProducts.Count) {
				return false;
			}

			// check each product
			foreach (BSFrame.SQLUtil.Product p in allSystemProducts) {
				if ( false == allNewProducts.Contains(p)) {
					AddToLog("NewProductListMissingProduct", p.DisplayName);
					return false;
				}
			}

			AddToLog("ProductListsAreEqual");
			return true;
		}

		/// <summary>
		/// Test that the KVM had been configured for multi-site operation.
		/// </summary>
		/// <param name="allSystemFacilities">The facilities collection that represents the KVM's activated flags.</param>
		/// <returns>True if the KVM has been enabled for Multi-Site operation.</returns>
		private bool IsKVMMultiSiteEnabled(ArrayList allSystemFacilities)
		{
			if (null == allSystemFacilities)
			{
			  throw new ArgumentNullException("systemFacilities");
			}

			foreach (BSFrame.SQLUtil.Facility f in allSystemFacilities)
			{
			  // Is the Multi-sites facility present?
			  if ("Multi-Site".ToUpper() == f.FacilityName.Trim().ToUpper())
			  {
				return true;
			  }
			}

			return false;
		}

		/// <summary>
		/// Does the new product list encompass *all* the KVM product list.
		/// </summary>
		/// <param name="newProducts">New products to be installed.</param>
		/// <param name="sysProducts">Existing products installed in the KVM.</param>
		/// <returns>True if every KVM product is in the new product list, else false.</returns>
		private bool IsNewProductListEqualOrGreaterThanKVMProductList(ArrayList newProducts, ArrayList sysProducts)
		{
			// An empty list throws rather than returning false, so Run reports it as an exception
			// failure.
			if (newProducts == null || newProducts.Count == 0) {
				throw new ArgumentException("newProducts");
			}

			// An empty product list in the master database is also treated as an error, not as a
			// trivially matching list.
			if (sysProducts == null || sysProducts.Count == 0) {
				throw new ArgumentException("sysProducts");
			}

			// for each sysProduct, validate that there is a matching newProduct
			foreach (BSFrame.SQLUtil.Product p in sysProducts) {
				if (false == newProducts.Contains(p)) {
					AddToLog("NewProductListMissingProduct", p.DisplayName);
					return false;
				}
			}
			return true;
		}

		private ArrayList GetNewFacilities()
		{
			string sysFacilities = BSFrame.Arguments.Instance.GetValue(String.Empty, "EDM_FACILITIES");

			// A missing facility argument becomes an empty list, so no facilities are added and
			// AddingNewFacilities returns false.
			if (sysFacilities == null) {
				sysFacilities = string.Empty;
			}

			ArrayList facilities = new ArrayList();

			// Empty entries are dropped, so "A;;B;" gives two facilities, A and B.
			foreach (string facility in sysFacilities.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				// The display name is left empty because only the facility name comes from the
				// arguments.
				facilities.Add(new BSFrame.SQLUtil.Facility(facility, String.Empty));
				AddToLog("FacilityToBeInstalled",facility);
			}

			return facilities;
		}

		private ArrayList GetNewProducts()
		{
			string sysProducts = BSFrame.Arguments.Instance.GetValue(String.Empty, "EDM_PRODUCTS");
			// Unlike facilities, a missing or blank product list is a configuration error, which
			// fails the whole check.
			if (null == sysProducts || string.Empty == sysProducts.Trim() )
			{
				throw new ArgumentException(Resources.GetString("InvalidConfigurationData-EDM_PRODUCTS"));
			}

			string sysProductVersion = BSFrame.Arguments.Instance.GetValue(String.Empty, "EDM_PRODUCTS_VERSION");
			if (null == sysProductVersion || string.Empty == sysProductVersion.Trim())
			{
				throw new ArgumentException(Resources.GetString("InvalidConfigurationData-EDM_PRODUCTS_VERSION"));
			}
			try
			{
				// The string is parsed only to validate it; Version needs two to four numeric
				// parts, so "5" or "5.x" is rejected here with its own message.
				new Version(sysProductVersion);
			}
			catch (Exception e)
			{
				throw new ArgumentException(string.Format(Resources.GetString("InvalidConfigurationData-EDM_PRODUCTS_VERSION-InvalidFormat"),sysProductVersion, e.Message));
			}

			ArrayList productsToInstall = new ArrayList();

			// Every product gets the same version string, because the arguments carry a single
			// version for all products.
			foreach (string product in sysProducts.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				productsToInstall.Add(new BSFrame.SQLUtil.Product(product, String.Empty, sysProductVersion));
				AddToLog("ProductToBeInstalled", product);
			}

			return productsToInstall;
		}

		/// <summary>
		/// Checks to see if this server is already a member site by comparing
		/// the machine name to the sites in the KVM Sites table.
		/// </summary>
		/// <param name="sites">The sites in the KVM.</param>
		/// <returns>True if this server is alread an EDM Site else false.</returns>
		private bool IsThisServerAMemberSite(ArrayList sites)
		{
			if (null == sites) {
				throw new ArgumentNullException("sites");
			}

			// Each Sites entry is cast to string, so the Sites list must hold machine names as
			// strings.
			foreach(string machineName in sites) {
				// The comparison ignores case and surrounding spaces of both names.
				if (machineName.Trim().ToUpper() == Environment.MachineName.Trim().ToUpper()) {
					AddToLog("ServerAlreadyAMemberSite",Environment.MachineName);
					return true;
				}
			}

			AddToLog("ServerNotAMemberSite", Environment.MachineName);
			return false;
		}

		/// <summary>
		/// Check for the Database and Tables needed to support a multi-site installation.
		/// </summary>
		/// <returns>True if KVM expected version, else false.</returns>
		private bool IsMultiSiteCapableKVMPresent()
		{
			// The database has to exist before the table checks, because the connection below
			// names it directly.
			ArrayList databaseNames = BSFrame.SQLUtil.GetDatabases();
			if (!BSFrame.SQLUtil.IsDBNameInTheList(databaseNames, "KnowledgeVaultMaster")) {
				AddToLog("CheckAutodeskVaultInstanceSiteCompatibility_NoKVM","KnowledgeVaultMaster");
				return false;
			}

			// Database exists now look for table schema
			SqlConnection sqlConn = BSFrame.SQLUtil.ConnectToServer("KnowledgeVaultMaster");
			// Both the Facilities and Sites tables are needed; without either, multi-site is not
			// set up and the check is skipped.
			if (!BSFrame.SQLUtil.TableExists(sqlConn, "Facilities") || !BSFrame.SQLUtil.TableExists(sqlConn, "Sites")) {
				sqlConn.Close();
				AddToLog("CheckAutodeskVaultInstanceSiteCompatibility_NoMSTables", "KnowledgeVaultMaster");
				return false;
			}

			sqlConn.Close();
			return true;
		}

		#region Helper Methods

		/// <summary>
		/// Append values to the log
		/// </summary>
		/// <param name="resourceName">Resource name to be logged</param>
		/// <param name="values">Strings to replace the placeholders for the resource</param>
		private void AddToLog(string resourceName, params string[] values)
		{
			if (null == resourceName) {
				throw new ArgumentNullException("resourceName");
			}

			string message = Resources.GetString(resourceName);
			// String.Format runs only when values are given, so a resource with literal braces can
			// still be logged without arguments.
			if (values != null && values.Length > 0) {
				message = String.Format(message, values);
			}
			// Each entry ends with a newline, so successive log calls appear on separate lines.
			Log.Information += message + Environment.NewLine;

		}
		#endregion Helper Methods

		#endregion Private Methods
	}

	/// <summary>
	/// This class represents the check as to whether the current user is a member of the Adminstrators group
	/// </summary>
	public class CreateUser : BSFrame.BSCheck
	{
		/// <summary>
		/// Constructor: Initializes the object to check whether the current user is a member of the Adminstrators group
		/// </summary>
		public CreateUser()
		{
			Action = Resources.GetString("CheckCreateUser_Action");
			HelpKeyword = "HELPID_CheckAnonymousUser.htm";
		}

		/// <summary>
		/// Member override of BSCheck.Run
		/// Checks whether the current user is a member of the Adminstrators group and sets the Result member accordingly
		/// </summary>  
		protected override BSFrame.ErrorCodes Run()
		{
			// Defaults to success; only a confirmed non-administrator or an exception changes it.
			Result = BSFrame.ErrorCodes.STATUS_PREREQ_INSTALL_SUCCESS;
			try 
			{	
				// get current principal
				WindowsPrincipal oPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());

				// determine if we are in administrators role
				if (oPrincipal.IsInRole(WindowsBuiltInRole.Administrator))
				{
					Result = BSFrame.ErrorCodes.STATUS_PREREQ_INSTALL_SUCCESS;
				}
				else
				{
					Result = BSFrame.ErrorCodes.PREREQ_INSTALL_FAILURE;
					Message = Resources.GetString("CheckCreateUser_Message");
					ToolTip = Resources.GetString("CheckCreateUser_ToolTip");
					Log.Information += Resources.GetString("RESOLUTION_CheckCreateUser") + Environment.NewLine;
				}
			}
			catch (Exception e)
			{
				Result = BSFrame.ErrorCodes.PREREQ_INSTALL_FAILURE;
				Message = e.Message;
				BSFrame.ErrorLogItem err = new BSFrame.ErrorLogItem();
				err.Title = Resources.GetString("Exception");
				err.Message = e.Message;
				err.Trace = e.StackTrace;
				BSFrame.LogUtil.Instance.WriteMessage(err);
			}
			
			return Result;

		}
	}

	/// <summary>
	/// This class represents a check as to whether the IE Proxy Settings are enabled
	/// </summary>
	public class DefaultProxySettings : BSFrame.BSCheck
	{
		/// <summary>
		/// Constructor: Initializes the object to check whether the IE Proxy Settings are enabled
		/// </summary>
		public DefaultProxySettings()
		{
			Action = Resources.GetString("CheckDefaultProxySettings_Action");
			HelpKeyword = "HELPID_CheckDefaultProxySettings.htm";
		}

		/// <summary>
		/// Member override of BSCheck.Run
		/// Checks whether the IE Proxy Settings are enabled and sets the Result member accordingly
		/// </summary>  
		protected override BSFrame.ErrorCodes Run()
		{
			Result = BSFrame.ErrorCodes.STATUS_PREREQ_INSTALL_SUCCESS;
			try 
			{	
				// Can't use System.Net.GlobalProxySelection.Select.Address as it does not return correct value
				WebProxy wpDefault = WebProxy.GetDefaultProxy();
				// A null Address means no proxy is configured, which is the only success case; any
				// configured proxy gives a warning, not a failure.
				if (wpDefault != null && wpDefault.Address != null)
				{
					Result = BSFrame.ErrorCodes.PREREQ_INSTALL_WARNING;
					Message = Resources.GetString("CheckDefaultProxySettings_Message");
					ToolTip = Resources.GetString("CheckDefaultProxySettings_ToolTip");
					Log.Information += "ProxyURI=" + (wpDefault.Address != null ? wpDefault.Address.ToString() : "") + Environment.NewLine;
					if (wpDefault.BypassList != null)
					{
						StringBuilder sbList = new StringBuilder("ByPassList=");
						// Each bypass entry goes on its own line after the "ByPassList=" label.
						foreach(string strUrl in wpDefault.BypassList)
						{
							sbList.Append(" " + strUrl + Environment.NewLine);
						}
						Log.Information += sbList.ToString();
					}
					if (wpDefault.BypassProxyOnLocal == true)
					{
						Log.Information += "BypassProxyOnLocal=true" + Environment.NewLine;
					}
					Log.Information += Resources.GetString("RESOLUTION_CheckDefaultProxySettings") + Environment.NewLine;
				}
			}
			catch (Exception e)
			{
				// A failure to read proxy settings is only a warning, matching the severity of a
				// configured proxy.
				Result = BSFrame.ErrorCodes.PREREQ_INSTALL_WARNING;
				Message = e.Message;
				BSFrame.ErrorLogItem err = new BSFrame.ErrorLogItem();
				err.Title = Resources.GetString("Exception");
				err.Message = e.Message;
				err.Trace = e.StackTrace;
				BSFrame.LogUtil.Instance.WriteMessage(err);
			}
			
			return Result;
		}
	}

	/// <summary>
	/// This class represents a check as to whether the DNS is resolved.
	/// </summary>
	public class DNSConnection : BSFrame.BSCheck
	{
		/// <summary>
		/// Constructor: Initializes the object to check whether the DNS is resolved.
		/// </summary>
		public DNSConnection()
		{
			Action = Resources.GetString("CheckDNSConnection_Action");
			HelpKeyword = "HELPID_CheckDNSConnection.htm";
		}

		/// <summary>
		/// Member override of BSCheck.Run.
		/// Checks whether the DNS is resolved and sets the Result member accordingly.
		/// </summary>  
		protected override BSFrame.ErrorCodes Run()
		{
			Result = BSFrame.ErrorCodes.STATUS_PREREQ_INSTALL_SUCCESS;
			try 
			{                 
				// Write the name of this host to the log file
				Log.Information += string.Format(Resources.GetString("LOG_HostNameFromDNS"), Dns.GetHostName()) + Environment.NewLine;
				
				// Get all the IP address of the host
				IPHostEntry ihe = System.Net.Dns.Resolve(System.Net.Dns.GetHostName());
				// An empty address list is treated like a resolution failure, so it reaches the
				// same warning in the catch.
				if (ihe == null || ihe.AddressList.Length == 0) 
				{
					throw new Exception();
				}

				// Write the IP address list to the log file
				Log.Information += string.Format(Resources.GetString("LOG_HostIPAddressesFromDNS"), Dns.GetHostName()) + Environment.NewLine;
				foreach (IPAddress addr in ihe.AddressList)
				{
					Log.Information += "\t" + addr.ToString() + Environment.NewLine;
				}

				// Only IP V4 protocol is supported
				if (ihe.AddressList[0].AddressFamily != AddressFamily.InterNetwork)
				{
					throw new Exception();
				}
			}
			catch (Exception)
			{
				// Every DNS problem, including an exception from the lookup itself, leads to a
				// warning rather than a failure.
				Result = BSFrame.ErrorCodes.PREREQ_INSTALL_WARNING;
				Message = Resources.GetString("CheckDNSConnection_Message");
				ToolTip = Resources.GetString("CheckDNSConnection_ToolTip");
				Log.Information += string.Format(Resources.GetString("RESOLUTION_CheckDNSConnection"), BSFrame.Arguments.Instance.GetValue("SETUP","PRODUCT_NAME")) + Environment.NewLine;
			}
			
			return Result;
		}
	}

	/// <summary>
	/// This class represents the check as to whether we can gather system and application error logs from the Event Log
	/// </summary>
	public class EventLogInfo : BSFrame.BSCheck
	{
		/// <summary>
		/// Constructor: Initializes the object to check whether we can gather system and application error logs from the Event Log
		/// </summary>
		public EventLogInfo()
		{
			Action = Resources.GetString("CheckEventLogInfo_Action");
			HelpKeyword = "HELPID_CheckGatherLogFiles.htm";
		}

		/// <summary>
		/// Member override of BSCheck.Run
		/// Checks whether we can gather system and application error logs from the Event Log and sets the Result member accordingly
		/// </summary>  
		protected override BSFrame.ErrorCodes Run()
		{
			Result = BSFrame.ErrorCodes.STATUS_PREREQ_INSTALL_SUCCESS;

			StreamWriter swOutput = null;
			try 
			{
				EventLog[] oLogs = EventLog.GetEventLogs();
				string strName = "";
				string strSource = Resources.GetString("SourceLogProp");
				string strDate = Resources.GetString("DateLogProp");
				string strEntry = Resources.GetString("EntryLogProp");
				foreach (EventLog oEventLog in oLogs)
				{
					// Only the Application and System logs are exported; any other log is passed
					// over by the continue.
					switch(oEventLog.Log)
					{
						case "Application":
						{
							strName = BSFrame.Utility.CreateLogFileName("App_Log_");
							// The file is opened in append mode, so an existing file of the same
							// name is extended, not replaced.
							swOutput = new StreamWriter(strName, true);
							Log.Information += string.Format(Resources.GetString("AppLogMessage"), strName) + Environment.NewLine;
							break;
						}
						case "System":
						{
							strName = BSFrame.Utility.CreateLogFileName("Sys_Log_");
							swOutput = new StreamWriter(strName, true);
							Log.Information += string.Format(Resources.GetString("SysLogMessage"), strName) + Environment.NewLine;
							break;
						}
						default:
						{
							continue;
						}
					}

					foreach (EventLogEntry oEntry in oEventLog.Entries)
					{
						if (swOutput != null)
						{
							// Only errors and warnings are written; information and audit entries
							// are left out.
							if (oEntry.EntryType == EventLogEntryType.Error || oEntry.EntryType == EventLogEntryType.Warning)
							{
								swOutput.WriteLine(string.Format("\t{0}: {1}", strSource, oEntry.Source));
								swOutput.WriteLine(string.Format("\t{0}: {1}", strDate, oEntry.TimeGenerated));
								swOutput.WriteLine(string.Format("\t{0}: {1}", strEntry, oEntry.Message));
								swOutput.WriteLine();
							}
						}
					}
					// The writer is flushed and closed after each log, so each file is complete
					// before the next log starts.
					if (swOutput != null)
					{
						swOutput.Flush();
						swOutput.Close();
					}
					oEventLog.Close();
				}
			}
			catch (Exception e)
			{
				BSFrame.ErrorLogItem err = new BSFrame.ErrorLogItem();
				err.Title = Resources.GetString("Exception");
				err.Message = e.Message;
				err.Trace = e.StackTrace;
				BSFrame.LogUtil.Instance.WriteMessage(err);
				if (swOutput != null)
					swOutput.Close();
				// Any failure while reading or writing the logs fails this check.
				Result = BSFrame.ErrorCodes.PREREQ_INSTALL_FAILURE;
			}
			
			return Result;
		}
	}

	/// <summary>
	/// This class represents a check as whether File and Print Sharing is started.
	/// </summary>
	public class FileAndPrintSharing : BSFrame.BSCheck
	{
		/// <summary>
		/// Constructor: Initializes the object to check whehter File and Print Sharing is enabled.
		/// </summary>
		public FileAndPrintSharing()
		{
			Action = Resources.GetString("CheckFileAndPrintSharing_Action");
			HelpKeyword = "HELPID_CheckFileAndPrintSharing.htm";
		}

		/// <summary>
		/// Whether the "Server" service is running.
		/// </summary>
		/// <returns>Whether the "Server" service is running. </returns>
		private bool IsLanManServerRunning()
		{
			// Service names are compared without case, so "LanmanServer" matches.
			foreach(ServiceController oService in ServiceController.GetServices())
			{
				if (oService.ServiceName.ToLower().Equals("lanmanserver"))
				{
					if(oService.Status == ServiceControllerStatus.Running)
					{		
						oService.Close();
						return true;
					}
					oService.Close();
					break;
				}
			}
			return false;
		}

		/// <summary>
		/// To figure out whether File and Print Sharing is enabled.
		/// It is determined by whether the machine name is registered with the "<20>" suffix in "nbtstat -n"
		/// </summary>
		/// <returns>whether File and Printer Sharing is enabled</returns>
		private bool IsFilePrintSharingEnabled()
		{
			bool	 bEnabled = false;
			Process proc=null;
			try
			{	
				proc = new Process();
				proc.StartInfo.FileName = "nbtstat";
				proc.StartInfo.Arguments ="-n";
				proc.StartInfo.CreateNoWindow = true;
				proc.StartInfo.UseShellExecute = false;       
				proc.StartInfo.RedirectStandardOutput = true; 
				proc.Start();
				
				string info = proc.StandardOutput.ReadToEnd();
			
				proc.WaitForExit();

				string[] arrLines = info.Split(Environment.NewLine.ToCharArray());
				if (arrLines != null && arrLines.Length > 0)
				{
					for (int i=0; i<arrLines.Length; i++)
					{
						string strLine = arrLines[i].Trim();
						if (strLine.Length > 0)
						{
							// A line starting with this machine's name and holding the "<20>"
							// suffix marks the server name as registered.
							if (strLine.StartsWith(Environment.MachineName) && strLine.IndexOf("<20>") > 0)
							{
								bEnabled = true;
								break;
							}
						}
					}
				}
			}
			catch
			{
				bEnabled = false;
			}
			finally
			{
				if (proc!=null)
				{
					proc.Close();
				}
			}
			
			return bEnabled;
		}	
    
		/// <summary>
		/// Member override of BSCheck.Run
		/// Check whether the File and Print Sharing is started and sets the Result member accordingly
		/// </summary> 
		protected override BSFrame.ErrorCodes Run()
		{
			Result = BSFrame.ErrorCodes.STATUS_PREREQ_INSTALL_SUCCESS;
			// Only the Server service state decides this check.
			if(!IsLanManServerRunning())
			{
				Result = BSFrame.ErrorCodes.PREREQ_INSTALL_FAILURE;
				Message = Resources.GetString("CheckFileAndPrintSharing_Message");
				ToolTip = Resources.GetString("CheckFileAndPrintSharing_ToolTip");
				Log.Information += Resources.GetString("RESOLUTION_CheckFileAndPrintSharing");
			}
			return Result;
		}
	}

	/// <summary>
	/// This class represents the check as to whether firewall is being used. 
	/// </summary>
	public class FirewallExistence : BSFrame.BSCheck
	{
		private int m_nPort;
		/// <summary>
		/// Each row pairs a process name to look for with the name shown to the user.
		/// </summary>
		private string[,] m_strKnownFirewalls = {{"zlclient","Zone Alarm"},{"blackice","Black Ice"},{"alg","Windows Firewall"}};
	
		/// <summary>
		/// Constructor: Initializes the object to check whether firewall is being used.
		/// </summary>
		public FirewallExistence()
		{		
			Action = Resources.GetString("CheckFirewallExistence_Action");
			HelpKeyword = "HELPID_CheckFirewallExistence.htm";
			// Convert.ToInt32 turns a null port argument into 0 and throws on a non-numeric one,
			// which would happen while the check is being created.
			m_nPort = Convert.ToInt32(BSFrame.Arguments.Instance.GetValue(String.Empty, "IISPORTNUMBER"));
		}

		/// <summary>
		/// Get the currently enabled firewall product.
		/// </summary>
		/// <returns>Firewall name.</returns>
		public static string GetFireWallNameFromSecurityCenter()
		{
			string firewallName = string.Empty;
			try
			{
				ManagementPath msPath = new ManagementPath();
				msPath.Server = Environment.MachineName;
				msPath.NamespacePath = @"root\SecurityCenter";
				ManagementScope ms = new ManagementScope(msPath);
				ObjectQuery qry = new ObjectQuery("Select * from FirewallProduct");
				ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(ms, qry);
				foreach(ManagementObject installedFW in objSearcher.Get())
				{
					// Only the first enabled firewall product is reported.
					if ((bool)installedFW["enabled"])
					{
						firewallName = installedFW["displayName"].ToString();
						break;
					}
				}
			}
			catch 
			{}
			return firewallName;
		}

		/// <summary>
		/// Figure out whether a service is running or not.
		/// </summary>
		/// <param name="strServiceName">The service which is to check whether it is running.</param>
		/// <returns>Whether the service is running or not.</returns>
		public static bool IsServiceRunning(string strServiceName)
		{
			// A null or blank name returns false without listing services.
			if (strServiceName == null || strServiceName.Trim()==string.Empty)
			{
				return false;
			}

			foreach(ServiceController oService in ServiceController.GetServices())
			{
				if (oService.ServiceName.ToLower().Equals(strServiceName.ToLower()))
				{
					if(oService.Status == ServiceControllerStatus.Running)
					{						
						oService.Close();
						return true;
					}
					oService.Close();
					break;
				}
			}
			return false;
		}

		/// <summary>
		/// For pre Vista systems, go to the registry to figure out whether the built-in firewall (Windows Firewall) is enabled or not.
		/// </summary>
		/// <param name="nPort">The port used.</param>
		/// <returns>Whether "Windows Firewall" is enabled or not.</returns>
		/// <remarks>
		/// Windows Firewall(WinXP SP2):The firewall program will indicate the FirewallPolicy for 3 possible network profile types(Standard Profile, Domain Profile, StandardProfile). 
		/// The Standard Profile type is the default policy for when the computer has a connection to a network that does not have a connection to an Active Directory domain 
		/// controller (such as the Internet). The Domain Profile type is the policy used when the computer connects to a network with a connection to an Active Directory 
		/// domain controller. This policy is set up to apply when a domain controller is able to receive domain authentication requests from the local computer. The 
		/// StandardProfile is the default adaptive profile applied when a computer connects to a network of uncertain status (e.g. connecting to the Internet). 
		/// </remarks>
		public static bool IsWindowsFirewallEnabled(int nPort)
		{
			// Defaults to enabled, so a registry read that throws is reported as an active
			// firewall.
			bool bIsEnabled = true;
			// If the firewall service is not running, the firewall is treated as off regardless of
			// the registry.
			if (IsServiceRunning("SharedAccess"))
			{
				try
				{
					RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile");
					if(regKey!=null)
					{
						// EnableFirewall equal to 0 means the firewall is off; a missing value
						// throws and leaves the default of enabled.
						if (int.Parse(regKey.GetValue("EnableFirewall").ToString()) == 0)
						{
							bIsEnabled = false;
						}
						else
						{
							int nDoNotAllowExceptions = 0;
							RegistryKey regGloballyOpenPortsKey = null;
							try
							{
								regGloballyOpenPortsKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile\GloballyOpenPorts\List");
								// A missing DoNotAllowExceptions value leaves 0, which means
								// exceptions are allowed.
								nDoNotAllowExceptions = int.Parse(regKey.GetValue("DoNotAllowExceptions").ToString());
							}
							catch
							{
							}

							// Open-port exceptions count only when exceptions are allowed.
							if (regGloballyOpenPortsKey != null && nDoNotAllowExceptions != 1)
							{
								// A value such as "80:TCP:*:Enabled" for the port means the port
								// is open to all, so the firewall is not counted as blocking; a
								// missing value throws and keeps the enabled result.
								bIsEnabled = !regGloballyOpenPortsKey.GetValue(nPort.ToString()+":TCP").ToString().StartsWith(nPort.ToString()+":TCP:*:Enabled");
								regGloballyOpenPortsKey.Close();
							}
						}
						regKey.Close();
					}
				}
				catch
				{
				}
			}
			else
			{
				bIsEnabled = false;
			}
			return bIsEnabled;
		}

		/// <summary>
		/// For Vista, go to registry to figure out whether the built-in firewall (Windows Firewall) is enabled or not.
		/// If the built-in firewall is not activated, set the error/warning code by oneself by parsing the registry.
		/// because with the Win32_Product management object the name of the firewall can't be found.
		/// </summary>
		/// <param name="nPort">The port used.</param>
		/// <returns>Whether "Windows Firewall" is enabled or not.</returns>
		/// <remarks>
		/// Windows Firewall(Windows Vista taken from: http://msdn2.microsoft.com/en-us/library/aa365382.aspx#paench40510164_21250862):
		/// On Windows Vista systems running the Windows Firewall service, all firewall but not security policies have separate domain, standard, 
		/// and public profiles. The system uses the domain profile when the computer is joined to an Active Directory domain. The system uses the 
		/// standard profile when a user logs on to the system using an account that is not joined to a domain or that is not part of an Active Directory 
		/// trust domain. Finally, the system uses the public profile when Windows Vista detects that there is no trust relationship between a network 
		/// card and domains or domain trust relationships.   If one or more network cards are not in a trust relationship, the system switches the 
		/// effective profile to the public profile. If the system determines that the trust relationship is restored for all the network cards, the 
		/// effective profile switches from the public profile to the domain profile.  Because a Windows Vista computer can be configured to run 
		/// several network cards connected to different networks that are members of different trust relationships, Windows Vista maintains a single 
		/// effective profile for each service configured to use the firewall policy, which is independent of logon consideration or hardware state.
		///
		/// Only the global settings and the interface settings of the FirewallPolicy (see: http://msdn2.microsoft.com/en-us/library/aa365333.aspx can be set.
		/// A knowledge base article with the description on how to do this: http://support.microsoft.com/default.aspx?scid=kb;en-us;875357
		/// </remarks>		
		public static bool IsWindowsVistaFirewallEnabled(int nPort)
		{
			bool bIsEnabled = true;
			if (IsServiceRunning("MpsSvc"))
			{
				string strPath="";
				// The profile read depends on the OS type; other types leave the path empty.
				if (BSFrame.OperatingSystemInfo.GetOSType() == BSFrame.OS.WINDOWS_VISTA)
				{
					strPath = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile";
				}
				else if (BSFrame.OperatingSystemInfo.GetOSType() == BSFrame.OS.WINDOWS_VISTASP1)
				{
					strPath = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\PublicProfile";
				}

				try
				{
					RegistryKey regKey = Registry.LocalMachine.OpenSubKey(strPath);
					if(regKey!=null)
					{
						if (int.Parse(regKey.GetValue("EnableFirewall").ToString()) == 0)
						{
							bIsEnabled = false;
						}
						else
						{
							int nDoNotAllowExceptions = 0;
							RegistryKey regFirewallRulesKey = null;
							try
							{
								regFirewallRulesKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules");
								nDoNotAllowExceptions = int.Parse(regKey.GetValue("DoNotAllowExceptions").ToString());
							}
							catch
							{
							}

							if (regFirewallRulesKey != null && nDoNotAllowExceptions != 1)
							{
								//Go through each rule and determine if there is a entry that points to this  port
								//Only TCP and active incoming rules are checked.
								foreach(string strEntryName in regFirewallRulesKey.GetValueNames())
								{
									// Only values whose names start with "{" are read as rules.
									if (strEntryName.StartsWith("{"))
									{
										//for each port check that that first version is correct, action is allow, that is active, direction
										//is in and it is the port number.  If all this is true then the firewall is on
										bool bV2 = false;
										bool bAllow = false;
										bool bActive = false;
										bool bIn = false;
										bool bTCP = false;
										bool bPortFound = false;

										string strEntryValue = regFirewallRulesKey.GetValue(strEntryName).ToString();
										if (strEntryValue.Contains("|LPort=" + nPort.ToString() + "|"))
										{
											bPortFound = true;
										}

										// Rule settings are separated by "|", and each setting
										// must match one of the cases exactly.
										foreach (string strConfigSetting in strEntryValue.Split('|'))
										{
											switch(strConfigSetting)
											{
												case "v2.0":
													bV2 = true;
													break;
												case "Action=Allow":
													bAllow = true;
													break;
												case "Active=TRUE":
													bActive = true;
													break;
												case "Dir=In":
													bIn = true;
													break;
												case "Protocol=6":
													bTCP = true;
													break;
											}
										}

										// One active, inbound, allowing TCP rule for the port is
										// enough for the firewall to be treated as not blocking.
										if (bV2 && bAllow && bActive && bIn && bTCP && bPortFound)
										{
											bIsEnabled = false;
											break;
										}
									}
								}
							}
						}
					}
				}
				catch
				{
				}
			}
			else
			{
				bIsEnabled = false;
			}
			return bIsEnabled;
		}

		/// <summary>
		/// From a list of known firewall, detect whether a firewall is currently running.
		/// </summary>
		/// <returns>The name of the firewall.</returns>
		/// <remarks>This function is mainly useful for Windows 98.</remarks>
		public string GetFireWallNameFromProcessList()
		{
			string strName = string.Empty;
			try
			{
				for (int i=0;i<m_strKnownFirewalls.GetLength(0);i++)
				{
					Process[] arrProcess = Process.GetProcessesByName(m_strKnownFirewalls[i,0]);
					if (arrProcess != null && arrProcess.Length > 0)
					{
						strName = m_strKnownFirewalls[i,1];
						break;
					}
				}
			}
			catch
			{
			}
			return strName;
		}

		/// <summary>
		/// This overridded method is to detect whether there is any firewall in the system.
		/// </summary>  
		protected override BSFrame.ErrorCodes Run()
		{
			BSFrame.IISVer iisVer = BSFrame.OperatingSystemInfo.GetIISVersion();
			// IIS 5 and 5.1 return skipped at once without setting Result.
			if (iisVer == BSFrame.IISVer.Iis5 || iisVer == BSFrame.IISVer.Iis51)
			{
				return BSFrame.ErrorCodes.PREREQ_INSTALL_SKIPPED;
			}

			// Stays skipped when no firewall is found or when detection throws.
			Result = BSFrame.ErrorCodes.PREREQ_INSTALL_SKIPPED;
			try
			{
                var firewallName = GetFireWallNameFromSecurityCenter();
                var osType = BSFrame.OperatingSystemInfo.GetOSType();
                // Security Center is tried first; registry and process checks are used only when
                // it gives no name.
                if (firewallName.Length == 0)
				{
                    if (osType == BSFrame.OS.WINDOWS_VISTA || osType == BSFrame.OS.WINDOWS_VISTASP1)
                    {
                        if (IsWindowsVistaFirewallEnabled(m_nPort))
                        {
                            firewallName = "Windows Firewall";
                        }
                    }
                    else if ((osType == BSFrame.OS.WINDOWS_XPSP2 && BSFrame.OperatingSystemInfo.GetOSServicePack() > BSFrame.ServicePack.ServicePack1) ||
							(BSFrame.OperatingSystemInfo.Is64BitWindows() ||
							osType == BSFrame.OS.WINDOWS_2003))
					{
						if (IsWindowsFirewallEnabled(m_nPort))
						{
                            firewallName = "Windows Firewall";
						}
					}
					else
					{
                        // All other systems fall back to looking for known firewall processes.
                        firewallName = GetFireWallNameFromProcessList();
					}
				}

                // Any detected firewall gives a warning naming it, the web site and the port to
                // open.
                if (firewallName != string.Empty)
				{
				
					Result = BSFrame.ErrorCodes.PREREQ_INSTALL_WARNING;
					string strSite = BSFrame.Arguments.Instance.GetValue(String.Empty, "IISWEBSITENAME");
                    Message = string.Format(Resources.GetString("CheckFirewallExistence_Message"), firewallName, strSite);
					ToolTip = Resources.GetString("CheckFirewallExistence_ToolTip");
					string strPort = BSFrame.Arguments.Instance.GetValue(String.Empty, "IISPORTNUMBER");
					Log.Information += string.Format(Resources.GetString("RESOLUTION_CheckFirewallExistence"), strPort);
				}
			}
			catch
			{
			}
			return Result;
		}
	}
}
