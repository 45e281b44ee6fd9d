// Stand-in for the Win32 security wrapper library (Microsoft.Win32.Security): the type of an
// access control entry, the AceType byte of its ACE_HEADER (winnt.h).
namespace Microsoft.Win32.Security
{
	public enum AceType : byte
	{
		AccessAllowed = 0x00,
		AccessDenied = 0x01
	}
}
