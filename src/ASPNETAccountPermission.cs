/*
 * Checks whether the account that runs ASP.NET, together with its groups and a few built-in
 * groups, can read or write the files and folders ASP.NET uses, and whether an IWAM account holds
 * the impersonation privilege. Run drives the check: it first stops on missing IIS or failed IIS7
 * metabase access, then calls GetAccountCheckList once and reuses that list for every path.
 * GetAccountCheckList reads the processModel userName from machine.config and resolves it through
 * the registry, WMI or the IIS6 pool settings, then appends the account's local and global groups
 * and named SID groups. CheckAccessPermissions merges each path's DACL per SID, strips denied bits
 * and compares the remaining masks with the Read, Read_Write and Read_Write_List tables. Run
 * collects seven pass flags and log lines, and any failed flag sets EnableAccountPermissionForASP.
 */
using System;
using BSFrame;

using System.Runtime.InteropServices;
using System.Collections;
using System.Management;
using System.Xml;
using System.IO;
using System.DirectoryServices;
using Microsoft.Win32;
using Microsoft.Win32.Security;
using System.Text;
using System.Security.Principal;

namespace BootStrapper
{
    /// <summary>
    /// Summary description for ASPNETAccountPermission.
    /// </summary>

    public class ASPNETAccountPermission : BSCheck
    {
        /// <summary>
        /// Values compared with the AppPoolIdentityType property that GetAppPoolIdentity reads over
        /// WMI; 0 to 2 map to well-known service SIDs, and 3 makes it read the WAMUserName property
        /// instead.
        /// </summary>
        private const int LOCALSYSTEM = 0;
        private const int LOCALSERVICE = 1;
        private const int NETWORKSERVICE = 2;
        private const int SPECIFICUSER = 3;

        # region NativeMethodsDefine

        /// <summary>
        /// Layout of one entry in the level 0 buffers returned by NetUserGetLocalGroups and
        /// NetUserGetGroups; GetAccountCheckList uses it for both and steps through each buffer by
        /// its marshalled size, which is one pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LOCALGROUP_USERS_INFO_0
        {
            public string groupname;
        }

        [DllImportAttribute("Advapi32.dll", EntryPoint = "GetLengthSid")]
        public static extern int GetLengthSid(IntPtr pSid);

        /// <summary>
        /// With a null server name the local computer is queried; GetAccountCheckList passes level
        /// 0, flags 0 and a preferred maximum of 1024 bytes, and reads entriesread structs from
        /// bufptr.
        /// </summary>
        [DllImport("Netapi32.dll", EntryPoint = "NetUserGetLocalGroups")]
        public static extern int NetUserGetLocalGroups([MarshalAs(UnmanagedType.LPWStr)] string servername, [MarshalAs(UnmanagedType.LPWStr)] string username,  int level, int flags,  out IntPtr bufptr,  int prefmaxlen, out int entriesread, out int totalentries);

        [DllImport("Netapi32.dll", EntryPoint = "NetUserGetGroups")]
        public static extern int NetUserGetGroups([MarshalAs(UnmanagedType.LPWStr)] string servername, [MarshalAs(UnmanagedType.LPWStr)] string username,  int level, out IntPtr bufptr,  int prefmaxlen, out int entriesread, out int totalentries);

        /// <summary>
        /// Receives only the out parameter of LookupAccountName; CheckPrivilege never reads it.
        /// Numbering starts at 1 and each later member follows on.
        /// </summary>
        private enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

        /// <summary>
        /// Passed to LsaOpenPolicy; CheckPrivilege sets every field to zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public LSA_UNICODE_STRING ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Length and MaximumLength are byte counts; ToString reads Buffer as a null-terminated
        /// UTF-16 string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING
        {
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;

            public override string ToString()
            {
                return Marshal.PtrToStringUni(Buffer);
            }
        }

        /// <summary>
        /// The thirteen flags from 0x1 to 0x1000 OR together to 0x1FFF, the access value
        /// CheckPrivilege passes to LsaOpenPolicy.
        /// </summary>
        public enum LSA_AccessPolicy : long
        {
            POLICY_VIEW_LOCAL_INFORMATION = 0x00000001L,
            POLICY_VIEW_AUDIT_INFORMATION = 0x00000002L,
            POLICY_GET_PRIVATE_INFORMATION = 0x00000004L,
            POLICY_TRUST_ADMIN = 0x00000008L,
            POLICY_CREATE_ACCOUNT = 0x00000010L,
            POLICY_CREATE_SECRET = 0x00000020L,
            POLICY_CREATE_PRIVILEGE = 0x00000040L,
            POLICY_SET_DEFAULT_QUOTA_LIMITS = 0x00000080L,
            POLICY_SET_AUDIT_REQUIREMENTS = 0x00000100L,
            POLICY_AUDIT_LOG_ADMIN = 0x00000200L,
            POLICY_SERVER_ADMIN = 0x00000400L,
            POLICY_LOOKUP_NAMES = 0x00000800L,
            POLICY_NOTIFICATION = 0x00001000L
        }

        /// <summary>
        /// Called twice by CheckPrivilege: first with a null buffer and zero sizes to learn the
        /// required SID and domain lengths, then with buffers of those sizes.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "LookupAccountName", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool LookupAccountName(
            string lpSystemName,
            string lpAccountName,
            [MarshalAs(UnmanagedType.LPArray)] byte[] Sid,
            ref uint cbSid,
            StringBuilder ReferencedDomainName,
            ref uint cchReferencedDomainName,
            out SID_NAME_USE peUse);

