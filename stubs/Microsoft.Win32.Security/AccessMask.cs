// Stand-in for the Win32 security wrapper library (Microsoft.Win32.Security): the ACCESS_MASK
// type of an ACE.
using System;

namespace Microsoft.Win32.Security
{
	/// <summary>
	/// An ACCESS_MASK (a DWORD). src/ names no right through this type: it embeds it in the ACE
	/// structures and casts it to its own FileAccessType, so only its 32-bit width matters.
	/// </summary>
	[Flags]
	public enum AccessMask : uint
	{
	}
}
