using System;
using System.Text;
using System.DirectoryServices;
using BSFrame;

namespace BootStrapper
{
    public class CheckPrimaryDomainControllerEmulator : BSFrame.BSCheck
    {
        public CheckPrimaryDomainControllerEmulator()
            : base()
        {
            this.HelpKeyword = "HELPID_CheckPrimaryDomainControllerEmulator.htm";
        }

        protected override BSFrame.ErrorCodes Run()
        {
            // CANCELLED is both the "not applicable" result and the result left after an exception
            // below.
            this.Result = BSFrame.ErrorCodes.CANCELLED;

            // This Check only applies to Vista and Longhorn AD
            // If it's a Domain Controller,
            // we just continue the check by query PDC Flag Check,
            // else just return CANCELLED.
            if (OSType < BSFrame.OS.LH
                || !BSFrame.OperatingSystemInfo.GetInstance().IsDomainController())
            {
                // Skipped silently, before the Information header is logged.
                return this.Result;
            }

            BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("Information"), true);

            try
            {
                // Search the rootDse entry.
                DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDse");

                // Get the DefaultNamingContext from the rootDse entry.     
                DirectoryEntry defaultNC = new DirectoryEntry("LDAP://" + rootDse.Properties["DefaultNamingContext"][0].ToString());

                // Use the fsmoRoleOwner property of the defaultNC
                // to find the NTDSA entry. The fsmoRoleOwner
                // contains the distinguished name of the DC fsmo 
                // role owner (pdc).
                DirectoryEntry serverEntry = new DirectoryEntry("LDAP://" + defaultNC.Properties["fsmoRoleOwner"][0].ToString());

                // fsmoRoleOwner names the NTDS Settings object, whose parent is the server object
                // holding dnsHostName.
                DirectoryEntry serverHost = serverEntry.Parent;

                // Get the DNS host name of the PDC emulator.
                string pdcFQDN = serverHost.Properties["dnsHostName"][0].ToString();
                serverHost.Dispose();
                serverEntry.Dispose();
                defaultNC.Dispose();
                rootDse.Dispose();

                // The local FQDN is built from the NetBIOS machine name plus the AD domain, so a
                // host whose DNS name differs from its NetBIOS name compares unequal.
                ActiveDs.IADsADSystemInfo ADSysInfo = new ActiveDs.ADSystemInfoClass();
                string localFQDN = System.Environment.MachineName
                    + "." + ADSysInfo.DomainDNSName;

                // The case-insensitive match succeeds only when this machine holds the PDC
                // emulator role.
                if (!pdcFQDN.ToUpper().Equals(localFQDN.ToUpper()))
                {
                    Result = BSFrame.ErrorCodes.CHECK_FAILED_WARN;
                }
                else
                {
                    Result = BSFrame.ErrorCodes.SUCCESS;
                }
            }
            catch (System.Exception ex)
            {
                BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("Exception"));
                BSFrame.Utility.LogMessage(ex.Message);
                BSFrame.Utility.LogMessage(ex.StackTrace);
            }

            BSFrame.Utility.LogMessage("");

            return this.Result;
        }
    }
}
