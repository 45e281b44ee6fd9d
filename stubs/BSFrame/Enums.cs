// Stand-in for the host framework BSFrame: the result codes and the facts that the checks
// compare. Names that mean the same share one value; IISVer and OS are ordered oldest to newest.
namespace BSFrame
{
	public enum ErrorCodes
	{
		SUCCESS = 0,
		Success = SUCCESS,
		NoError = SUCCESS,
		VALIDATION_OK = SUCCESS,
		STATUS_PREREQ_INSTALL_SUCCESS = SUCCESS,
		SUCCESS_NO_ACTION = SUCCESS,
		SUCCESS_NO_REBOOT = SUCCESS,

		FAILURE = 1,
		Failure = FAILURE,
		INSTALL_FAILED = FAILURE,
		ERROR_INSTALL_FAILURE = FAILURE,
		PREREQ_INSTALL_FAILURE = FAILURE,

		PREREQ_INSTALL_WARNING = 2,
		PREREQ_INSTALL_SKIPPED = 3,
		FUNCTION_NOT_CALLED = PREREQ_INSTALL_SKIPPED,
		ERROR_FUNCTION_NOT_CALLED = PREREQ_INSTALL_SKIPPED,
		BS_CANCELLED_ERROR = 4,
		ERROR_INSTALL_SUSPEND = 5,
		INSTALL_ENVIRONMENT_INCORRECT = 6,
		IIS_ISNT_INSTALLED = 7,
		IISDependencyNotFound = IIS_ISNT_INSTALLED,
		VistaIIS7MetabaseAccessCheckFailure = 8,
		EnableAccountPermissionForASP = 9,
		ERROR_INSTALLFILTER = 10,
		ERROR_INSTALLSSL_FAILED = 11,
		ERROR_SA_LOGIN_FAILED = 12,
		ERROR_AUTODESKVAULTINSTANCE_NOT_FOUND = 13,
		DATAPROVISIONING_FAILED = 14,
		BSCHECK_ASK_RERUN = 15,
		BSCHECK_INSUFFICIENT_DISK_SPACE = 16,
		BSCHECK_SYSTEM_INFO = 17,
		BSCHECK_WRONG_INSTALLATION = 18,
	}

	/// <summary>
	/// The IIS version; an installed version's value is its major version number.
	/// </summary>
	public enum IISVer
	{
		NOT_INSTALLED = 0,
		IIS_ISNT_INSTALLED = NOT_INSTALLED,
		None = NOT_INSTALLED,
		NONE = NOT_INSTALLED,
		NON_IIS = NOT_INSTALLED,
		IISNONE = NOT_INSTALLED,
		COULDNT_FIND = NOT_INSTALLED,
		UNKNOWN = NOT_INSTALLED,
		IIS_ISNT_ENABLED = 1,
		VERSION2 = 2,
		PWS = 4,
		IISMIN = PWS,
		IIS5 = 5,
		Iis5 = IIS5,
		Iis51 = IIS5,
		IIS6 = 6,
		IIS_6 = IIS6,
		IIS60 = IIS6,
		IISVer60 = IIS6,
		VERSION6 = IIS6,
		IIS7 = 7,
		IIS_7 = IIS7,
		IIS_8 = 8,
		IIS80 = IIS_8,
		IIS10 = 10,
	}

	public enum OS
	{
		OlderThanXP = 0,
		WinDesk_WinXP,
		WINDOWS_XPSP2 = WinDesk_WinXP,
		WinServ_Win2003,
		WINDOWS_2003 = WinServ_Win2003,
		Windows2003 = WinServ_Win2003,
		WinDesk_Vista,
		WINDOWS_VISTA = WinDesk_Vista,
		WINDOWS_VISTASP1,
		WinServ_Win2008,
		Windows2008 = WinServ_Win2008,
		WinServ_Win2008x64,
		WinDesk_Win7,
		WinDesk_Win8,
		WinServ_Win2012,
		WIN10_INT,
	}

	/// <summary>
	/// The service pack level; the value is the service pack number.
	/// </summary>
	public enum ServicePack
	{
		None = 0,
		ServicePack1 = 1,
	}

	public enum SetupType
	{
		NONE = 0,
		SERVER,
	}
}
