// Stand-in for the Win32 security wrapper library (Microsoft.Win32.Security): a file's security
// descriptor as GetFileSecurity reads it. Windows ACLs do not exist on this file system, so the
// read fails here with the error GetFileSecurity gives.
using System;
using System.ComponentModel;
using System.IO;

namespace Microsoft.Win32.Security
{
	public class SecurityDescriptor
	{
		private const int ERROR_FILE_NOT_FOUND = 2;
		private const int ERROR_PATH_NOT_FOUND = 3;
		private const int ERROR_NOT_SUPPORTED = 50;

		private SecurityDescriptor()
		{
		}

		/// <summary>
		/// The discretionary ACL's entries.
		/// </summary>
		public Ace[] Dacl { get; }

		/// <summary>
		/// Reads the parts of a file's or folder's security descriptor named by the given bits.
		/// </summary>
		public static SecurityDescriptor GetFileSecurity(string path, SECURITY_INFORMATION securityInformation)
		{
			if (File.Exists(path) || Directory.Exists(path))
				throw new Win32Exception(ERROR_NOT_SUPPORTED, "The request is not supported.");
			string parent = string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(path);
			if (parent != null && !Directory.Exists(parent))
				throw new Win32Exception(ERROR_PATH_NOT_FOUND, "The system cannot find the path specified.");
			throw new Win32Exception(ERROR_FILE_NOT_FOUND, "The system cannot find the file specified.");
		}
	}
}
