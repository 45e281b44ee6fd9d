using System;
using System.Runtime.InteropServices;

namespace Microsoft.Win32.Security.Win32Structs
{
	// Reference: http://msdn2.microsoft.com/en-us/library/Bb773378.aspx (userenv.h)
	// Use to manage local, system-managed user profiles. (R/O)
	public struct PROFILEINFO
	{
		/// <summary>
		/// Must be set to SizeOf before the native call, which rejects a mismatched size.
		/// </summary>
		public uint dwSize;

		public uint dwFlags; // PI_NOUI - True for no UI 

		/// <summary>
		/// String fields marshal as pointers to native strings, so field order must match the
		/// native layout.
		/// </summary>
		public string lpUserName;

		public string lpProfilePath;

		public string lpDefaultPath; // May be null

		public string lpServerName; // May be null

		public string lpPolicyPath; // May be null

		public IntPtr hProfile; // Not used

		public static readonly int SizeOf = Marshal.SizeOf(typeof(PROFILEINFO));
	}
}
