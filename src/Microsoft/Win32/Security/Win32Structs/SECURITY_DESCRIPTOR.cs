using System;
using System.Runtime.InteropServices;

namespace Microsoft.Win32.Security.Win32Structs
{
	// Reference: http://msdn2.microsoft.com/en-us/library/Aa379563.aspx (winnt.h)

	// SecurityDescriptor (R/O)
		public struct SECURITY_DESCRIPTOR
		{
			#region fields

			/// <summary>
			/// Field order and types must match the native absolute descriptor, since Marshal reads
			/// it as laid out here.
			/// </summary>
			private byte Revision;	// Hard-coded to 1 = 0x01
			private byte Sbz1;		// Ignore
			private SecurityDescriptorControlFlags Control;
			private IntPtr Owner;	// pointer to Owner SID (discretionary object owner)
			private IntPtr Group;	// pointer to Group SID
			private IntPtr Sacl;	// pointer to SACL
			private IntPtr Dacl;	// pointer to DACL
		
			#endregion

			/// <summary>
			/// Pointer fields make this size differ between 32-bit and 64-bit processes.
			/// </summary>
			public static readonly int SizeOf = Marshal.SizeOf(typeof(SECURITY_DESCRIPTOR));
		}
}
