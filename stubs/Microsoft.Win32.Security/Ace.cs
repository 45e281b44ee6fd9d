// Stand-in for the Win32 security wrapper library (Microsoft.Win32.Security): one access control
// entry of a DACL. None is ever read here, since SecurityDescriptor.GetFileSecurity fails.
namespace Microsoft.Win32.Security
{
	public class Ace
	{
		private Ace()
		{
		}

		/// <summary>
		/// The trustee the entry applies to.
		/// </summary>
		public Sid Sid { get; }

		/// <summary>
		/// The entry's access mask.
		/// </summary>
		public AccessMask AccessType { get; }

		/// <summary>
		/// The entry's type: whether it allows or denies its access mask.
		/// </summary>
		public AceType Type { get; }
	}
}