        /// <summary>
        /// Returns an NTSTATUS as UInt32 and hands back a policy handle that
        /// LsaEnumerateAccountRights then takes.
        /// </summary>
        [DllImportAttribute("advapi32.dll", EntryPoint = "LsaOpenPolicy", SetLastError = true)]
        private static extern UInt32 LsaOpenPolicy(ref LSA_UNICODE_STRING SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, UInt32 DesiredAccess, out IntPtr PolicyHandle);

        /// <summary>
        /// Writes a pointer to CountOfRights contiguous LSA_UNICODE_STRING structs into UserRights.
        /// </summary>
        [DllImportAttribute("advapi32.dll", EntryPoint = "LsaEnumerateAccountRights", SetLastError = true)]
        public static extern uint LsaEnumerateAccountRights(IntPtr PolicyHandle, [MarshalAs(UnmanagedType.LPArray)] byte[] AccountSid, out IntPtr UserRights, out uint CountOfRights);

        /// <summary>
        /// hKey is a UIntPtr so the predefined root 0x80000002, which does not fit a signed 32-bit
        /// value, can be passed as it is.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int RegOpenKeyEx(UIntPtr hKey, string subKey, int ulOptions, int samDesired, out UIntPtr hkResult);

        /// <summary>
        /// lpcbData is a byte count going in and is rewritten with the bytes returned; with the
        /// Unicode char set the StringBuilder receives UTF-16 text.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int RegQueryValueEx(UIntPtr hKey, string lpValueName, int lpReserved, out uint lpType, StringBuilder lpData, ref uint lpcbData);

        /// <summary>
        /// Takes IntPtr while RegOpenKeyEx returns UIntPtr, so callers convert the key through
        /// ToUInt64 and long before closing it.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegCloseKey(IntPtr hKey);

        #endregion

        #region Define


