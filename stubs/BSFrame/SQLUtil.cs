// Stand-in for part of the host framework BSFrame (not available outside the setup program that
// loads this plug-in): its SQL Server helpers, over System.Data.SqlClient against the server and
// instance named in the INI file.
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

namespace BSFrame
{
	/// <summary>
	/// The vault's SQL Server: where it is (this machine or REMOTESQL's SQLSERVERNAME, instance
	/// [MSDE] EDM_MSDE_INSTANCENAME) and what it holds. Every connection it hands out is open.
	/// </summary>
	public static class SQLUtil
	{
		public const string KNOWLEDGE_MASTER = "KnowledgeVaultMaster";
		public const string VAULT_MASTER = "VaultMaster";

		private const string DEFAULT_INSTANCE = "MSSQLSERVER";

		/// <summary>
		/// A product row; two products are equal when their names are.
		/// </summary>
		public class Product
		{
			public readonly string ProductName;
			public readonly string DisplayName;
			public readonly string Version;

			public Product(string productName, string displayName, string version)
			{
				ProductName = productName;
				DisplayName = displayName;
				Version = version;
			}

			public Version VersionObject
			{
				get { return new Version(Version); }
			}

			public override bool Equals(object obj)
			{
				Product other = obj as Product;
				return other != null && string.Equals(ProductName, other.ProductName, StringComparison.OrdinalIgnoreCase);
			}

			public override int GetHashCode()
			{
				return ProductName == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(ProductName);
			}
		}

		/// <summary>
		/// A facility row; two facilities are equal when their names are.
		/// </summary>
		public class Facility
		{
			public readonly string FacilityName;
			public readonly string DisplayName;

			public Facility(string facilityName, string displayName)
			{
				FacilityName = facilityName;
				DisplayName = displayName;
			}

			public override bool Equals(object obj)
			{
				Facility other = obj as Facility;
				return other != null && string.Equals(FacilityName, other.FacilityName, StringComparison.OrdinalIgnoreCase);
			}

			public override int GetHashCode()
			{
				return FacilityName == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(FacilityName);
			}
		}

		/// <summary>
		/// A row of sp_helpdb; Size is its db_size text, for example "  12.00 MB".
		/// </summary>
		public class Database
		{
			public readonly string Name;
			public readonly string Size;
			public readonly string Owner;

			public Database(string name, string size, string owner)
			{
				Name = name;
				Size = size;
				Owner = owner;
			}
		}

		public class Table
		{
			public readonly string Name;
			public readonly string Owner;

			public Table(string name, string owner)
			{
				Name = name;
				Owner = owner;
			}
		}

		/// <summary>
		/// A row of sp_helpuser; GroupName is its role (group) column.
		/// </summary>
		public class User
		{
			public readonly string UserName;
			public readonly string GroupName;
			public readonly string LoginName;

			public User(string userName, string groupName, string loginName)
			{
				UserName = userName;
				GroupName = groupName;
				LoginName = loginName;
			}
		}

		/// <summary>
		/// True when REMOTESQL holds a "1", the same test the server install makes.
		/// </summary>
		public static bool IsSQLRemote()
		{
			return Arguments.Instance.GetValue(null, "REMOTESQL").IndexOf("1") > -1;
		}

		/// <summary>
		/// [MSDE] EDM_MSDE_INSTANCENAME in upper case; AUTODESKVAULT when it is not set.
		/// </summary>
		public static string GetInstanceName()
		{
			string name = Arguments.Instance.GetValue("MSDE", "EDM_MSDE_INSTANCENAME");
			return (name.Length == 0 ? "AUTODESKVAULT" : name).ToUpper();
		}

		/// <summary>
		/// MSSQLSERVER for the default instance, else MSSQL$ and the instance name.
		/// </summary>
		public static string GetServiceName()
		{
			string instance = GetInstanceName();
			return instance == DEFAULT_INSTANCE ? instance : "MSSQL$" + instance;
		}

		/// <summary>
		/// The server as SqlClient names it: computer\instance, or the computer alone for the
		/// default instance. The computer is SQLSERVERNAME for a remote server, else this one.
		/// </summary>
		public static string GetComputerNameAndInstanceName()
		{
			string computer = IsSQLRemote() ? Arguments.Instance.GetValue(null, "SQLSERVERNAME") : Environment.MachineName;
			string instance = GetInstanceName();
			return instance == DEFAULT_INSTANCE ? computer : computer + "\\" + instance;
		}

		/// <summary>
		/// Opens a connection to master with the [MSDE] SQLUSER login.
		/// </summary>
		public static SqlConnection ConnectToServer()
		{
			return ConnectToServer("master");
		}

