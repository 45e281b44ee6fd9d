/*
 * Registers the ASP.NET_4.0 filter with IIS by running a command found under the .NET Framework
 * install root. The constructor builds that command from the ASPFILTER section. Check decides
 * whether it must run, using CheckASPNETFilter to look for an enabled filter whose DLL exists. On
 * 64-bit Windows, Check can also switch off 32-bit application pool mode through the IIS metabase,
 * and then it forces the install to run.
 */
using System;
using BSFrame;
using System.Diagnostics;
using Microsoft.Win32;

namespace BootStrapper
{
	public class ASPNETFilters : BSInstall
	{
		public ASPNETFilters()
		{
			RetrieveGeneralParameters("ASPFILTER");
			// The .NET InstallRoot registry value is joined to INSTALL_CMD by plain concatenation,
			// so no path separator is added between them.
			string installRoot = RegistryUtil.GetStringValue(RegistryUtil.Root.LOCAL_MACHINE,
				@"SOFTWARE\Microsoft\.NETFramework\", "InstallRoot");
			PrepareCommandAndArgs(installRoot + Arguments.Instance.GetValue("ASPFILTER", "INSTALL_CMD"),
				Arguments.Instance.GetValue("ASPFILTER", "INSTALL_CMD_ARGS"));
			
			EnsureLogFolderExists();
			ProcWndStyle = ProcessWindowStyle.Hidden;
		}


        /// <summary>
        /// Returns false when IIS is missing or unrecognised. The filter state is read first. If
        /// 32-bit pools are enabled on 64-bit Windows, that setting is switched off and true is
        /// returned whatever the filter state. IIS 6 reads and changes the whole AppPools node,
        /// while later versions use only DefaultAppPool. The greater-than test relies on IISVer
        /// ordering later versions after IIS_6.
        /// </summary>
        public override bool Check()
        {
            IISVer iisVer = OperatingSystemInfo.GetIISVersion();
            if (iisVer == IISVer.NOT_INSTALLED || iisVer == IISVer.UNKNOWN)
            {
                return false;
            }

            bool run = !CheckASPNETFilter();
            if (iisVer == IISVer.IIS_6 && OperatingSystemInfo.Is64BitWindows() && IsEnable32bitAppOnWin64(true))
            {
                Disable32bitAppOnWin64(true);
                return true;
            }

            if (iisVer > IISVer.IIS_6 && OperatingSystemInfo.Is64BitWindows() && IsEnable32bitAppOnWin64(false))
            {
                Disable32bitAppOnWin64(false);
                return true;
            }

            return run;
        }


		/// <summary>
		/// Returns true when IIS 6 reports its ASP.NET extensions as OK. It also returns true when
		/// a metabase filter whose name starts with ASP.NET_4.0, in any case, is enabled and its
		/// FilterPath file exists. FilterState must be 1 except on IIS 7 and 8. Any exception makes
		/// the result false.
		/// </summary>
		public static bool CheckASPNETFilter()
		{
			bool filterEnabled = false;
			try
			{
				IISVer iisVer = OperatingSystemInfo.GetIISVersion();
				
				if (iisVer == IISVer.IIS_6 && IISDotNetInterop.CheckASPNETExtensions() == ASPNETExtensionStatus.OK)
				{
					filterEnabled = true;
				}

				if (!filterEnabled)
				{
					System.DirectoryServices.DirectoryEntry de = 
						new System.DirectoryServices.DirectoryEntry("IIS://LocalHost/W3SVC/Filters");
					foreach (System.DirectoryServices.DirectoryEntry childEntry in de.Children)
					{
						if (childEntry.Name.ToUpper().StartsWith("ASP.NET_4.0"))
						{
						    if (iisVer == IISVer.IIS_7 || iisVer == IISVer.IIS_8 || 
                                ((int)childEntry.Properties["FilterState"][0] == 1))
							{
								if ((bool)childEntry.Properties["FilterEnabled"][0] 
									&& (new System.IO.FileInfo(childEntry.Properties["FilterPath"][0].ToString()).Exists))
								{
									filterEnabled = true;
									// Closed here because break skips the Close at the end of the
									// loop body.
									childEntry.Close();
									break;
								}
							}
						}
						childEntry.Close();
					}
					de.Close();
				}
			}
			catch(Exception)
			{
			}
		
			return filterEnabled;
		}

		public static void Disable32bitAppOnWin64(bool wholeAppPools)
		{
			System.DirectoryServices.DirectoryEntry de = null;
			try
			{
				if (wholeAppPools)
				{
					de = new System.DirectoryServices.DirectoryEntry("IIS://LocalHost/W3SVC/AppPools");
				}
				else
				{
					de = new System.DirectoryServices.DirectoryEntry("IIS://LocalHost/W3SVC/AppPools/DefaultAppPool");
				}
				
				// Writes 0 to switch the setting off, and CommitChanges saves it; any failure is
				// swallowed silently.
				de.Properties["Enable32bitAppOnWin64"][0] = 0;
				de.CommitChanges();
			}
			catch
			{
			}
			finally
			{
				if (de != null)
				{
					de.Close();
				}
			}
		}

		public static bool IsEnable32bitAppOnWin64(bool wholeAppPools)
		{
			bool enabled = false;
			System.DirectoryServices.DirectoryEntry de = null;

			try
			{
				if (wholeAppPools)
				{
					de = new System.DirectoryServices.DirectoryEntry("IIS://LocalHost/W3SVC/AppPools");
				}
				else
				{
					de = new System.DirectoryServices.DirectoryEntry("IIS://LocalHost/W3SVC/AppPools/DefaultAppPool");
				}
				
				// Stays false if the entry or property cannot be read, so an unreadable setting
				// counts as disabled.
				enabled = (bool)de.Properties["Enable32bitAppOnWin64"][0];
			}
			catch
			{
			}
			finally
			{
				if (de != null)
				{
					de.Close();
				}
			}

			return enabled;
		}
	}
}	
