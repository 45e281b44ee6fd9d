/*
 * Decides whether this machine holds the domain's PDC emulator role. It reads the role owner from
 * Active Directory over LDAP and compares that host's DNS name with the local machine name joined
 * to the AD domain DNS name. Machines that are not domain controllers, and OS types older than
 * WinDesk_WinXP, are reported as not applicable.
 */
using System;
using System.Text;
using BSFrame;
using System.DirectoryServices;

namespace BootStrapper
{
    /// <summary>
    /// This class checks if the machine is running as primary domain controller emulator.
    /// </summary>
    public class PrimaryDomainControllerEmulator : BSCheck
    {
        public PrimaryDomainControllerEmulator(): base()
        {
            HelpKeyword = "HELPID_CheckPrimaryDomainControllerEmulator.htm";
        }

        /// <summary>
        /// Checks whether this server holds the PDC emulator role.
        /// </summary>
        protected override ErrorCodes Run()
        {
            // Stays ERROR_FUNCTION_NOT_CALLED for skipped machines and also when any lookup below
            // throws, because the catch never changes it.
            Result = ErrorCodes.ERROR_FUNCTION_NOT_CALLED;
            if (OperatingSystemInfo.GetOSType() < OS.WinDesk_WinXP)
                return Result;

            if (OperatingSystemInfo.GetInstance().IsDomainController() == false)
                return Result;

            DirectoryEntry rootDSE;
            DirectoryEntry namingContext;
            DirectoryEntry fsmoRoleOwnerEntry;

            String fsmoRoleOwner;
            try
            {
                // Get the FQDN dNSHostName for the server where the FSMO PDC role resides.
                rootDSE = new DirectoryEntry("LDAP://RootDse");

                namingContext = new DirectoryEntry("LDAP://" + rootDSE.Properties["DefaultNamingContext"][0].ToString ());
                // fsmoRoleOwner holds the distinguished name of the NTDS Settings object under the
                // owning server. The dnsHostName is therefore read from that entry's Parent, not
                // from the entry itself.
                fsmoRoleOwnerEntry = new DirectoryEntry("LDAP://" + namingContext.Properties["fsmoRoleOwner"][0].ToString ());
                
                fsmoRoleOwner = fsmoRoleOwnerEntry.Parent.Properties["dnsHostName"][0].ToString ();
                fsmoRoleOwnerEntry.Dispose();
                namingContext.Dispose();
                rootDSE.Dispose();

                ActiveDs.ADSystemInfo adSysInfo = new ActiveDs.ADSystemInfoClass();
                // Builds the local fully qualified name, e.g. MachineName SRV1 and DomainDNSName
                // dom give SRV1.dom.
                String bootStrapperServerName = Environment.MachineName + "." + adSysInfo.DomainDNSName;

                // Both names are upper-cased, so only casing differences are ignored. For example,
                // srv1.dom and SRV1.dom both become SRV1.DOM and give SUCCESS, while any other
                // host gives failure.
                if (! fsmoRoleOwner.ToUpper().Equals(bootStrapperServerName.ToUpper()))
                    Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                else
                    Result = ErrorCodes.SUCCESS;
            }
            catch (Exception e)
            {
                // An exception is only written to the error log; Message and ToolTip stay unset.
                ErrorLogItem item = new ErrorLogItem();
                item.Title = Resources.GetString("Exception");
                item.Message = e.Message;
                item.Trace = e.StackTrace;

                LogUtil.Instance.WriteMessage(item);
            }

            return Result;

        }
    }
}