		/// <summary>
		/// Opens a connection to the database with the [MSDE] SQLUSER / SQLPASSWORD login, or
		/// with Windows authentication when SQLUSER is not set.
		/// </summary>
		public static SqlConnection ConnectToServer(string database)
		{
			return ConnectToServer(database, Arguments.Instance.GetValue("MSDE", "SQLUSER"), Arguments.Instance.GetValue("MSDE", "SQLPASSWORD"));
		}

		/// <summary>
		/// Opens a connection to the database with the given SQL login (Windows authentication
		/// when the user is empty). Throws when the server cannot be reached or refuses it.
		/// </summary>
		public static SqlConnection ConnectToServer(string database, string user, string password)
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
			builder.DataSource = GetComputerNameAndInstanceName();
			builder.InitialCatalog = database;
			builder.ConnectTimeout = 5;
			if (string.IsNullOrEmpty(user))
			{
				builder.IntegratedSecurity = true;
			}
			else
			{
				builder.UserID = user;
				builder.Password = password;
			}

			SqlConnection conn = new SqlConnection(builder.ConnectionString);
			try
			{
				conn.Open();
			}
			catch
			{
				conn.Dispose();
				throw;
			}
			return conn;
		}

		/// <summary>
		/// The server's databases, through a connection of its own.
		/// </summary>
		public static ArrayList GetDatabases()
		{
			using (SqlConnection conn = ConnectToServer())
			{
				return GetDatabases(conn);
			}
		}

		/// <summary>
		/// The server's databases as Database rows (sp_helpdb).
		/// </summary>
		public static ArrayList GetDatabases(SqlConnection conn)
		{
			ArrayList list = new ArrayList();
			using (SqlDataReader reader = StoredProcedure(conn, "sp_helpdb").ExecuteReader())
			{
				while (reader.Read())
					list.Add(new Database(Text(reader, 0), Text(reader, 1), Text(reader, 2)));
			}
			return list;
		}

		/// <summary>
		/// The Database of that name in the list (names compare without case, as the server
		/// does), or null.
		/// </summary>
		public static Database GetDatabase(ArrayList databases, string name)
		{
			if (databases != null)
			{
				foreach (Database db in databases)
				{
					if (string.Equals(db.Name, name, StringComparison.OrdinalIgnoreCase))
						return db;
				}
			}
			return null;
		}

		public static bool IsDBNameInTheList(ArrayList databases, string name)
		{
			return GetDatabase(databases, name) != null;
		}

		/// <summary>
		/// The tables of the connection's database (sp_tables, tables only).
		/// </summary>
		public static ArrayList GetDatabaseTables(SqlConnection conn)
		{
			SqlCommand cmd = StoredProcedure(conn, "sp_tables");
			cmd.Parameters.AddWithValue("@table_type", "'TABLE'");
			ArrayList list = new ArrayList();
			using (SqlDataReader reader = cmd.ExecuteReader())
			{
				while (reader.Read())
					list.Add(new Table(Text(reader, "TABLE_NAME"), Text(reader, "TABLE_OWNER")));
			}
			return list;
		}

		/// <summary>
		/// The users of the connection's database (sp_helpuser: user, role, login).
		/// </summary>
		public static ArrayList GetDatabaseUsers(SqlConnection conn)
		{
			ArrayList list = new ArrayList();
			using (SqlDataReader reader = StoredProcedure(conn, "sp_helpuser").ExecuteReader())
			{
				while (reader.Read())
					list.Add(new User(Text(reader, 0), Text(reader, 1), Text(reader, 2)));
			}
			return list;
		}

		public static bool TableExists(SqlConnection conn, string table)
		{
			return Scalar(conn, "SELECT OBJECT_ID(@name, 'U')", "@name", table) != null;
		}

		public static bool SprocExists(SqlConnection conn, string sproc)
		{
			return Scalar(conn, "SELECT OBJECT_ID(@name, 'P')", "@name", sproc) != null;
		}

		/// <summary>
		/// The OptionValue of the master database's GlobalOption row of that name;
		/// string.Empty when there is none.
		/// </summary>
		public static string KnowledgeOptions(SqlConnection conn, string optionName)
		{
			object value = Scalar(conn, "SELECT OptionValue FROM GlobalOption WHERE OptionName = @name", "@name", optionName);
			return value == null ? string.Empty : value.ToString();
		}

		/// <summary>
		/// The products the master database's GetProducts procedure lists.
		/// </summary>
		public static ArrayList GetProducts(SqlConnection conn)
		{
			ArrayList list = new ArrayList();
			using (SqlDataReader reader = StoredProcedure(conn, "GetProducts").ExecuteReader())
			{
				while (reader.Read())
					list.Add(new Product(Text(reader, "ProductName"), Text(reader, "DisplayName"), Text(reader, "Version")));
			}
			return list;
		}

