namespace Obrotro.Utils.Diagnostics
{
    /// <summary>
    /// Trace levels, from the most important (Override, always written) to the most verbose.
    /// A message is written when its level is less than or equal to FunctionTrace.MaxLevel.
    /// Several names share one value: the files were written against different spellings.
    /// </summary>
    public enum FunctionTraceLevel
    {
        Override = 0,
        Alert = 1,

        Error = 2,
        TRACE_ERROR = Error,
        Exception = Error,

        Warning = 3,

        Important = 4,
        High = Important,

        Info = 5,
        Information = Info,
        TRACE_INFO = Info,
        Normal = Info,
        Medium = Info,
        Detail = Info,

        Detailed = 6,

        Debug = 7,
        Performance = Debug,
        ApiIo = Debug,

        Trace = 8,
        Token = Trace,

        Verbose = 9,
        VERBOSE = Verbose,
        Vb = Verbose,

        VeryVerbose = 10,
        DeepFunctionTrace = VeryVerbose,
    }
}
