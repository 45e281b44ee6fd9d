// Stand-in for the Win32 security wrapper library (Microsoft.Win32.Security), whose Win32Structs
// sit in src/: the ACE_HEADER structure (winnt.h) that heads every ACE.
namespace Microsoft.Win32.Security.Win32Structs
{
	/// <summary>
	/// The native ACE header. src/ reads no field; the fields are here because ACCESS_ALLOWED_ACE
	/// and ACCESS_DENIED_ACE embed this header and take their SizeOf and SidOffset from its layout.
	/// </summary>
	public struct ACE_HEADER
	{
		public byte AceType;
		public byte AceFlags;
		public ushort AceSize;
	}
}
