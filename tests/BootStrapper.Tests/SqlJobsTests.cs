/*
 * Runs the SQL-side checks and installs with no database engine present and pins their codes,
 * messages and logged command lines. StartMSDE.StartProperty is a static flag that the engine
 * install checks set and the start step reads, so the constructor and Dispose reset it around
 * every test, xUnit building a new instance per test. Install commands are /bin/echo, and the
 * password arguments are checked to appear masked in the log.
 */
using System;
using System.IO;
using System.Linq;
using BSFrame;
using Xunit;

namespace BootStrapper.Tests
{
	/// <summary>
	/// The SQL-side jobs. No SQL Server runs here: the local instance's service is never found
	/// (the service lookup throws), and a remote server is a 127.0.0.1 port nobody listens on.
	/// </summary>
	public class SqlJobsTests : Host
	{
		public SqlJobsTests()
		{
			StartMSDE.StartProperty = false;
		}

		public override void Dispose()
		{
			StartMSDE.StartProperty = false;
			base.Dispose();
		}

		// SQLInstanceCount

		[Theory]
		[InlineData(15, false, ErrorCodes.VALIDATION_OK)]
		[InlineData(16, false, ErrorCodes.FAILURE)]
		[InlineData(16, true, ErrorCodes.VALIDATION_OK)]
		public void SQLInstanceCountFailsAtSixteenInstancesWithoutItsOwn(int count, bool withOwn, ErrorCodes expected)
		{
			// PRODUCT_NAME is the name the failure message uses. The rows mark the limit: 15
			// instances pass, 16 fail, and 16 that include the job's own instance pass.
			Ini("[SETUP]\nPRODUCT_NAME=Vault Server");
			string[] names = Enumerable.Range(1, count).Select(i => "INST" + i).ToArray();
			if (withOwn)
				names[7] = "AutodeskVault";
			// The 64-bit path with Wow6432Node and the plain path are chosen by this machine's OS,
			// matching where the job reads InstalledInstances.
			Reg(Environment.Is64BitOperatingSystem ? @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server" : @"SOFTWARE\Microsoft\Microsoft SQL Server", "InstalledInstances", names);

			SQLInstanceCount check = new SQLInstanceCount();
			Assert.Equal(expected, check.Execute());
			Assert.Equal(expected == ErrorCodes.VALIDATION_OK ? "" : "There are too many SQL Server instances to add one for Vault Server.", check.Message);
		}

		[Fact]
		public void SQLInstanceCountAsksForARerunWithARemoteServer()
		{
			// With REMOTESQL=1 the instance count does not apply and the check asks for a rerun.
			Ini("REMOTESQL=1");
			SQLInstanceCount check = new SQLInstanceCount();
			Assert.Equal(ErrorCodes.BSCHECK_ASK_RERUN, check.Execute());
			Assert.Equal("The database server is on another computer; this check does not apply.", check.Message);
		}

		// AutodeskVaultInstance

		[Fact]
		public void AutodeskVaultInstanceWithoutLocalInstanceFailsOnLeftoverDatabaseFiles()
		{
			// The first run sees a data folder with an empty subfolder and succeeds, logging the
			// missing instance; the second finds an .mdf one level down and a _log.ldf at the top,
			// so the search covers subfolders and both extensions and logs each file in quotes.
			string dataDir = Path.Combine(Folder, "data");
			Directory.CreateDirectory(Path.Combine(dataDir, "old"));
			Ini("DATADIR=" + dataDir);
			AutodeskVaultInstance check = new AutodeskVaultInstance();
			Assert.Equal(ErrorCodes.SUCCESS, check.Execute());
			Assert.Contains("The vault instance AUTODESKVAULT was not found.", check.Log.Information);

			File.WriteAllText(Path.Combine(dataDir, "old", "Vault.mdf"), "");
			File.WriteAllText(Path.Combine(dataDir, "KnowledgeVaultMaster_log.ldf"), "");
			// A new check for the second run, so its Message and log hold this run alone.
			check = new AutodeskVaultInstance();
			Assert.Equal(ErrorCodes.FAILURE, check.Execute());
			Assert.Equal("Data from an earlier installation was found.", check.Message);
			Assert.Equal("Remove or move the earlier data before you install.", check.ToolTip);
			Assert.Contains("Database files from an earlier installation were found.", check.Log.Information);
			Assert.Contains("'" + Path.Combine(dataDir, "old", "Vault.mdf") + "'", check.Log.Information);
			Assert.Contains("'" + Path.Combine(dataDir, "KnowledgeVaultMaster_log.ldf") + "'", check.Log.Information);
		}

		[Fact]
		public void AutodeskVaultInstanceWithoutDataDirFailsOnTheWindowsRegistryRead()
		{
			// With DATADIR unset the SQL data path is read through advapi32, which is not here.
			AutodeskVaultInstance check = new AutodeskVaultInstance();
			Assert.Equal(ErrorCodes.FAILURE, check.Execute());
			// The exception surfaces in Message as the bare text Exception.
			Assert.Equal("Exception", check.Message);
		}

		[Fact]
		public void AutodeskVaultInstanceFailsWhenTheRemoteServerCannotBeReached()
		{
			// A remote default instance at a free port: refused (SqlClient retries for ~5 s).
			Ini("REMOTESQL=1\nSQLSERVERNAME=127.0.0.1," + Listener.FreePort() + "\n[MSDE]\nEDM_MSDE_INSTANCENAME=MSSQLSERVER\nSQLUSER=sa\nSQLPASSWORD=pw");
			AutodeskVaultInstance check = new AutodeskVaultInstance();
			Assert.Equal(ErrorCodes.FAILURE, check.Execute());
			Assert.StartsWith("Could not connect to 127.0.0.1,", check.Message);
		}

		// AutodeskVaultDB, SQLServerVersion, RemoteFileStoreExistence, SoftwareInfo

		[Fact]
		public void AutodeskVaultDBReportsTheMissingLocalInstance()
		{
			AutodeskVaultDB check = new AutodeskVaultDB();
			// Without a local instance this job returns its own code rather than FAILURE.
			Assert.Equal(ErrorCodes.ERROR_AUTODESKVAULTINSTANCE_NOT_FOUND, check.Execute());
			Assert.Equal("The vault instance AUTODESKVAULT was not found on this computer.", check.Message);
		}

		[Fact]
		public void SQLServerVersionAsksForARerunWithoutInstance()
		{
			SQLServerVersion check = new SQLServerVersion();
			// No instance gives a rerun request with an empty message.
			Assert.Equal(ErrorCodes.BSCHECK_ASK_RERUN, check.Execute());
			Assert.Equal("", check.Message);
		}

		[Fact]
		public void RemoteFileStoreExistenceDoesNotApplyWithoutInstance()
		{
			RemoteFileStoreExistence check = new RemoteFileStoreExistence();
			// Not called, and nothing logged.
			Assert.Equal(ErrorCodes.FUNCTION_NOT_CALLED, check.Execute());
			Assert.Equal("", check.Log.Information);
		}

		[Fact]
		public void SoftwareInfoLogsTheVersionsWithoutInstance()
		{
			Iis(10);
			Reg(@"SOFTWARE\Microsoft\InetStp", "VersionString", "Version 10.0");
			// Internet Explorer's version is staged under svcVersion here, not under Version as in
			// the IE check test.
			Reg(@"SOFTWARE\Microsoft\Internet Explorer", "svcVersion", "11.0.9600");
			Reg(@"SOFTWARE\Microsoft\DataAccess", "FullInstallVer", "6.1.7601");
			SoftwareInfo check = new SoftwareInfo();
			Assert.Equal(ErrorCodes.SUCCESS, check.Execute());
			// Equal, not Contains: four lines in this order, each ended by NewLine and nothing
			// else; the .NET line carries the running runtime's Environment.Version.
			Assert.Equal(".NET Framework version: " + Environment.Version + Environment.NewLine +
				"Internet Explorer version: 11.0.9600" + Environment.NewLine +
				"IIS version: Version 10.0" + Environment.NewLine +
				"Data access components version: 6.1.7601" + Environment.NewLine, check.Log.Information);
		}

		// OSRequirement

		[Theory]
		[InlineData("6.1", "Service Pack 1", "ServerNT", "", null, ErrorCodes.SUCCESS, "")]
		[InlineData("5.1", "Service Pack 1", "WinNT", "", null, ErrorCodes.ERROR_INSTALL_FAILURE, "This version of the operating system is not supported.")]
		[InlineData("5.2", "", "ServerNT", "", null, ErrorCodes.ERROR_INSTALL_FAILURE, "This version of the operating system is not supported.")]
		[InlineData("5.2", "Service Pack 2", "ServerNT", "Blade", null, ErrorCodes.ERROR_INSTALL_FAILURE, "This edition of the operating system is not supported.")]
		[InlineData("6.1", "Service Pack 1", "ServerNT", "", "ServerStandardCore", ErrorCodes.ERROR_INSTALL_FAILURE, "This edition of the operating system is not supported.")]
		[InlineData("6.1", "Service Pack 1", "ServerNT", "DataCenter", null, ErrorCodes.BS_CANCELLED_ERROR, "This edition of the operating system is not supported.")]
		[InlineData("5.1", "Service Pack 2", "WinNT", "Personal", null, ErrorCodes.BS_CANCELLED_ERROR, "This operating system has limited support.")]
		[InlineData("5.1", "Service Pack 3", "WinNT", "Personal", "Professional", ErrorCodes.BS_CANCELLED_ERROR, "This edition of the operating system is not supported.")]
		public void OSRequirementRules(string version, string servicePack, string productType, string suite, string editionOrTitle, ErrorCodes expected, string message)
		{
			// 6.1 SP1 server passes; 5.1 workstation with SP1 and 5.2 with no service pack are
			// unsupported versions; suite Blade and EditionID ServerStandardCore are unsupported
			// editions with ERROR_INSTALL_FAILURE; suite DataCenter, 5.1 Personal with SP2, and
			// Personal with SETUP_TITLE Professional end in BS_CANCELLED_ERROR.
			Windows(version, servicePack, productType, suite);
			// A value starting with Server is staged as EditionID; any other goes into the ini as
			// the setup title.
			if (editionOrTitle != null && editionOrTitle.StartsWith("Server"))
				Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID", editionOrTitle);
			else if (editionOrTitle != null)
				Ini("[SETUP]\nSETUP_TITLE=" + editionOrTitle);

			OSRequirement check = new OSRequirement();
			Assert.Equal(expected, check.Execute());
			Assert.Equal(message, check.Message);
			// The OS details are logged at the start whatever the outcome.
			Assert.StartsWith("OS ", check.Log.Information);
		}

		// MSDE, SQL2005EXPRESS, StartMSDE

		[Fact]
		public void MSDEBuildsItsCommandLineAndMasksThePassword()
		{
			Ini("[MSDE]\nINSTALL_CMD=/bin/echo\nINSTALL_CMD_ARGS=/i engine.msi\nEDM_MSDE_SAPWD=Pw-Msde\nEDM_MSDE_INSTANCENAME=vault\n" +
				"EDM_MSDE_SECURITYMODE=SQL\nDATADIR=/srv/data\nTARGETDIR=\"/srv/engine\"\nOTHERARGS=REBOOT=0\n[SETUP]\nQUIET=yes");
			Reg(@"SOFTWARE\Microsoft\DataAccess", "FullInstallVer", "2.70");
			MSDE install = new MSDE();
			// The instance name is upper-cased (vault to VAULT), SAPWD, INSTANCENAME, SECURITYMODE
			// and DATADIR are quoted, TARGETDIR's quotes from the ini appear once, OTHERARGS is
			// appended as written and QUIET adds /q.
			Assert.Equal("/i engine.msi SAPWD=\"Pw-Msde\" INSTANCENAME=\"VAULT\" SECURITYMODE=\"SQL\"  DATADIR=\"/srv/data\" TARGETDIR=\"/srv/engine\" REBOOT=0 /q", install.Args);
			Assert.True(install.ForceReboot);

			// Not a server setup and no product code: the base check asks for the install, the start flag stays unset.
			Assert.True(install.Check());
			Assert.False(StartMSDE.StartProperty);

			int start = LogUtil.Instance.Text.Length;
			Assert.Equal(ErrorCodes.SUCCESS, install.Install());
			string log = LogUtil.Instance.Text.Substring(start);
			// The password argument shows as *** in the log, while the instance name and data
			// folder stay readable.
			Assert.Contains("MSDE: /bin/echo /i engine.msi*** INSTANCENAME=\"VAULT\" *** DATADIR=\"/srv/data\"", log);
			Assert.DoesNotContain("Pw-Msde", log);
		}

		[Fact]
		public void SQL2005EXPRESSAddsANewInstanceAndSetsTheStartFlag()
		{
			Ini("[SQL2005EXPRESS]\nINSTALL_CMD=/bin/echo\nINSTALL_CMD_ARGS=/qb\nEDM_MSDE_SAPWD=Pw-Express\nEDM_MSDE_SECURITYMODE=SQL\nDATADIR=/srv/data");
			SQL2005EXPRESS install = new SQL2005EXPRESS();
			// No instance name in the ini: the section uses a fixed one, DATADIR becomes
			// INSTALLDATADIR and ADDLOCAL=ALL follows the ini's arguments; Check sets the start
			// flag here without a server setup type.
			Assert.Equal("/qb ADDLOCAL=ALL  INSTANCENAME=\"AUTODESKVAULT\"  SAPWD=\"Pw-Express\" SECURITYMODE=\"SQL\"  INSTALLDATADIR=\"/srv/data\"", install.Args);
			Assert.True(install.Check());
			Assert.True(StartMSDE.StartProperty);

			int start = LogUtil.Instance.Text.Length;
			Assert.Equal(ErrorCodes.SUCCESS, install.Install());
			string log = LogUtil.Instance.Text.Substring(start);
			// SAPWD is replaced by *** while SECURITYMODE after it stays readable.
			Assert.Contains("INSTANCENAME=\"AUTODESKVAULT\" *** SECURITYMODE", log);
			Assert.DoesNotContain("Pw-Express", log);
		}

		[Fact]
		public void StartMSDERunsAfterAServerSetupDecidedToInstallTheEngine()
		{
			Ini("[MSDE]\nSETUP_TYPE=Server\nEDM_MSDE_INSTANCENAME=vault\nMSDESTART=/bin/echo\nMSDESTARTARGS=start");
			StartMSDE startMsde = new StartMSDE("Start engine");
			// False at first: the start flag is unset until the engine install's Check runs in a
			// server setup, so this order of calls is needed.
			Assert.False(startMsde.Check());

			Assert.True(new MSDE().Check());
			Assert.True(startMsde.Check());
			int start = LogUtil.Instance.Text.Length;
			Assert.Equal(ErrorCodes.SUCCESS, startMsde.Install());
			// The service name is MSSQL$ plus the upper-cased instance name, vault giving
			// MSSQL$VAULT, placed after MSDESTARTARGS.
			Assert.Contains("Start engine: /bin/echo start MSSQL$VAULT", LogUtil.Instance.Text.Substring(start));
		}
	}
}