		/// <summary>
		/// The rows of the master database's Facilities table.
		/// </summary>
		public static ArrayList GetFacilities(SqlConnection conn)
		{
			ArrayList list = new ArrayList();
			using (SqlDataReader reader = new SqlCommand("SELECT FacilityName, DisplayName FROM Facilities", conn).ExecuteReader())
			{
				while (reader.Read())
					list.Add(new Facility(Text(reader, 0), Text(reader, 1)));
			}
			return list;
		}

		/// <summary>
		/// The machine names of the master database's Sites table, as strings.
		/// </summary>
		public static ArrayList GetAllSites(SqlConnection conn)
		{
			ArrayList list = new ArrayList();
			using (SqlDataReader reader = new SqlCommand("SELECT MachineName FROM Sites", conn).ExecuteReader())
			{
				while (reader.Read())
					list.Add(Text(reader, 0));
			}
			return list;
		}

		/// <summary>
		/// The vaults the master database knows (EIDatabase), database name to file store root.
		/// </summary>
		public static Hashtable GetdbNameAndNTFSRoot(SqlConnection conn)
		{
			Hashtable vaults = new Hashtable();
			using (SqlDataReader reader = new SqlCommand("SELECT DatabaseName, NTFSRoot FROM EIDatabase", conn).ExecuteReader())
			{
				while (reader.Read())
					vaults[Text(reader, 0)] = Text(reader, 1);
			}
			return vaults;
		}

		/// <summary>
		/// @@VERSION, or null when the server gives none.
		/// </summary>
		public static string GetVersion(SqlConnection conn)
		{
			return Scalar(conn, "SELECT @@VERSION", null, null) as string;
		}

		/// <summary>
		/// The service pack level (RTM, SP1, ...), or null when the server gives none.
		/// </summary>
		public static string GetProductLevel(SqlConnection conn)
		{
			return Scalar(conn, "SELECT CAST(SERVERPROPERTY('ProductLevel') AS nvarchar(128))", null, null) as string;
		}

		public static string GetServerCollation(SqlConnection conn)
		{
			return Scalar(conn, "SELECT CAST(SERVERPROPERTY('Collation') AS nvarchar(128))", null, null) as string;
		}

		/// <summary>
		/// Whether the database's merge subscription is active: null when the database takes
		/// part in no merge replication, true when an active (status 1) subscription exists.
		/// </summary>
		public static bool? IsSubscriptionInitialized(SqlConnection conn)
		{
			object value = Scalar(conn, "IF OBJECT_ID('dbo.sysmergesubscriptions') IS NOT NULL " +
				"SELECT CASE WHEN EXISTS (SELECT * FROM dbo.sysmergesubscriptions WHERE status = 1) THEN 1 ELSE 0 END", null, null);
			return value == null ? (bool?)null : Convert.ToInt32(value) == 1;
		}

		/// <summary>
		/// Asks the server whether the file is in its default data directory (xp_fileexist on the
		/// server, so it works for a remote one too); fullPath gets the file's path when it is.
		/// </summary>
		public static bool FileExistsInDBServerDataDirectory(string fileName, ref string fullPath)
		{
			using (SqlConnection conn = ConnectToServer())
			{
				SqlCommand cmd = new SqlCommand("DECLARE @path nvarchar(4000), @exists int; " +
					"SET @path = CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(4000)) + @file; " +
					"EXEC master.dbo.xp_fileexist @path, @exists OUTPUT; " +
					"SELECT @path, @exists", conn);
				cmd.Parameters.AddWithValue("@file", fileName);
				using (SqlDataReader reader = cmd.ExecuteReader())
				{
					if (!reader.Read() || reader.IsDBNull(1) || reader.GetInt32(1) != 1)
						return false;
					fullPath = reader.GetString(0);
					return true;
				}
			}
		}

		private static SqlCommand StoredProcedure(SqlConnection conn, string name)
		{
			SqlCommand cmd = new SqlCommand(name, conn);
			cmd.CommandType = CommandType.StoredProcedure;
			return cmd;
		}

		/// <summary>
		/// The first value the query returns, with DBNull as null; one parameter when a name is given.
		/// </summary>
		private static object Scalar(SqlConnection conn, string sql, string parameter, string value)
		{
			SqlCommand cmd = new SqlCommand(sql, conn);
			if (parameter != null)
				cmd.Parameters.AddWithValue(parameter, value);
			object result = cmd.ExecuteScalar();
			return result == DBNull.Value ? null : result;
		}

		private static string Text(SqlDataReader reader, int column)
		{
			return reader.IsDBNull(column) ? null : reader.GetValue(column).ToString();
		}

		private static string Text(SqlDataReader reader, string column)
		{
			return Text(reader, reader.GetOrdinal(column));
		}
	}
}
