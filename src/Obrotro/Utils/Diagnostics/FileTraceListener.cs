/*
 * Writes trace output to a file opened for appending, and filters categorized messages by level
 * through Accepts. Write and WriteLine with a category check the category first, then take the
 * lock and write. WriteLine(message) goes through the categorized form with a null category, so it
 * is timestamped and never filtered. Close disposes the writer and sets it to null, after which
 * every write and Flush does nothing. Dispose(true) calls Close.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Obrotro.Utils.Diagnostics
{
    /// <summary>
    /// Appends trace messages to a file. A message whose category names a FunctionTraceLevel is written only when
    /// that level is less than or equal to the listener's level; other messages are always written.
    /// </summary>
    public class FileTraceListener : TraceListener
    {
        private readonly object _lock = new object();
        private readonly uint _level;
        private StreamWriter _writer;

        public FileTraceListener(string path, uint level)
            : base("FileTraceListener")
        {
            _level = level;
            // Append creates the file or starts at its end, and FileShare.ReadWrite lets other
            // handles read and write the file while this one is open.
            _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
        }

        public override bool IsThreadSafe
        {
            get { return true; }
        }

        public override void Write(string message)
        {
            lock (_lock)
            {
                if (_writer != null)
                {
                    _writer.Write(message);
                }
            }
        }

        public override void WriteLine(string message)
        {
            WriteLine(message, null);
        }

        public override void Write(string message, string category)
        {
            if (Accepts(category))
            {
                // Unlike WriteLine, this form adds no timestamp and no newline, only the
                // "category: " prefix.
                Write(category == null ? message : category + ": " + message);
            }
        }

        public override void WriteLine(string message, string category)
        {
            if (!Accepts(category))
            {
                return;
            }
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}",
                DateTime.Now, category == null ? string.Empty : category + ": ", message);
            lock (_lock)
            {
                if (_writer != null)
                {
                    _writer.WriteLine(line);
                }
            }
        }

        public override void Flush()
        {
            lock (_lock)
            {
                if (_writer != null)
                {
                    _writer.Flush();
                }
            }
        }

        public override void Close()
        {
            lock (_lock)
            {
                if (_writer != null)
                {
                    _writer.Dispose();
                    _writer = null;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        private bool Accepts(string category)
        {
            FunctionTraceLevel level;
            // A null category, a name that is not a FunctionTraceLevel, or a number outside the
            // defined values counts as uncategorized and passes. Enum.TryParse also accepts
            // numeric strings: "5" parses to Info and is filtered, while "42" parses but fails
            // IsDefined, so it is written.
            if (category == null || !Enum.TryParse(category, false, out level) || !Enum.IsDefined(typeof(FunctionTraceLevel), level))
            {
                return true;
            }
            // Example: with _level 5, category "Debug" (7) is dropped and "Warning" (3) is
            // written.
            return level == FunctionTraceLevel.Override || (uint)level <= _level;
        }
    }
}
