// Stand-in for the Win32 security wrapper library (Microsoft.Win32.Security): the
// SECURITY_INFORMATION bits that say which parts of a security descriptor to read.
using System;

namespace Microsoft.Win32.Security
{
	[Flags]
	public enum SECURITY_INFORMATION : uint
	{
		DACL_SECURITY_INFORMATION = 0x00000004
	}
}
