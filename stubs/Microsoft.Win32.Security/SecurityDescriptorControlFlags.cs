// Stand-in for the Win32 security wrapper library (Microsoft.Win32.Security): the
// SECURITY_DESCRIPTOR_CONTROL type of a security descriptor.
using System;

namespace Microsoft.Win32.Security
{
	/// <summary>
	/// SECURITY_DESCRIPTOR_CONTROL (a WORD). src/ names no flag: it only embeds the type in
	/// SECURITY_DESCRIPTOR, so only its 16-bit width matters.
	/// </summary>
	[Flags]
	public enum SecurityDescriptorControlFlags : ushort
	{
	}
}
