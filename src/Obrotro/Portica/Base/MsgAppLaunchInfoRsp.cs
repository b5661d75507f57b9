/*
 * Carries one application's launch details as a single struct field. The message has no
 * parameterless constructor, so on receipt it is built by cloning a registered prototype.
 */
namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to ICA interface client: the launch details of a published application.
    /// </summary>
    public class MsgAppLaunchInfoRsp : Message
    {
        /// <summary>
        /// Fields go on the wire in name order, AudioRequired first and WorkingDirectory last, not
        /// in declaration order.
        /// </summary>
        public struct AppDetails
        {
            public string DisplayName;
            public string ConfiguredFTAs;
            public string CommandLineExecutable;
            public string CommandLineArguments;
            public string WorkingDirectory;
            public string CpuPriorityLevel;
            public int AudioRequired;
            public int WaitForPrinterCreation;
            public long Encryption;
        }

        public MsgAppLaunchInfoRsp(AppDetails details)
            : base(PFCMSG.PFCMSG_COM_GET_APPLAUNCHINFO_RSP)
        {
            Details = details;
        }

        public AppDetails Details { get; set; }
    }
}
