/*
 * Pairs parameter keys with display titles for four inputs: a user name, a group name, a source
 * name and a comma-separated list of user names.
 */
namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Providers
{
	public static class Constants
	{
		public const string UserNameParameter = "UserName";
		public const string UserNameTitle = "User name";
		
		public const string GroupNameParameter = "GroupName";
		public const string GroupNameTitle = "Group name";
		
		public const string SourceNameParameter = "SourceName";
		public const string SourceNameTitle = "Source name";

		public const string UserNamesListParameter = "UserNamesList";
		public const string UserNamesListTitle = "Users names list(separated by comma)";
	}
}
