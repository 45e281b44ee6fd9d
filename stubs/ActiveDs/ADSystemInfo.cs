// Stand-in for the ADSI COM interop (ActiveDs, activeds.tlb): the ADSystemInfo object, which
// describes the computer's place in Active Directory. The domain is this machine's DNS domain;
// on a machine in no domain, ADSI fails with ERROR_NO_SUCH_DOMAIN, and so does this.
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace ActiveDs
{
	/// <summary>
	/// The interface of the ADSystemInfo coclass (IADsADSystemInfo).
	/// </summary>
	public interface ADSystemInfo
	{
		string DomainDNSName { get; }
	}

	public class ADSystemInfoClass : ADSystemInfo
	{
		// HRESULT_FROM_WIN32(ERROR_NO_SUCH_DOMAIN)
		private const int E_NO_SUCH_DOMAIN = unchecked((int)0x8007054B);

		/// <summary>
		/// The DNS name of the computer's domain. Linux reports "(none)" when no domain is set.
		/// </summary>
		public string DomainDNSName
		{
			get
			{
				string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
				if (string.IsNullOrEmpty(domain) || domain == "(none)")
					throw new COMException("The specified domain either does not exist or could not be contacted.", E_NO_SUCH_DOMAIN);
				return domain;
			}
		}
	}
}
