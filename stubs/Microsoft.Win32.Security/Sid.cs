// Stand-in for the Win32 security wrapper library (Microsoft.Win32.Security): a security
// identifier. Its string form is computed from its bytes; names come from the local security
// authority, which only Windows has, so every name lookup fails here as LookupAccountName and
// LookupAccountSid fail on Windows when no account maps.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;

namespace Microsoft.Win32.Security
{
	public class Sid
	{
		private const int ERROR_NONE_MAPPED = 1332;
		private const int SID_REVISION = 1;
		private const int SID_MAX_SUB_AUTHORITIES = 15;

		private readonly byte[] binary;

		/// <summary>
		/// A SID from its binary form: revision, sub-authority count, a 6-byte big-endian
		/// identifier authority, then the sub-authorities as little-endian DWORDs. Bytes past the
		/// last sub-authority are ignored.
		/// </summary>
		public Sid(byte[] sid)
		{
			if (sid == null)
				throw new ArgumentNullException("sid");
			if (sid.Length < 8 || sid[0] != SID_REVISION || sid[1] > SID_MAX_SUB_AUTHORITIES || sid.Length < 8 + 4 * sid[1])
				throw new ArgumentException("The security ID structure is invalid.", "sid");
			binary = new byte[8 + 4 * sid[1]];
			Array.Copy(sid, binary, binary.Length);
		}

		/// <summary>
		/// The SID of an account name, as LookupAccountName finds it.
		/// </summary>
		public Sid(string accountName)
		{
			if (accountName == null)
				throw new ArgumentNullException("accountName");
			throw NoneMapped();
		}

		/// <summary>
		/// The string form S-R-I-S-S..., as ConvertSidToStringSid writes it: the identifier
		/// authority in decimal below 2^32, else as 0x and twelve hex digits.
		/// </summary>
		public string SidString
		{
			get
			{
				ulong authority = 0;
				for (int i = 2; i < 8; i++)
					authority = (authority << 8) | binary[i];
				StringBuilder text = new StringBuilder("S-");
				text.Append(binary[0].ToString(CultureInfo.InvariantCulture)).Append('-');
				if (authority < 0x100000000UL)
					text.Append(authority.ToString(CultureInfo.InvariantCulture));
				else
					text.Append("0x").Append(authority.ToString("x12", CultureInfo.InvariantCulture));
				for (int i = 0; i < binary[1]; i++)
					text.Append('-').Append(BitConverter.ToUInt32(LittleEndian(binary, 8 + 4 * i), 0).ToString(CultureInfo.InvariantCulture));
				return text.ToString();
			}
		}

		/// <summary>
		/// The account name (LookupAccountSid).
		/// </summary>
		public string AccountName
		{
			get { throw NoneMapped(); }
		}

		/// <summary>
		/// The account as DOMAIN\name (LookupAccountSid).
		/// </summary>
		public string CanonicalName
		{
			get { throw NoneMapped(); }
		}

		private static byte[] LittleEndian(byte[] bytes, int offset)
		{
			byte[] word = new byte[4];
			Array.Copy(bytes, offset, word, 0, 4);
			if (!BitConverter.IsLittleEndian)
				Array.Reverse(word);
			return word;
		}

		private static Win32Exception NoneMapped()
		{
			return new Win32Exception(ERROR_NONE_MAPPED, "No mapping between account names and security IDs was done.");
		}
	}
}
