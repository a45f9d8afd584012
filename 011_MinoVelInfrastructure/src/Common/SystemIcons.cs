namespace MinoVel.Infrastructure.Common
{
	public static class SystemIcons
	{
		public const string IconPrefix = "icon://";

		public const string Supplier = IconPrefix + "supplier";
		public const string File = IconPrefix + "file";
		public const string Folder = IconPrefix + "folder";
		public const string Laptop = IconPrefix + "laptop";
		public const string Settings = IconPrefix + "settings";
		public const string User = IconPrefix + "user";
		public const string UserGroup = IconPrefix + "userGroup";

		public static bool IsSystem(string icon)
		{
			// A null or empty icon gives false; otherwise the result is a culture-sensitive
			// StartsWith match on the prefix.
			return !string.IsNullOrEmpty(icon) && icon.StartsWith(IconPrefix);
		}
	}
}
