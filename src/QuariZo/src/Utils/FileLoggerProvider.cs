/*
 * Sends log output to a single text file. The provider owns the path and one lock object; each
 * logger it creates formats a line and hands it to Append, which writes and then size-checks the
 * file under that lock, so lines from different loggers never interleave. File errors are
 * swallowed at every step, so a missing directory or a locked file drops lines rather than
 * throwing into callers.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace QuariZo.src.Utils
{
    /// <summary>
    /// Minimal ILoggerProvider that writes plain text lines to a file.
    /// Thread-safe append; trims when the file exceeds a size cap.
    /// </summary>
    public sealed class FileLoggerProvider : ILoggerProvider
    {
        private readonly string _path;
        /// <summary>
        /// Shared by every logger this provider creates; both the append and the trim run inside
        /// it.
        /// </summary>
        private readonly object _gate = new();

        /// <summary>
        /// Directory creation is attempted once here; if it fails, later appends fail inside
        /// Append's catch and those lines are dropped.
        /// </summary>
        public FileLoggerProvider(string path)
        {
            _path = path;
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Each call returns a new logger, but all of them share this provider's path and lock.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

        internal void Append(string line)
        {
            lock (_gate)
            {
                try
                {
                    File.AppendAllText(_path, line + Environment.NewLine, Encoding.UTF8);
                    // Runs after every append, so the file is brought back under the limit right
                    // after the write that passes it.
                    TrimIfNeeded();
                }
                catch { /* never let logging crash the service */ }
            }
        }

        // Simple size-based rotation: if > 2 MB, drop the oldest half.
        private void TrimIfNeeded()
        {
            try
            {
                var fi = new FileInfo(_path);
                // The limit is 2,097,152 bytes; at or below it nothing is read.
                if (!fi.Exists || fi.Length <= 2 * 1024 * 1024) return;
                var lines = File.ReadAllLines(_path);
                var kept = new List<string>(lines);
                // Removes the first Count/2 lines, e.g. 10,001 lines become the last 5,001; the
                // whole file is read into memory to do this.
                kept.RemoveRange(0, kept.Count / 2);
                File.WriteAllLines(_path, kept, Encoding.UTF8);
            }
            catch { }
        }

        public void Dispose() { }

        // ---------------- ILogger ----------------
        private sealed class FileLogger : ILogger
        {
            private readonly FileLoggerProvider _provider;
            private readonly string _category;

            /// <summary>
            /// Keeps only the text after the last dot: "QuariZo.src.Utils.Foo" becomes "Foo".
            /// </summary>
            public FileLogger(FileLoggerProvider provider, string category)
            {
                _provider = provider;
                // Short category name (strip namespace).
                _category = category.Contains('.')
                    ? category.Substring(category.LastIndexOf('.') + 1)
                    : category;
            }

            public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
            /// <summary>
            /// Trace and Debug are dropped; Information and above are written.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
                                    Exception exception, Func<TState, Exception, string> formatter)
            {
                if (!IsEnabled(logLevel)) return;
                var msg = formatter(state, exception);
                // Skips lines with no message text unless there is an exception to record.
                if (string.IsNullOrEmpty(msg) && exception == null) return;

                var ts = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff'Z'");
                var level = logLevel switch
                {
                    LogLevel.Information => "INFO",
                    LogLevel.Warning     => "WARN",
                    LogLevel.Error       => "ERROR",
                    LogLevel.Critical    => "CRIT",
                    _                    => logLevel.ToString().ToUpperInvariant()
                };
                // Produces "[timestamp] [WARN] [Category] message"; the timestamp is UTC with
                // milliseconds.
                var line = $"[{ts}] [{level}] [{_category}] {msg}";
                // The exception's ToString, including its stack trace, goes on the same line after
                // " | ".
                if (exception != null) line += " | " + exception;
                _provider.Append(line);
            }
        }
    }
}
