/*
 * Holds fixed names for the master database, in a current and a legacy form, plus site and
 * facility table names.
 */
namespace BootStrapper
{
	internal class Constants
	{

		internal const string KVM_DB_NAME_CURRENT = "KnowledgeVaultMaster";
		internal const string KVM_DB_NAME_LEGACY = "VaultMaster";
		internal const string TABLE_NAME_SITES = "Sites";
		internal const string TABLE_NAME_FACILITIES = "Facilities";
		internal const string MULTI_SITE_FACILITY_NAME = "Multi-Site";
	}
}
