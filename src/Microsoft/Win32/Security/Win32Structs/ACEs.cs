/*
 * Declares marshalling layouts for the Windows access-allowed and access-denied ACE structures.
 * Each holds a header, an access mask and SidStart, whose position marks where the variable-length
 * SID begins. SizeOf and SidOffset are computed once from the marshalled layout, so callers can
 * locate the SID inside a raw ACE buffer.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Win32.Security.Win32Structs
{
	// Reference: http://msdn2.microsoft.com/en-us/library/Aa374892.aspx (winnt.h)

	// AccessAllowedAce (R/O)
		public struct ACCESS_ALLOWED_ACE
		{
			public ACE_HEADER Header;	// AceTypeAccessAllowed & AceTypeAccessAllowedObject = 0x00 & 0x05
			public AccessMask Mask;
			public uint SidStart;

			public static readonly int SizeOf = Marshal.SizeOf(typeof(ACCESS_ALLOWED_ACE));
			public static readonly int SidOffset = Marshal.OffsetOf(typeof(ACCESS_ALLOWED_ACE), "SidStart").ToInt32(); 
		}

	// AccessDeniedAce (R/W)
		public struct ACCESS_DENIED_ACE
		{
			public ACE_HEADER Header;	// AceTypeAccessDenied & AceTypeAccessDeniedObject = 0x01 & 0x06
			public AccessMask Mask;
			public uint SidStart;

			public static readonly int SizeOf = Marshal.SizeOf(typeof(ACCESS_DENIED_ACE));
			public static readonly int SidOffset = Marshal.OffsetOf(typeof(ACCESS_DENIED_ACE), "SidStart").ToInt32(); 
		}
}
