using System;

namespace Obrotro.Utils.Diagnostics
{
    /// <summary>
    /// The instance forms of FunctionTrace.Log(format, args) and FunctionTrace.Except(ex). They cannot be
    /// instance methods beside the static forms of the same signature; called on an instance, the compiler
    /// drops the static candidates and picks these.
    /// </summary>
    public static class FunctionTraceExtensions
    {
        /// <summary>
        /// Logs at the level the function was entered with.
        /// </summary>
        public static void Log(this FunctionTrace trace, string format, params object[] args)
        {
            trace.Write(trace.Level, "   ", format, args);
        }

        public static void Except(this FunctionTrace trace, Exception ex)
        {
            trace.ExceptInstance(ex);
        }
    }
}
