namespace BootStrapper
{
	/// <summary>
	/// The state of the ASP.NET web service extension, as IISDotNetInterop.CheckASPNETExtensions
	/// finds it.
	/// </summary>
	public enum ASPNETExtensionStatus
	{
		OK = 0,
		NotEnabled,
		NotInstalled
	}
}
