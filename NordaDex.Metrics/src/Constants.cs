/*
 * Shared string keys: registry paths and value names read for OS details, placeholder values, JSON
 * field names, event dictionary keys, and date and time formats used to stamp payloads. All
 * members are static, so the public constructor is not needed to reach them.
 */
namespace NordaDex.Metrics
{
	sealed internal class Constants
	{
		public Constants()
		{
		}

		// Directories
		public static readonly string QualityStatsDataFolder = "QualityStats";
		public static readonly string EvritraDataFolder = "Evritra";

		// Registry keys and names
		public static readonly string HKeyLocalMachine = "HKEY_LOCAL_MACHINE\\";
		/// <summary>
		/// Appended to HKeyLocalMachine to build the full key path that Registry.GetValue takes for
		/// the product name and version values below.
		/// </summary>
		public static readonly string OSVersionKey = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
		public static readonly string OSProductName = "ProductName";
		public static readonly string CurrentMajorVersionNumber = "CurrentMajorVersionNumber";
		public static readonly string CurrentMinorVersionNumber = "CurrentMinorVersionNumber";
		public static readonly string CurrentBuildNumber = "CurrentBuildNumber";
		public static readonly string CurrentVersion = "CurrentVersion";
		/// <summary>
		/// UnknownString replaces a null or empty model, brand, sub-brand or family; OtherString is
		/// the OS name when the registry has none.
		/// </summary>
		public static readonly string UnknownString = "Unknown";
		public static readonly string OtherString = "Other";

		// JSON strings
		public static readonly string events = "events";
		/// <summary>
		/// GetEvarNumber parses the text after the first four characters, which is the length of
		/// this prefix, so "eVar25" yields 25.
		/// </summary>
		public static readonly string eVarBase = "eVar";
		public static readonly string eListBase = "list";
		public static readonly string eventBase = "event";
		public static readonly string visitorID = "visitorID";
		public static readonly string pageName = "pageName";
		public static readonly string timestamp = "timestamp";
		public static readonly string reportSuiteID = "reportSuiteID";
		public static readonly string serverUrl = "serverUrl";
		/// <summary>
		/// Lowercase key that DoLogEvent checks for a priority, separate from the EventPriority key
		/// written by the public log methods.
		/// </summary>
		public static readonly string priority = "priority";

		// Collecting QA data
		public static readonly string UserId = "UserID";
		public static readonly string Debug = "Debug";
		public static readonly string AppName = "AppName";
		public static readonly string CollectedDate = "CollectedDate";
		public static readonly string AppVersion = "AppVersion";
		public static readonly string SdkVersion = "SdkVersion";
		public static readonly string Mtm = "Mtm";
		public static readonly string Brand = "Brand";
		public static readonly string SubBrand = "SubBrand";
		public static readonly string Family = "Family";
		public static readonly string OSVer = "OSVer";
		public static readonly string Country = "Country";
		public static readonly string Locale = "Locale";
		public static readonly string SessionID = "SessionID";

		/// <summary>
		/// Reserved keys that CreateJsonData lifts into named event fields in the new format; any
		/// other key is copied into the event's Data map.
		/// </summary>
		public static readonly string EventName = "EventName";
		public static readonly string EventCategory = "EventCategory";
		public static readonly string EventSubCategory = "EventSubCategory";
		public static readonly string EventPriority = "EventPriority";
		public static readonly string EventCount = "EventCount";
		public static readonly string EventTime = "EventTime";
		public static readonly string EventEndTime = "EventEndTime";

		internal static class Formatting
		{
			/// <summary>
			/// GetDateTimeNow joins Date and Time with a literal T and then appends the stored
			/// local UTC offset.
			/// </summary>
			internal const string Date = "yyyy-MM-dd";
			internal const string Time = "HH:mm:ss";
		}
	}
}
