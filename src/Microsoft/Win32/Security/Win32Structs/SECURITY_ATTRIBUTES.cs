using System;
using System.Runtime.InteropServices;

namespace Microsoft.Win32.Security.Win32Structs
{
	// Reference: http://msdn2.microsoft.com/en-us/library/Aa379560.aspx (minwinbase.h)

	// SecurityAttributes (R/O)
		public struct SECURITY_ATTRIBUTES
		{
			// Number of bytes of this structure
			public uint nLength;
			
			// Pointer to a SECURITY_DESCRIPTOR or null to get the SecurityDescriptor of the calling process
			public IntPtr lpSecurityDescriptor;
			
			// True if this handle is to be inherited
			public int bInheritHandle;

			/// <summary>
			/// Callers copy this into nLength before passing the structure to native code; it
			/// changes with pointer size.
			/// </summary>
			public static readonly int SizeOf = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES));
		}
}
