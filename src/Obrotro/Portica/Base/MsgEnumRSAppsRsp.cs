/*
 * Returns the reverse seamless applications as an array of structs, each with nested file type
 * associations, plus a separate count.
 */
namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to ICA interface client: the reverse seamless applications of a session.
    /// </summary>
    public class MsgEnumRSAppsRsp : Message
    {
        public struct Fta
        {
            public string Extension;
            public string Description;
            public string Handler;
            public string MimeType;
            public string OpenArguments;
        }

        /// <summary>
        /// The Icon bytes and the nested Fta array each get their own length prefix from the
        /// serializer, apart from IconLength and FTAsLength, which travel as ordinary ints.
        /// </summary>
        public struct RSAppInfo
        {
            public string DisplayName;
            public string BrowserName;
            public string Description;
            public string CommandLineExecutable;
            public string CommandLineArguments;
            public string WorkingDirectory;
            public string StartMenuFolder;
            public int AddToStartMenu;
            public int AddToClientDesktop;
            public int UserArbitraryParameters;
            public int IconLength;
            public byte[] Icon;
            public int FTAsLength;
            public Fta[] FTAs;
        }

        public MsgEnumRSAppsRsp(RSAppInfo[] apps, int count)
            : base(PFCMSG.PFCMSG_COM_ENUM_RSAPPS_RSP)
        {
            Apps = apps;
            // Count is sent as its own int, apart from the length written for Apps; a null Apps
            // array arrives as null.
            Count = count;
        }

        public RSAppInfo[] Apps { get; set; }
        public int Count { get; set; }
    }
}
