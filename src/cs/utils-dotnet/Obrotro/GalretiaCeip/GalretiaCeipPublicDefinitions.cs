/*
 * Public vocabulary for the CEIP calls: client type codes, domain identifiers, the grouping mode,
 * and shared limits and names.
 */
namespace Obrotro.GalretiaCeip
{
    /// <summary>
    /// The codes are sparse, which is why the provider checks incoming integers against this list
    /// instead of trusting a cast.
    /// </summary>
    public enum CEIP_CLIENT_TYPE
    {
        CEIP_CLIENT_TYPE_UNDEFINED = 0,
        CEIP_CLIENT_TYPE_WINDOWS = 1,
        CEIP_CLIENT_TYPE_EPOC = 10,
        CEIP_CLIENT_TYPE_OS2 = 11,
        CEIP_CLIENT_TYPE_DOS32 = 14,
        CEIP_CLIENT_TYPE_UNIX_LINUX = 81,
        CEIP_CLIENT_TYPE_MACINTOSH = 82,
        CEIP_CLIENT_TYPE_iOS = 83,
        CEIP_CLIENT_TYPE_ANDROID = 84,
        CEIP_CLIENT_TYPE_BLACKBERRY = 85,
        CEIP_CLIENT_TYPE_WINDOWSPHONE8_WINRT = 86,
        CEIP_CLIENT_TYPE_WINDOWSMOBILE = 87,
        CEIP_CLIENT_TYPE_BLACKBERRY_PLAYBOOK = 88,
        CEIP_CLIENT_TYPE_HTML5 = 257,
        CEIP_CLIENT_TYPE_JAVA = 261,
        CEIP_CLIENT_TYPE_WINDOWSCE = 7945
    }

    public enum CEIP_DOMAIN
    {
        /// <summary>
        /// Members after UNDEFINED count up from 1 to 6.
        /// </summary>
        CEIP_DOMAIN_UNDEFINED = 0,

        HDX_DOMAIN_MULTIMEDIA,
        HDX_DOMAIN_GRAPHICS,
        HDX_DOMAIN_INTEGRATION,
        HDX_DOMAIN_PRINTING,
        HDX_DOMAIN_IO,
        HDX_DOMAIN_HOSTCORE
    }

    public enum CEIP_GROUPING
    {
        CEIP_GROUP_UNDEFINED = 0,
        CEIP_GROUP_BY_CLIENT_TYPE = 1
    }

	public static class CeipConstants
	{
		/// <summary>
		/// Truncate cuts SubDomain, Key and string values to this many characters.
		/// </summary>
		public const int CEIP_MAX_STRING_LENGTH = 1024;
		/// <summary>
		/// When passed as HintGrouping, 0 resolves to CEIP_CLIENT_TYPE_UNDEFINED.
		/// </summary>
		public const int CEIP_GROUPING_NO_HINT = 0;

		/// <summary>
		/// Text names, one for each CEIP_DOMAIN member, in the form the string Domain parameter of
		/// the CEIP methods takes.
		/// </summary>
		public const string CEIP_DOMAIN_UNDEFINED = "Undefined";
		public const string HDX_DOMAIN_MULTIMEDIA = "Multimedia";
		public const string HDX_DOMAIN_GRAPHICS = "Graphics";
		public const string HDX_DOMAIN_INTEGRATION = "Integration";
		public const string HDX_DOMAIN_PRINTING = "Printing";
		public const string HDX_DOMAIN_IO = "Io";
		public const string HDX_DOMAIN_HOSTCORE = "Hostcore";
	}
}
