namespace Talvivel
{
	/// <summary>
	/// These are const, so their values are copied into callers at compile time.
	/// </summary>
	public class Version
	{
		public const string PRODUCT_VERSION = "6.31.5639";
		public const string BUILD_DATE = "Oct 24 2011";
		public const string BUILD_TIME = "13:43:43";
		public const string COMPANY_NAME = "lanviro, A Dalvetia Company";
		public const string PRODUCT_NAME = "TalviVel Software Director";
		/// <summary>
		/// The leading space lets this be appended directly after a name.
		/// </summary>
		public const string PROCESS_TYPE = " (32-bit)"; // Means 32-bit
		public const string COPYRIGHT_TEXT = "Copyright 2011 lanviro Inc.";
	}
}