        /// <summary>
        /// Binary SIDs that GetAccountCheckList wraps in Sid to read their account names, so the
        /// list holds whatever names the system reports for them instead of literal strings.
        /// </summary>
        private byte[] GROUP_SID_USERS = { 0x01, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x05, 0x20, 0x00, 0x00, 0x00, 0x21, 0x02, 0x00, 0x00 };
        private byte[] GROUP_SID_AUTHENTICATED_USERS = { 0x01, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x05, 0x0B, 0x00, 0x00, 0x00 };
        private byte[] SID_EVERYONE = { 0x01, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// Acceptable masks for a Read check: an account passes when its merged allowed mask
        /// contains every bit of any one entry.
        /// </summary>
        private FileAccessType[] Read = { FileAccessType.FILE_GENERIC_READ, FileAccessType.GENERIC_READ };
        /// <summary>
        /// Five alternative masks for a Read_Write check, tested with the same any-entry-is-enough
        /// rule; both FILE_ and GENERIC_ forms appear because masks are compared bit by bit without
        /// mapping generic rights.
        /// </summary>
        private FileAccessType[] Read_Write = {
                                                  FileAccessType.READ_CONTROL | FileAccessType.SYNCHRONIZE | FileAccessType.FILE_READ_DATA | FileAccessType.FILE_WRITE_DATA | FileAccessType.FILE_APPEND_DATA | FileAccessType.FILE_READ_EA | FileAccessType.FILE_WRITE_EA | FileAccessType.FILE_READ_ATTRIBUTES | FileAccessType.FILE_WRITE_ATTRIBUTES,
                                                  FileAccessType.READ_CONTROL | FileAccessType.SYNCHRONIZE | FileAccessType.GENERIC_READ | FileAccessType.FILE_WRITE_DATA | FileAccessType.FILE_APPEND_DATA | FileAccessType.FILE_WRITE_EA | FileAccessType.FILE_WRITE_ATTRIBUTES,
                                                  FileAccessType.READ_CONTROL | FileAccessType.SYNCHRONIZE | FileAccessType.GENERIC_EXECUTE | FileAccessType.FILE_READ_DATA | FileAccessType.FILE_READ_EA | FileAccessType.FILE_READ_ATTRIBUTES | FileAccessType.FILE_WRITE_DATA | FileAccessType.FILE_APPEND_DATA,
                                                  FileAccessType.GENERIC_READ | FileAccessType.GENERIC_EXECUTE | FileAccessType.FILE_WRITE_DATA | FileAccessType.FILE_APPEND_DATA,
                                                  FileAccessType.FILE_WRITE_DATA | FileAccessType.FILE_APPEND_DATA | FileAccessType.FILE_EXECUTE
                                              };
        /// <summary>
        /// Four alternative masks for the Read_Write_ListFolder check, which Run applies to the
        /// Temporary ASP.NET Files folder.
        /// </summary>
        private FileAccessType[] Read_Write_List = {
                                                  FileAccessType.READ_CONTROL | FileAccessType.SYNCHRONIZE | FileAccessType.FILE_READ_DATA | FileAccessType.FILE_WRITE_DATA | FileAccessType.FILE_APPEND_DATA | FileAccessType.FILE_READ_EA | FileAccessType.FILE_WRITE_EA | FileAccessType.FILE_READ_ATTRIBUTES | FileAccessType.FILE_WRITE_ATTRIBUTES,
                                                  FileAccessType.READ_CONTROL | FileAccessType.SYNCHRONIZE | FileAccessType.GENERIC_READ | FileAccessType.FILE_READ_DATA | FileAccessType.FILE_WRITE_DATA | FileAccessType.FILE_APPEND_DATA | FileAccessType.FILE_WRITE_EA | FileAccessType.FILE_WRITE_ATTRIBUTES,
                                                  FileAccessType.READ_CONTROL | FileAccessType.SYNCHRONIZE | FileAccessType.GENERIC_EXECUTE | FileAccessType.FILE_READ_DATA | FileAccessType.FILE_READ_EA | FileAccessType.FILE_READ_ATTRIBUTES | FileAccessType.FILE_WRITE_DATA | FileAccessType.FILE_APPEND_DATA,
                                                  FileAccessType.GENERIC_READ | FileAccessType.GENERIC_EXECUTE | FileAccessType.FILE_READ_DATA | FileAccessType.FILE_WRITE_DATA | FileAccessType.FILE_APPEND_DATA
                                              };
        /// <summary>
        /// Chooses which mask table CheckAccessPermissions tests against.
        /// </summary>
        private enum AccessType : int
        {
            Read,
            Read_Write,
            Read_Write_ListFolder
        }
        /// <summary>
        /// One merged DACL entry per SID string; CheckAccessPermissions ORs the masks of every ACE
        /// for that SID into AccessType and later clears any denied bits.
        /// </summary>
        public class Acl
        {
            public string accountName = string.Empty;
            public string accountSid = string.Empty;
            public FileAccessType AccessType = new FileAccessType();
            public Acl(string name, string sid, FileAccessType type)
            {
                this.accountName = name;
                this.accountSid = sid;
                this.AccessType = type;
            }
        }
        /// <summary>
        /// KEY_WOW64_64KEY makes RegOpenKeyEx open the 64-bit registry view even from a 32-bit
        /// process, so the 64-bit .NET Framework install root is read.
        /// </summary>
        private const int ERROR_SUCCESS = 0;
        private const int REG_DWORD = 4;
        private const uint LOCALMACHINE = 0x80000002;
        private const int KEY_READ = 0x20019;
        private const int KEY_WOW64_64KEY = 0x0100;

        #endregion


         #region Check Methods

        /// <summary>
        /// Resolves the account to a binary SID, opens the local LSA policy, lists that SID's
        /// rights and returns true on the first right equal to privilege; the comparison is
        /// case-sensitive, so the caller must pass the exact name, such as
        /// "SeImpersonatePrivilege".
        /// </summary>
        private bool CheckPrivilege(string acccount, string privilege)
        {

            byte[] SID = null;
            uint SIDLength = 0;
            StringBuilder domainname = new StringBuilder();
            uint domainnamelength = (uint)domainname.Capacity;
            SID_NAME_USE use;

            // This first call has no SID buffer, so it only reports the required SID byte count
            // and domain name length through the ref arguments used on the next two lines.
            LookupAccountName(null, acccount, SID, ref SIDLength, domainname, ref domainnamelength, out use);
            SID = new byte[SIDLength];
            // Grows the builder to the character count reported by the first call so the second
            // call can write the domain name.
            domainname.EnsureCapacity((int)domainnamelength);
            LookupAccountName(null, acccount, SID, ref SIDLength, domainname, ref domainnamelength, out use);

            UInt32 access = 0x00001FFF; //'all
            IntPtr policyhandle = IntPtr.Zero;
            LSA_OBJECT_ATTRIBUTES objectAttributes = new LSA_OBJECT_ATTRIBUTES();
            objectAttributes.Length = 0;
            objectAttributes.RootDirectory = IntPtr.Zero;
            objectAttributes.Attributes = 0;
            objectAttributes.SecurityDescriptor = IntPtr.Zero;
            objectAttributes.SecurityQualityOfService = IntPtr.Zero;

            // A zero-length system name with a null buffer makes LsaOpenPolicy open the policy of
            // the local computer.
            LSA_UNICODE_STRING SystemName = new LSA_UNICODE_STRING();
            SystemName.Length = 0;
            LsaOpenPolicy(ref SystemName, ref objectAttributes, access, out policyhandle);

            IntPtr RightsList;
            uint CountOfRights = 0;
            LsaEnumerateAccountRights(policyhandle, SID, out RightsList, out CountOfRights);
            // One slot per returned right; with a count of zero the loop is skipped and the method
            // returns false.
            string[] Rights = new string[CountOfRights];

            for (int i = 0; i < CountOfRights; i++)
            {
                // Entry i lies i struct sizes after RightsList; on 64-bit the struct is 16 bytes
                // (two UInt16 fields padded to 8, then an 8-byte pointer), so entry 2 starts 32
                // bytes in.
                LSA_UNICODE_STRING currRight = (LSA_UNICODE_STRING)Marshal.PtrToStructure(IntPtr.Add(RightsList, i * Marshal.SizeOf(typeof(LSA_UNICODE_STRING))), typeof(LSA_UNICODE_STRING));
                Rights[i] = currRight.ToString();
            }
            foreach (String str in Rights)
            {
                if (str.Equals(privilege))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// get the name of the IWAM user  
        /// </summary>
        public string GetIWAMAccount()
        {
            // Stays null when the key is missing, when no value name contains IWAM_, or when
            // reading throws, since the catch swallows every exception.
            string Identity = null;

            RegistryKey rKeyIIS = null;
            try
            {
                rKeyIIS = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ASP.NET\MachineAccounts");
                if (rKeyIIS != null)
                {
                    // Every value name is scanned without stopping, so when several contain IWAM_
                    // the last one wins.
                    foreach (string Key in new ArrayList(rKeyIIS.GetValueNames()))
                    {
                        if (Key.IndexOf("IWAM_") != -1)
                        {
                            // Keeps the text from IWAM_ onward, so a value name "HOST\IWAM_WEB01"
                            // yields "IWAM_WEB01".
                            Identity = Key.Substring(Key.IndexOf("IWAM_"));
                        }
                    }
                }
            }
            catch
            {
                // Do Nothing
            }
            finally
            {
                if (rKeyIIS != null)
                {
                    rKeyIIS.Close();
                }
            }
            return Identity;
        }

        /// <summary>
        /// Get the app pool identity under **IIS6** if the AppPoolIdentityType meta is 3 (MD_APPPOOL_IDENTITY_TYPE_SPECIFICUSER),
        ///  it would return the WAMUserName meta value;
        ///  if the AppPoolIdentityType meta is 0, it would return LocalSystem;
        ///  if the AppPoolIdentityType meta is 1, it would return LocalService;
        ///  if the AppPoolIdentityType meta is 2, it would return NetworkService.
        /// In other cases, it would return the default value "ASPNET".
        /// </summary>
        private string GetAppPoolIdentity(out WellKnownSidType? appPoolSIDType)
        {
            // "ASPNET" is returned when the query finds no pool or the first pool's type matches
            // none of the four constants.
            string AppPoolIdentity = "ASPNET";
            int AppPoolIdentityType = -1;
            appPoolSIDType = null;
            try
            {
                ManagementObjectSearcher managementObjectSearcher = new System.Management.ManagementObjectSearcher("root\\MicrosoftIISv2", "SELECT * FROM IIsApplicationPoolSetting");
                // Only the first pool the query returns is examined, because the loop ends with an
                // unconditional break.
                foreach (ManagementObject managementObject in managementObjectSearcher.Get())
                {
                    // Convert.ToInt32 turns a null property into 0, so a missing
                    // AppPoolIdentityType is handled as LOCALSYSTEM.
                    AppPoolIdentityType = Convert.ToInt32(managementObject["AppPoolIdentityType"]);
                    if (AppPoolIdentityType == LOCALSYSTEM)
                    {
                        appPoolSIDType = WellKnownSidType.LocalSystemSid;
                        AppPoolIdentity = GetWellKnownWindowsAccountName(appPoolSIDType);
                    }
                    else if (AppPoolIdentityType == LOCALSERVICE)
                    {
                        appPoolSIDType = WellKnownSidType.LocalServiceSid;
                        AppPoolIdentity = GetWellKnownWindowsAccountName(appPoolSIDType);
                    }
                    else if (AppPoolIdentityType == NETWORKSERVICE)
                    {
                        appPoolSIDType = WellKnownSidType.NetworkServiceSid;
                        AppPoolIdentity = GetWellKnownWindowsAccountName(appPoolSIDType);
                    }
                    else if (AppPoolIdentityType == SPECIFICUSER)
                    {
                        // A null SID type tells GetAccountCheckList to add no built-in group for a
                        // specific user.
                        appPoolSIDType = null;
                        if (managementObject["WAMUserName"] != null)
                        {
                            AppPoolIdentity = managementObject["WAMUserName"].ToString();
                            // Drops the domain part, so "DOMAIN\webuser" becomes "webuser"; with
                            // no backslash IndexOf gives -1 and Substring(0) keeps the whole name.
                            AppPoolIdentity = AppPoolIdentity.Substring(AppPoolIdentity.IndexOf("\\") + 1); //need get the user name only.
                        }
                    }
                    break;
                }
            }
            catch (ManagementException)
            {
                // WMI failures are turned into a plain Exception carrying a resource message,
                // which GetAccountCheckList passes on and Run catches.
                throw (new Exception(Resources.GetString("WMIException_ASPNETAccountNotFound")));
            }
            return (AppPoolIdentity);
        }

        /// <summary>
        /// Builds the well-known SID with a null domain SID and translates it to an NTAccount,
        /// returning the full "DOMAIN\name" form; unlike WAMUserName, the domain part is kept here.
        /// </summary>
        private string GetWellKnownWindowsAccountName(WellKnownSidType? sidType)
        {
            if (!sidType.HasValue)
            {
                // A missing value is rejected here because the SecurityIdentifier constructor
                // needs a concrete WellKnownSidType.
                throw new ArgumentNullException("sidType");
            }
            return ((NTAccount)new SecurityIdentifier(sidType.Value, null).Translate(typeof(NTAccount))).Value;
        }

        /// <summary>
        /// Returns the trimmed ProductType value, which callers compare with "LanmanNT", or null
        /// when the ProductOptions key cannot be opened; the value is also echoed to the console.
        /// </summary>
        private string GetProductType()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions");
            if (null != key)
            {
                string ret = (string)key.GetValue("ProductType");
                Console.WriteLine(ret);
                key.Close();

                return ret.Trim();
            }
            return null;
        }

        /// <summary>
        /// Builds the accounts to test. The first entry is the account whose local and global
        /// groups are looked up and whose name Run puts in its log lines; after that come those
        /// groups, then the Users, Authenticated Users and Everyone names taken from the SID
        /// fields.
        /// </summary>
        private ArrayList GetAccountCheckList()
        {
            ArrayList AccountList = new ArrayList();
            string ConfigAccount = null;
            string ConfigPath = null;

            try
            {
                // get .netframework machine.config under [.NETFramework-InstallRoot]\[.NETFramework-BuildNumber]\CONFIG
                UIntPtr HKLM = new UIntPtr(LOCALMACHINE);
                UIntPtr key;
                int samDesired = KEY_READ | KEY_WOW64_64KEY;
                StringBuilder sb = new StringBuilder(1024);
                uint pType = 0; ;
                // pcbData is in bytes while the builder holds 1024 characters (2048 bytes), so at
                // most 512 characters of InstallRoot can be read.
                uint pcbData = 1024;
                if (RegOpenKeyEx(HKLM, @"SOFTWARE\Microsoft\.NETFramework", 0, samDesired, out key) == ERROR_SUCCESS)
                {
                    RegQueryValueEx(key, "InstallRoot", 0, out pType, sb, ref pcbData);
                    // Built by plain concatenation, so it relies on InstallRoot ending in a path
                    // separator; Run builds the same path again on its own.
                    ConfigPath = sb.ToString() + "v4.0.30319\\CONFIG\\machine.config";
                    RegCloseKey(new IntPtr((long)key.ToUInt64()));
                }
                XmlDocument xDoc = new XmlDocument();
                // With no resolver, loading fetches no external DTDs or entities.
                xDoc.XmlResolver = null;
                xDoc.Load(ConfigPath);
                // Takes the first processModel element anywhere below the root; without a userName
                // attribute ConfigAccount stays null and no primary account is added.
                XmlNode xNode = xDoc.DocumentElement.SelectSingleNode("descendant::processModel");
                XmlNode node = xNode.Attributes.GetNamedItem("userName");
                if (node != null)
                {
                    ConfigAccount = node.InnerText;
                }
                
                // "machine" selects a built-in identity by platform: Windows 2003 with IIS6 uses
                // the application pool identity, Windows 2003 with any other IIS uses ASPNET, a
                // LanmanNT product type uses the IWAM account, and everything else uses ASPNET.
                if ((ConfigAccount != null) && ConfigAccount.Equals("machine"))
                {
                    if (BSFrame.OperatingSystemInfo.GetOSType() == OS.Windows2003)
                    {
                        if (BSFrame.OperatingSystemInfo.GetIISVersion() == IISVer.IISVer60)
                        {
                            WellKnownSidType? appPoolSIDType;
                            string appPoolIdentity = GetAppPoolIdentity(out appPoolSIDType);
                            AccountList.Add(appPoolIdentity);
                            // NetworkService and LocalService pools also get the "Users" group
                            // checked, LocalSystem gets "Administrators", and a specific user
                            // (null SID type) gets neither.
                            if (appPoolSIDType != null)
                            {
                                if (appPoolSIDType == WellKnownSidType.NetworkServiceSid || appPoolSIDType == WellKnownSidType.LocalServiceSid)
                                {
                                    AccountList.Add("Users");
                                }
                                else if (appPoolSIDType == WellKnownSidType.LocalSystemSid)
                                {
                                    AccountList.Add("Administrators");
                                }
                            }
                        }
                        else
                        {
                            AccountList.Add("ASPNET");
                        }                        
                    }
                    else if (GetProductType() == "LanmanNT")
                    {
                        string iwamAccount = GetIWAMAccount();
                        AccountList.Add(iwamAccount);
                    }
                    else
                    {
                        AccountList.Add("ASPNET");
                    }
                }
                else if (ConfigAccount != null)
                {
                    // Any other configured account is kept without its domain, so "DOMAIN\webuser"
                    // becomes "webuser".
                    AccountList.Add(ConfigAccount.Substring(ConfigAccount.IndexOf("\\") + 1));
                }
                int entriesread, totalentries;
                IntPtr bufptr;
                if (AccountList.Count > 0)
                {
                    // Local groups of the first account only; the 1024-byte preferred maximum
                    // limits how many entries come back in entriesread.
                    NetUserGetLocalGroups(null, AccountList[0].ToString(), 0, 0, out bufptr, 1024, out entriesread, out totalentries);
                    if (entriesread > 0)
                    {
                        LOCALGROUP_USERS_INFO_0[] Users = new LOCALGROUP_USERS_INFO_0[entriesread];
                        IntPtr Current = bufptr;
                        for (int i = 0; i < entriesread; i++)
                        {
                            // Reads each entry in turn and advances Current by one struct size;
                            // empty group names are skipped.
                            Users[i] = (LOCALGROUP_USERS_INFO_0)Marshal.PtrToStructure(Current, typeof(LOCALGROUP_USERS_INFO_0));
                            Current = IntPtr.Add(Current, Marshal.SizeOf(typeof(LOCALGROUP_USERS_INFO_0)));
                            if (Users[i].groupname.Length != 0)
                            {
                                AccountList.Add(Users[i].groupname);
                            }
                        }
                    }
                }
                // Cleared before the second query so the buffer from the local-group call is not
                // read again.
                bufptr = IntPtr.Zero;
                if (AccountList.Count > 0)
                {
                    // Global groups of the same account; names equal to "NONE" in any letter case
                    // and empty names are left out.
                    NetUserGetGroups(null, AccountList[0].ToString(), 0, out bufptr, 1024, out entriesread, out totalentries);
                    if (entriesread > 0)
                    {
                        LOCALGROUP_USERS_INFO_0[] Users = new LOCALGROUP_USERS_INFO_0[entriesread];
                        IntPtr Current = bufptr;
                        for (int i = 0; i < entriesread; i++)
                        {
                            Users[i] = (LOCALGROUP_USERS_INFO_0)Marshal.PtrToStructure(Current, typeof(LOCALGROUP_USERS_INFO_0));
                            Current = IntPtr.Add(Current, Marshal.SizeOf(typeof(LOCALGROUP_USERS_INFO_0)));
                            if (Users[i].groupname.Length != 0 && Users[i].groupname.ToUpper() != "NONE")
                            {
                                AccountList.Add(Users[i].groupname);
                            }
                        }
                    }
                }

                // Users and Authenticated Users are added only when not already listed, while
                // Everyone below is added with no duplicate check; a null name from any Sid skips
                // that group.
                Sid USER = new Sid(GROUP_SID_USERS);
                string GroupsAccountName = USER.AccountName;
                if (GroupsAccountName != null && !AccountList.Contains(GroupsAccountName))
                {
                    AccountList.Add(GroupsAccountName);
                }

                Sid AUTHENTICATEDUSER = new Sid(GROUP_SID_AUTHENTICATED_USERS);
                string AuthenticatedUsersAccountName = AUTHENTICATEDUSER.AccountName;
                if (AuthenticatedUsersAccountName != null && !AccountList.Contains(AuthenticatedUsersAccountName))
                {
                    AccountList.Add(AuthenticatedUsersAccountName);
                }

                Sid SIDEVERYONE = new Sid(SID_EVERYONE);
                string EveryoneAccountName = SIDEVERYONE.AccountName;
                if (EveryoneAccountName != null)
                {
                    AccountList.Add(EveryoneAccountName);
                }
            }
            catch (XmlException e)
            {
                // An unreadable machine.config adds the parser message to the log and is reported
                // as a missing ASP.NET account.
                base.Log.Information += (e.Message);
                throw (new Exception(Resources.GetString("Exception_ASPNETAccountNotFound")));
            }
            catch (Exception e)
            {
                throw (e);
            }
            return AccountList;
        }

        /// <summary>
        /// Returns true only when the WMI logical disk whose name plus a backslash equals the
        /// path's root (compared in upper case, e.g. "C:" + "\" against "C:\") reports NTFS; no
        /// match or a ManagementException gives false.
        /// </summary>
        private bool IsNTFSSystem(string path)
        {
            string Root = Directory.GetDirectoryRoot(path);
            try
            {
                ManagementObjectSearcher managementObjectSearcher = new System.Management.ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_LogicalDisk");
                foreach (ManagementObject managementObject in managementObjectSearcher.Get())
                {
                    if ((managementObject.GetPropertyValue("Name").ToString() + "\\").ToUpper() == Root.ToUpper())
                    {
                        if (managementObject.GetPropertyValue("FileSystem") != null && managementObject.GetPropertyValue("FileSystem").ToString() == "NTFS")
                        {
                            return true;
                        }
                    }
                }
            }
            catch (ManagementException)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Case-sensitive linear search; each element must be a string or the cast throws.
        /// </summary>
        private bool IsExistAccountName(ArrayList accountList, string accountName)
        {
            foreach (Object account in accountList)
            {
                if (((string)account).Equals(accountName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Linear search by exact SID string; it pairs with GetAclFromAclList, which returns the
        /// matching entry itself.
        /// </summary>
        private bool IsExistAccessType(ArrayList aclList, string accountSid)
        {
            foreach (Object acl in aclList)
            {
                if (((Acl)acl).accountSid.Equals(accountSid))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first Acl whose SID string matches, or null when none does.
        /// </summary>
        private Acl GetAclFromAclList(ArrayList aclList, string accountSid)
        {
            foreach (Acl acl in aclList)
            {
                if (acl.accountSid.Equals(accountSid))
                {
                    return acl;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true when the path is not on NTFS, since there is no DACL to check; otherwise
        /// true as soon as any listed account's merged allowed mask covers any one mask of the
        /// chosen table.
        /// </summary>
        private bool CheckAccessPermissions(ArrayList accountList, string path, AccessType accessType)
        {
            if (!IsNTFSSystem(path))
            {
                return (true);
            }

            SecurityDescriptor security = SecurityDescriptor.GetFileSecurity(path, SECURITY_INFORMATION.DACL_SECURITY_INFORMATION);
            ArrayList aclList = new ArrayList();
            ArrayList denyList = new ArrayList();
            // A DACL can hold several ACEs for the same SID. Their masks are OR-ed into one Acl
            // per SID, so a right granted in separate entries still counts as held, for example
            // READ in one ACE and WRITE in another. Deny ACEs are merged the same way into a list
            // of their own, and the rights denied to any of the accounts are taken away from all.
            foreach (Ace ace in security.Dacl)
            {
                // Only AccessDenied ACEs go to denyList; every other ACE type is treated as an
                // allow.
                ArrayList list = (ace.Type == AceType.AccessDenied) ? denyList : aclList;
                if (this.IsExistAccessType(list, ace.Sid.SidString))
                {
                    Acl existedAcl = GetAclFromAclList(list, ace.Sid.SidString);
                    existedAcl.AccessType |= (FileAccessType)ace.AccessType;
                }
                else
                {
                    Acl acl = new Acl(ace.Sid.CanonicalName, ace.Sid.SidString, (FileAccessType)ace.AccessType);
                    list.Add(acl);
                }
            }
            // Denied bits of every listed account are ORed together, then cleared from every
            // allowed entry: an allowed FILE_READ_DATA | FILE_WRITE_DATA with a denied
            // FILE_WRITE_DATA leaves only FILE_READ_DATA.
            FileAccessType denied = 0;
            foreach (Object account in accountList)
            {
                // Each account name is turned into a SID string through Sid so it can be matched
                // against the ACE SIDs collected above.
                Acl deniedAcl = GetAclFromAclList(denyList, new Sid((string)account).SidString);
                if (deniedAcl != null)
                {
                    denied |= deniedAcl.AccessType;
                }
            }
            foreach (Acl allowedAcl in aclList)
            {
                allowedAcl.AccessType &= ~denied;
            }
            // Accounts are checked in list order; accounts with no allow entry on the path are
            // skipped.
            foreach (Object account in accountList)
            {
                Sid sid = new Sid((string)account);
                if (this.IsExistAccessType(aclList, sid.SidString))
                {
                    Acl acl = GetAclFromAclList(aclList, sid.SidString);
                    if (accessType == AccessType.Read)
                    {
                        for (int i = 0; i < Read.Length; i++)
                        {
                            // Subset test: the AND keeps only the required bits the account holds,
                            // so equality means all of them are held.
                            if ((acl.AccessType & Read[i]) == Read[i])
                            {
                                return (true);
                            }
                        }
                    }
                    else if (accessType == AccessType.Read_Write)
                    {
                        for (int i = 0; i < Read_Write.Length; i++)
                        {
                            if ((acl.AccessType & Read_Write[i]) == Read_Write[i])
                            {
                                return (true);
                            }
                        }
                    }
                    else if (accessType == AccessType.Read_Write_ListFolder)
                    {
                        for (int i = 0; i < Read_Write_List.Length; i++)
                        {
                            if ((acl.AccessType & Read_Write_List[i]) == Read_Write_List[i])
                            {
                                return (true);
                            }
                        }
                    }
                }
            }
            return (false);
        }
        # endregion

        public ASPNETAccountPermission()
        {
            // Only the action text and help page are set here; Run clears the log and fills the
            // result fields.
            this.Action = Resources.GetString("CheckASPNETAccountPermission_Action");
            this.HelpKeyword = "HELPID_CheckASPNETAccountPermission.htm";


        }

        # region Implementview Methods
        protected override ErrorCodes Run()
        {
            // Cleared so that the log holds only this run's failures; the single-failure trim
            // further down depends on it starting empty.
            this.Log.Information = String.Empty;

            IISVer iisVer = BSFrame.OperatingSystemInfo.GetIISVersion();
            // Without IIS, or with PWS, no account or path is checked.
            if (iisVer == IISVer.None || iisVer == IISVer.PWS)
            {
                return ErrorCodes.IISDependencyNotFound;
            }
            else if (iisVer > IISVer.IISVer60 && !BSFrame.OperatingSystemInfo.ValidateIIS7MetabaseAccess())
            {
                this.Result = ErrorCodes.VistaIIS7MetabaseAccessCheckFailure;
                this.HelpKeyword = "HELPID_VistaIIS7.htm";
                this.Message = Resources.GetString("VistaIIS7MetabaseAccessFailure");
                this.Log.Information += this.Message;
                return this.Result;
            }
            this.Result = ErrorCodes.NoError;

            // - 1.Configuration file (machine.config under [.NETFramework-InstallRoot]%[.NETFramework-BuildNumber]%\CONFIG)
            //--- 2.File permission (Read_Write_List on "Temporary ASP.NET Files" under the ASP.NET registry Path
            // -- 3.File permission (Read_Write    on "Windows\Temp"
            // -- 4.File permission (Read          on "Program Files"
            // -- 5.File permission (Read          on "Wwwroot Path"
            // -- 6.File permission (Read          on "%SystemRoot%\assembly"
            // -- 7.Privilege (Impersonate a client after authentication)

            bool[] hasPermissions = new bool[7];
            // Opened later for SystemRoot and closed in the finally block on both the normal and
            // the exception path.
            RegistryKey rKeyPath = null;
            string[] Logs = new string[7];
            UIntPtr HKLM = new UIntPtr(LOCALMACHINE);
            UIntPtr key;
            int samDesired = KEY_READ|KEY_WOW64_64KEY; 
            // Shared by both registry queries; the second query writes into the same builder,
            // replacing the InstallRoot text.
            StringBuilder sb = new StringBuilder(1024);
            uint pType= 0;;
            uint pcbData = 1024;
            try
            {
                string Path = null;
                // Checking if the account has read access to the configuration file
                ArrayList AccountList = this.GetAccountCheckList();
 
                if (RegOpenKeyEx(HKLM, @"SOFTWARE\Microsoft\.NETFramework", 0, samDesired, out key) == ERROR_SUCCESS)
                {
                    RegQueryValueEx(key, "InstallRoot", 0, out pType, sb, ref pcbData);
                    Path = sb.ToString() + "v4.0.30319\\CONFIG\\machine.config";
                    RegCloseKey(new IntPtr((long)key.ToUInt64()));
                }
                if (this.CheckAccessPermissions(AccountList, Path, AccessType.Read))
                {
                    hasPermissions[0] = true;                   
                }
                // A log line is built for every check whether or not it passed; the loop below
                // appends only those of failed checks.
                Logs[0] = string.Format(Resources.GetString("LOG_ASPNETAcctReadPermission"), AccountList[0], Path);

                // check if temporary debug files read_write permission
                XmlDocument xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                // machine.config is read again for the compilation tempDirectory attribute, which
                // takes priority over the registry path.
                xDoc.Load(Path);
                XmlNode xNode = xDoc.DocumentElement.SelectSingleNode("descendant::compilation");
                Path = null;
                if (xNode != null)
                {
                    XmlNode node = xNode.Attributes.GetNamedItem("tempDirectory");
                    if (node != null)
                    {
                        Path = node.InnerText;
                    }
                }
                if (Path == null)
                {
                    //Check the ASP.NET temporary files path in the registry.
                    if (RegOpenKeyEx(HKLM, @"SOFTWARE\Microsoft\ASP.NET\4.0.30319.0", 0, samDesired, out key) == ERROR_SUCCESS)
                    {
                        // A fresh 1024 is needed because the first RegQueryValueEx rewrote pcbData
                        // with the bytes it returned.
                        uint pcbData2 = 1024;
                        RegQueryValueEx(key, "Path", 0, out pType, sb, ref pcbData2);
                        // A separator is added only when missing, so "X:\dir\" and "X:\dir" both
                        // lead to "X:\dir\Temporary ASP.NET Files".
                        if (sb.ToString().EndsWith("\\"))
                        {
                            Path = sb.ToString() + "Temporary ASP.NET Files";
                        }
                        else
                        {
                            Path = sb.ToString() + "\\Temporary ASP.NET Files";
                        }
                        RegCloseKey(new IntPtr((long)key.ToUInt64()));
                    }
                }
                if (this.CheckAccessPermissions(AccountList, Path, AccessType.Read_Write_ListFolder))
                {
                    hasPermissions[1] = true;
                }
                Logs[1] = string.Format(Resources.GetString("LOG_ASPNETAcctReadWriteListPermission"), AccountList[0], Path);

                // Checking if the account has read/write access to the "Windows/temp" folder
                string SystemRoot = null;
                rKeyPath = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                // SystemRoot is kept for the assembly folder check further down.
                SystemRoot = (string)rKeyPath.GetValue("SystemRoot");
                Path = SystemRoot + "\\temp";
                if (this.CheckAccessPermissions(AccountList, Path, AccessType.Read_Write))
                {
                    hasPermissions[2] = true;
                }
                Logs[2] = string.Format(Resources.GetString("LOG_ASPNETAcctReadWritePermission"), AccountList[0], Path);


                // Checking if the account has read access to the "Program Files" folder
                if (BSFrame.OperatingSystemInfo.Is64BitWindows())
                {
                    // On 64-bit Windows the 32-bit Program Files folder is the one checked.
                    Path = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                }
                else
                {
                    Path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                }                
                if (this.CheckAccessPermissions(AccountList, Path, AccessType.Read))
                {
                    hasPermissions[3] = true;
                }
                Logs[3] = string.Format(Resources.GetString("LOG_ASPNETAcctReadPermission"), AccountList[0], Path);

                // Checking if the account has read access to the WWW root folder
                try
                {
                    // The IISWEBSITEID argument picks the site; if the lookup raises a
                    // COMException only the log line is changed and the check stays failed.
                    DirectoryEntry de = new DirectoryEntry(string.Format(@"IIS://LocalHost/W3SVC/{0}/ROOT", BSFrame.Arguments.Instance.GetValue(string.Empty, "IISWEBSITEID")));
                    // Expands variables such as %SystemDrive% stored in the IIS path.
                    Path = Environment.ExpandEnvironmentVariables(de.Properties["Path"][0].ToString());
                    if (this.CheckAccessPermissions(AccountList, Path, AccessType.Read))
                    {
                        hasPermissions[4] = true;
                    }
                    Logs[4] = string.Format(Resources.GetString("LOG_ASPNETAcctReadPermission"), AccountList[0], Path);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    Logs[4] = string.Format(Resources.GetString("LOG_ExceptionGetWebsiterootFailure"));
                }

                // Checking if the account has read access to the assembly folder
                Path = SystemRoot + "\\assembly";
                if (this.CheckAccessPermissions(AccountList, Path, AccessType.Read))
                {
                    hasPermissions[5] = true;
                }
                Logs[5] = string.Format(Resources.GetString("LOG_ASPNETAcctReadPermission"), AccountList[0], Path);

                // The privilege is checked only on Windows 2003 SP1 with a LanmanNT product type;
                // on every other system this check passes without looking.
                if (BSFrame.OperatingSystemInfo.GetOSType() == OS.Windows2003 && OperatingSystemInfo.GetOSServicePack() == ServicePack.ServicePack1 && GetProductType() == "LanmanNT")
                {
                    // Checking if the account has the impersonate privilege
                    if (CheckPrivilege(GetIWAMAccount(), "SeImpersonatePrivilege"))
                    {
                        hasPermissions[6] = true;
                    }
                }
                else
                {
                    hasPermissions[6] = true;
                }
                Logs[6] = Resources.GetString("LOG_ASPNETAcctImpersonatePrivilege");

                // FailureNumber counts the failures plus one, and each failure is numbered in the log as
                // "(1) ", "(2) ", and so on.
                int FailureNumber = 1;
                for (int i = 0; i < hasPermissions.Length; i++)
                {
                    if (!hasPermissions[i])
                    {
                        this.Result = ErrorCodes.EnableAccountPermissionForASP;
                        this.Message = string.Format(Resources.GetString("CheckASPNETAccountPermission_Message"));
                        // The same message is set for each failure, and each failed check's log
                        // line is appended with its number.
                        this.Log.Information += "(" + FailureNumber.ToString() + ") " + Logs[i] + ".   ";
                        FailureNumber++;
                    }
                }

                // With exactly one failure the "(1) " prefix is cut off, leaving an unnumbered
                // message.
                if (FailureNumber == 2)
                {
                    this.Log.Information = this.Log.Information.Substring("(1) ".Length);
                }
                return Result;
            }
            catch (Exception e)
            {
                // Any exception marks the check as failed, shows the exception message and writes
                // title, message and stack trace to the error log.
                this.Result = ErrorCodes.EnableAccountPermissionForASP;
                this.Message = e.Message;

                ErrorLogItem log = new ErrorLogItem();
                log.Title = Resources.GetString("Exception");
                log.Message = e.Message;
                log.Trace = e.StackTrace;
                this.Log.Information += e.Message;
                LogUtil.Instance.WriteMessage(log);
            }
            finally
            {
                if (rKeyPath != null)
                {
                    rKeyPath.Close();
                }
            }
            // Reached only after the catch block, since the try block returns directly, so the
            // tooltip is set only on the exception path.
            if (this.Result != ErrorCodes.NoError)
            {
                this.ToolTip = Resources.GetString("CheckASPNETAccountPermission_ToolTip");
            }

            return this.Result;
        }
        # endregion

    }
}
