/*
 * Writes indented function entry, inside and exit lines to System.Diagnostics.Trace, filtered
 * against one process-wide maximum level. Enter builds an instance holding the caller's name and
 * level and writes the entry line. The instance's Log, Debug and Except calls write inside lines,
 * and Exit or Dispose writes the exit line once. All output goes through Write, which checks
 * IsEnabled, then Format, which turns bad format strings into readable text. Emit then passes the
 * level name as the trace category, so FileTraceListener can filter on it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace Obrotro.Utils.Diagnostics
{
    /// <summary>
    /// Function entry/exit tracing. Messages go through System.Diagnostics.Trace with the level name as
    /// category, and only when their level is within MaxLevel (Override is always written).
    /// The instance forms of Log(format, args) and Except(ex) are in FunctionTraceExtensions, because
    /// the static forms that Service.Main calls have the same signatures.
    /// </summary>
    public sealed class FunctionTrace : IDisposable
    {
        private static readonly string[] LevelNames =
        {
            "Override", "Alert", "Error", "Warning", "Important", "Info",
            "Detailed", "Debug", "Trace", "Verbose", "VeryVerbose"
        };

        /// <summary>
        /// Kept as an int so that Volatile.Read and Volatile.Write can be used. The default of
        /// Error means only Override, Alert and Error lines are written until MaxLevel is raised.
        /// </summary>
        private static int _maxLevel = (int)FunctionTraceLevel.Error;

        private readonly string _function;
        private readonly FunctionTraceLevel _level;
        /// <summary>
        /// Stays 0 until the first Exit or Dispose. Interlocked.Exchange lets only one caller write
        /// the exit line, even when two threads race.
        /// </summary>
        private int _exited;

        private FunctionTrace(MethodBase method, FunctionTraceLevel level)
        {
            // This name starts every line: "Type.Method", only the method name when there is no
            // declaring type, or "?" for a null method.
            _function = method == null
                ? "?"
                : (method.DeclaringType != null ? method.DeclaringType.Name + "." : string.Empty) + method.Name;
            _level = level;
        }

        public static FunctionTraceLevel MaxLevel
        {
            get { return (FunctionTraceLevel)Volatile.Read(ref _maxLevel); }
            set { Volatile.Write(ref _maxLevel, (int)value); }
        }

        internal FunctionTraceLevel Level
        {
            get { return _level; }
        }

        public static FunctionTrace Enter(MethodBase method)
        {
            return Enter(method, FunctionTraceLevel.Verbose);
        }

        public static FunctionTrace Enter(MethodBase method, FunctionTraceLevel level)
        {
            FunctionTrace trace = new FunctionTrace(method, level);
            trace.Write(level, "-> ", null, null);
            return trace;
        }

        public static FunctionTrace Enter(MethodBase method, FunctionTraceLevel level, string format, params object[] args)
        {
            FunctionTrace trace = new FunctionTrace(method, level);
            trace.Write(level, "-> ", format, args);
            return trace;
        }

        /// <summary>
        /// Logs outside any function trace (the process entry point uses it).
        /// </summary>
        public static void Log(string format, params object[] args)
        {
            if (IsEnabled(FunctionTraceLevel.Info))
            {
                Emit(FunctionTraceLevel.Info, Format(format, args));
            }
        }

        public static void Except(Exception ex)
        {
            if (IsEnabled(FunctionTraceLevel.Error))
            {
                Emit(FunctionTraceLevel.Error, "Exception: " + ex);
            }
        }

        public static bool IsEnabled(FunctionTraceLevel level)
        {
            // Compares the level as an int with the current maximum. For example, with MaxLevel
            // Info (5), Important (4) is written and Detailed (6) is dropped.
            return level == FunctionTraceLevel.Override || (int)level <= Volatile.Read(ref _maxLevel);
        }

        public void Log(FunctionTraceLevel level, string format, params object[] args)
        {
            Write(level, "   ", format, args);
        }

        public void Debug(FunctionTraceLevel level, string format, params object[] args)
        {
            Write(level, "   ", format, args);
        }

        internal void ExceptInstance(Exception ex)
        {
            Write(FunctionTraceLevel.Error, "   ", "Exception: {0}", new object[] { ex });
        }

        /// <summary>
        /// Leaves the function. Only the first call (Exit or Dispose) writes.
        /// </summary>
        public void Exit()
        {
            if (Interlocked.Exchange(ref _exited, 1) == 0)
            {
                Write(_level, "<- ", null, null);
            }
        }

        public void Exit(string format, params object[] args)
        {
            if (Interlocked.Exchange(ref _exited, 1) == 0)
            {
                Write(_level, "<- ", format, args);
            }
        }

        public void Dispose()
        {
            Exit();
        }

        internal void Write(FunctionTraceLevel level, string prefix, string format, object[] args)
        {
            if (!IsEnabled(level))
            {
                return;
            }

            // Lines read "-> Type.Method args" on entry, "   Type.Method text" inside and "<-
            // Type.Method" on exit. The exit line uses the level given to Enter.
            string text = prefix + _function;
            if (format != null)
            {
                text += " " + Format(format, args);
            }
            Emit(level, text);
        }

        private static string Format(string format, object[] args)
        {
            if (format == null)
            {
                return string.Empty;
            }
            // With no arguments the format is returned unchanged, so braces in a plain message
            // cannot cause a FormatException.
            if (args == null || args.Length == 0)
            {
                return format;
            }
            try
            {
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                // When the format does not match its arguments, the message is still written: the
                // raw format, followed by the arguments in brackets.
                return format + " [" + string.Join(", ", args) + "]";
            }
        }

        private static void Emit(FunctionTraceLevel level, string text)
        {
            int index = (int)level;
            // The category is the level's name, so FileTraceListener can parse it back. Aliases
            // share values, so Exception (2) is written as "Error". A value outside the table
            // falls back to ToString. Each line is also prefixed with the managed thread id.
            string category = index >= 0 && index < LevelNames.Length ? LevelNames[index] : level.ToString();
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "[{0}] {1}", Thread.CurrentThread.ManagedThreadId, text), category);
        }
    }
}
