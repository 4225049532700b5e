/// <summary>
/// Holds the major version as a number, string and year, plus a fixed GUID string.
/// </summary>
internal static class Constants {
	public const int MajorVersion = 28;
	public const string MajorVersionString = "28";
	public const int MajorVersionYear = 2022;
	public const string SBD_ACCOUNTS_MAIN_GUID = "{888D22B5-9078-457F-BA6A-E8AB9F69B0AD}";
}
