using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive.Concurrency;

namespace Obvilin.ClientCommon
{
    /// <summary>
    /// Second version of wLog; which don't depend on System.Windows for easier re-use
    /// </summary>
    internal static class wLog2
    {
        #region Log sub-routines

        /// <summary>
        /// The Subject messages are put onto before being handled.
        /// </summary>
        static Subject<wLogQueueItem> _logSubject;

        /// <summary>
        /// Entries are grouped every 3 seconds or at 250 items, whichever comes first, so one file
        /// write covers a whole batch.
        /// </summary>
        private static void SetUpBlocks()
        {
            _logSubject = new Subject<wLogQueueItem>();

            // Buffer also emits empty lists on each quiet interval; LogInBatch skips those. The
            // subject is completed on cancellation, which writes the last batch.
            _logSubject.Buffer(_logInterval, logLinesMaxInBatch).Subscribe(LogInBatch);
        }

        private static void LogInBatch(IList<wLogQueueItem> entries)
        {
            if (entries == null || entries.Any() == false)
            {
                return;
            }

            var streamWriter = GetCurrentStreamWriter();

            // One stamp for the whole batch shows how long entries waited in the buffer.
            var dumpDate = DateTime.Now;

            // Flush callbacks are collected and run only after the entries of this batch have been
            // written and flushed.
            var bubbles = ImmutableList<Action>.Empty;

            foreach (var entry in entries)
            {
                if (entry.Entry != null)
                {
                    // Fields are joined with ";", so text containing ";" adds extra columns to the
                    // line.
                    streamWriter.WriteLine(
                        string.Join(";", entry.Entry.Value.Timestamp, entry.Entry.Value.Severity, entry.Entry.Value.ClassName,
                        entry.Entry.Value.Method, entry.Entry.Value.LineNumber, entry.Entry.Value.LogText, "logged at " + dumpDate.ToString("HH:mm:ss.fff")));
                }
                else
                {
                    bubbles = bubbles.Add(entry.Bubble);
                }
            }

            streamWriter.Flush();

            if (!bubbles.IsEmpty)
            {
                // The callbacks complete FlushAsync tasks; running them on another task keeps
                // awaiting code off the logging thread.
                Task.Factory.StartNew(() =>
                {
                    foreach (var b in bubbles)
                    {
                        b();
                    }
                });
            }
        }


        private static CancellationToken _cancellationToken = CancellationToken.None;

        /// <summary>
        /// Internal - only to be used in Unit tests. Deletes old log files.
        /// </summary>
        /// <param name="numberDays"></param>
        internal static void DeleteOldLogFiles(int numberDays)
        {
            if (_logFolderPath == null)
            {
                return;
            }

            if (!Directory.Exists(_logFolderPath))
            {
                return;
            }

            var dateMin = DateTime.Today.AddDays(-numberDays);

            // Matches the same prefix_log_ pattern GetFileName builds, so only this logger's files
            // are removed.
            foreach (var longPath in Directory.GetFiles(_logFolderPath, "*.txt")
                .Where(x => Path.GetFileName(x).StartsWith((_filenamePrefix == "" ? "" : _filenamePrefix + "_") + "log_")))
            {
                if (_logFolderPath == null)
                {
                    return;
                }

                try
                {
                    // Age is taken from the file creation time, not the date in its name; with
                    // numberDays 7, files created before today minus 7 days are deleted.
                    if (File.GetCreationTime(longPath).Date < dateMin)
                        File.Delete(longPath);
                }
                catch
                {
                }
            }
        }

        static readonly TimeSpan _logInterval = TimeSpan.FromSeconds(3);

        /// <summary>
        /// A negative one millisecond span is the Timeout.Infinite value for timers, meaning no
        /// repeat.
        /// </summary>
        static readonly TimeSpan _noRepeat = TimeSpan.FromMilliseconds(-1);

        static HashSet<string> _specialLogSections = new HashSet<string>();

        #endregion

        static int _threshold;

        public static int Threshold { get { return _threshold; } }


        class WriterInfo : IDisposable
        {
            private readonly StreamWriter _streamWriter;
            private readonly DateTime _date;

            public DateTime Date { get { return _date; } }

            public WriterInfo(DateTime date, string filename)
            {
                _date = date;
                // Append continues today's file after a restart; ReadWrite and Delete sharing let
                // other processes read it and let old-file cleanup delete it while open.
                var fileStream = new FileStream(filename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                _streamWriter = new StreamWriter(fileStream);
            }

            public StreamWriter StreamWriter
            {
                get { return _streamWriter; }
            }

            public void Dispose()
            {
                _streamWriter.Dispose();
            }
        }

        private static WriterInfo _currentWriterInfo = null;

        private static StreamWriter GetCurrentStreamWriter()
        {
            var currentDate = DateTime.Today;

            // A new file is opened when the day changes, so each date gets its own file.
            if (_currentWriterInfo == null || _currentWriterInfo.Date != currentDate)
            {
                if (_currentWriterInfo != null)
                {
                    _currentWriterInfo.Dispose();
                    _currentWriterInfo = null;
                }

                var filename = GetFileName(currentDate);
                _currentWriterInfo = new WriterInfo(currentDate, filename);
            }

            return _currentWriterInfo.StreamWriter;
        }

        private static string GetFileName(DateTime today)
        {
            // With prefix "app" and a date of 2 March the name is app_log_2024-03-02.txt style; an
            // empty prefix drops the underscore.
            var fileName = (_filenamePrefix == "" ? "" : _filenamePrefix + "_") + "log_" + today.ToString("yyyy-MM-dd") + ".txt";

            if (_logFolderPath == null)
            {
                return fileName;
            }

            return Path.Combine(_logFolderPath, fileName);
        }

        /// <summary>
        /// Runs the action only when wLog has been started.
        /// </summary>
        /// <param name="act"></param>
        public static void WhenLogging(Action act)
        {
            if (!_started)
            {
                // Don't log at all when !_started
                return;
            }
            act();
        }

        /// <summary>
        /// True if wLog has been started, false otherwise.
        /// </summary>
        public static bool IsStarted { get { return _started; } }

        public static string LogFolderPath { get { return _logFolderPath; } }

        static bool _started = false;

        static string _logFolderPath = null;

        static string _filenamePrefix = null;

        const bool _rememberBeforeStartEntries = false;

        static List<wLogQueueItem> _beforeStartEntries = new List<wLogQueueItem>();

        #region Internal initiation

        /// <summary>
        /// Should be called by the Startup-method of every application and timer etc.
        /// </summary>
        /// <param name="cancellationToken">Token from the appliction - wLog will cancel during shutdown</param>
        /// <param name="logFolderPath">Path to log-folder (will be created is not exists already)</param>
        /// <param name="filenamePrefix">Prefix before "log_"</param>
        /// <param name="productNameForFallback">If logFolder is not writable, then A subdirectory of this product name will be created in LocalAppData.</param>
        public static void StartwLog(CancellationToken cancellationToken, string logFolderPath, string filenamePrefix = "", string productNameForFallback = null)
        {
            if (logFolderPath == null)
            {
                throw new ArgumentNullException("logFolderPath");
            }
            // Starting twice would subscribe a second batch writer; cancelling the token resets
            // _started first.
            if (_started)
            {
                // wLog is already started.
                throw new InvalidOperationException("Cancel the existing wLog before starting wLog again");
            }

            _cancellationToken = cancellationToken;

            var workingLogFolderPath = ResolveCreateFolderPath(logFolderPath, productNameForFallback);
            if (workingLogFolderPath == null)
            {
                throw new InvalidOperationException();
            }

            _logFolderPath = workingLogFolderPath;
            _filenamePrefix = filenamePrefix ?? "";

            // On cancellation logging stops, the entries still buffered are written (Buffer does
            // it under the lock its timed batches take), then the writer is closed; Log calls then
            // return early.
            cancellationToken.Register(() =>
            {
                _started = false;
                _logSubject?.OnCompleted();

                if (_currentWriterInfo != null)
                {
                    _currentWriterInfo.Dispose();
                    _currentWriterInfo = null;
                }

                _logFolderPath = null;
            });

            // The subject must exist before _started is set, because Log reads _started and then
            // uses the subject.
            SetUpBlocks();

            _started = true;
        }

        /// <summary>
        /// Tests if logFolderPath (or fallback path in ApplicationData) is accessible and writable. Returns path from which to write logs.
        /// </summary>
        /// <param name="logFolderPath">path that log folder should be in.</param>
        /// <param name="productNameForFallback">If logFolder is not writable, then A subdirectory of this product name will be created in LocalAppData.</param>
        /// <returns>Path to write log entries in</returns>
        private static string ResolveCreateFolderPath(string logFolderPath, string productNameForFallback)
        {
            // A random probe name avoids clashing with an existing file or another process probing
            // at the same time.
            var writePath = Guid.NewGuid() + ".writeProbe.txt";

            string distinctivePath = null;
            string[] paths;

            if (!string.IsNullOrWhiteSpace(productNameForFallback))
            {
                distinctivePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), productNameForFallback);
                paths = new[] { logFolderPath, distinctivePath };
            }
            else
            {
                paths = new[] { logFolderPath };
            }

            // The given folder is tried first and the LocalAppData product folder only if that
            // fails; null is returned when neither is writable.
            foreach (var dir in paths)
            {
                try
                {
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    var probeFilePath = Path.Combine(dir, writePath);
                    // Up to five retries 0.1 seconds apart cover short locks; the final attempt
                    // throws and moves on to the next folder.
                    RetryIgnoringUnauthAndIOExceptions(() => File.WriteAllText(probeFilePath, "Testing log file writing"), 5, TimeSpan.FromSeconds(0.1));
                    RetryIgnoringUnauthAndIOExceptions(() => File.Delete(probeFilePath), 5, TimeSpan.FromSeconds(0.1));

                    return dir;
                }
                catch (UnauthorizedAccessException)
                {

                }
                catch (IOException)
                {

                }
            }

            return null;
        }

        /// <summary>
        /// Recurses with one less retry each time; with 5 there are five caught attempts and a
        /// sixth whose exception escapes.
        /// </summary>
        private static void RetryIgnoringUnauthAndIOExceptions(Action act, int remainingRetries, TimeSpan intraSleep)
        {
            if (remainingRetries > 0)
            {
                bool retry = false;
                try
                {
                    act();
                }
                catch (UnauthorizedAccessException)
                {
                    retry = true;
                }
                catch (IOException)
                {
                    retry = true;
                }

                if (retry)
                {
                    System.Threading.Thread.Sleep(intraSleep);
                    RetryIgnoringUnauthAndIOExceptions(act, remainingRetries - 1, intraSleep);
                }
            }
            else
            {
                // Exceptions here reach the caller, unlike the earlier attempts.
                act(); // Don't handle the last exception, just let it happen.
            }
        }

        /// <summary>
        /// Await this method if you want to make sure wLog has logged logged events.
        /// </summary>
        /// <returns></returns>
        public static Task FlushAsync()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            // The marker goes through the same buffer as entries, so the task completes only after
            // earlier entries are written.
            var bubbleItem = new wLogQueueItem(() => tcs.SetResult(true));
            if (!_started)
            {
                // When not started there is nothing to wait for, so the task completes at once on
                // another thread.
                Task.Factory.StartNew(() => bubbleItem.Bubble());
            }
            else
            {
                _logSubject.OnNext(bubbleItem);
            }

            return tcs.Task;

        }

        /// <summary>
        /// Changes the level of logging. Log-lines with a lower severity than the level (higher number = less details) are not logged.
        /// </summary>
        /// <param name="level"></param>
        public static void ChangeLogThreshold(int level)
        {
            // Logged before the change, so it is only written if severity 10 passes the old
            // threshold.
            Log("== Changing log level to " + level + " ==", 10);
            _threshold = level;
        }

        /// <summary>
        /// Checks if a "Special Log Section" is enabled.
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        public static bool SpecialLogSectionIsEnabled(string section)
        {
            return _specialLogSections.Contains(section);
        }

        /// <summary>
        /// Changes what "Special Log Sections" should be logged.
        /// </summary>
        /// <param name="sections"></param>
        public static void SetSpecialLogSections(IEnumerable<string> sections)
        {
            // A new set replaces the old one, so threads reading it meanwhile never see it change.
            var newSections = new HashSet<string>();

            foreach (var s in sections)
            {
                newSections.Add(s);
            }
            _specialLogSections = newSections;
        }

        public const string ExtremelyVerboseDebugSection = "xverbose";


        /// <summary>
        /// Runs the action if an entry with this severity and section would be logged.
        /// </summary>
        /// <param name="act">The action to run.</param>
        /// <param name="severity">There are currently these values: 0: debug, 10: info, 20: warn, 30: error</param>
        /// <param name="section">The section identifies a special list of log entries that can be activated when spotting a potential problem</param>
        public static void IfLogging(Action act, int severity = 0, string section = null)
        {
            // Unlike Log this does not check whether logging has started.
            if (severity < _threshold)
            {
                return;
            }

            if (section != null)
            {
                if (!_specialLogSections.Contains(section))
                {
                    return;
                }
            }

            act();
        }

        public static void Log(string logText, int severity = 0, string className = "", [CallerMemberName] string method = "", [CallerLineNumber] int lineNumber = 0)
        {
            if (!_started)
            {
                // Don't log at all when !_started
                return;
            }

            if (severity < _threshold)
            {
                return;
            }

            var logEntry = new wLogEntry()
            {
                ClassName = className,
                Method = method,
                Severity = severity,
                Timestamp = DateTime.Now.ToString("HH:mm:ss.fff"),
                LogText = logText,
                LineNumber = lineNumber
            };

            var qItem = new wLogQueueItem(logEntry);

            var logSubject = _logSubject;

            if (_started)
            {
                logSubject.OnNext(qItem);
            }
            else if(_rememberBeforeStartEntries)
            {
                _beforeStartEntries.Add(qItem);
            }
        }

        public static void Log(string logText, int severity = 0)
        {
            if (!_started)
            {
                // Don't log at all when !_started
                return;
            }

            if (severity < _threshold)
                return;

            // This is more slow than most approaches but works in all runtimes such as .NET 4.0 where the Framework is confused by async/await path and can miss out on CallerMemberNameAttribute
            var st = new StackFrame(1, true);
            var lineNumber = st.GetFileLineNumber();
            
            var method = st.GetMethod();
            var methodName = method?.Name;
            var className = method?.DeclaringType?.ToString();

            var logEntry = new wLogEntry()
            {
                ClassName = className,
                Method = methodName,
                Severity = severity,
                Timestamp = DateTime.Now.ToString("HH:mm:ss.fff"),
                LogText = logText,
                LineNumber = lineNumber
            };

            var qItem = new wLogQueueItem(logEntry);

            var logSubject = _logSubject;

            if (_started)
            {
                logSubject.OnNext(qItem);
            }
            else if (_rememberBeforeStartEntries)
            {
                _beforeStartEntries.Add(qItem);
            }
        }

        public static void LogIfSection(string section, string logText, int severity = 0, string className = "", [CallerMemberName] string method = "", [CallerLineNumber] int lineNumber = 0)
        {
            if (!_started)
            {
                // Don't log at all when !_started
                return;
            }

            if (section != null)
            {
                if (!_specialLogSections.Contains(section))
                {
                    return;
                }
            }

            if (severity < _threshold)
            {
                return;
            }

            var logEntry = new wLogEntry()
            {
                ClassName = className,
                Method = method,
                Severity = severity,
                Timestamp = DateTime.Now.ToString("HH:mm:ss.fff"),
                LogText = logText,
                LineNumber = lineNumber
            };

            var qItem = new wLogQueueItem(logEntry);

            var logSubject = _logSubject;

            // Reached only while started, because of the early return above.
            logSubject.OnNext(qItem);
        }

        /// <summary>
        /// Check if section is enabled - useful when assigning a string before calling LogIfSection.
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        public static bool IfSection(string section)
        {
            return (section != null) && _specialLogSections.Contains(section);
        }

        public static void LogIfSection(string section, string logText, int severity = 0)
        {
            if (!_started)
            {
                // Don't log at all when !_started
                return;
            }

            if (section != null)
            {
                if (!_specialLogSections.Contains(section))
                {
                    return;
                }
            }

            if (severity < _threshold)
            {
                return;
            }

            // This is more slow than most approaches but works in all runtimes such as .NET 4.0 where the Framework is confused by async/await path and can miss out on CallerMemberNameAttribute
            var st = new StackFrame(1, true);
            var lineNumber = st.GetFileLineNumber();
            
            var method = st.GetMethod();
            var methodName = method?.Name;
            var className = method?.DeclaringType?.ToString();

            var logEntry = new wLogEntry()
            {
                ClassName = className,
                Method = methodName,
                Severity = severity,
                Timestamp = DateTime.Now.ToString("HH:mm:ss.fff"),
                LogText = logText,
                LineNumber = lineNumber
            };

            var qItem = new wLogQueueItem(logEntry);

            var logSubject = _logSubject;

            logSubject.OnNext(qItem);
        }

        const int logLinesMaxInBatch = 250;

        struct wLogQueueItem
        {
            /// <summary>
            /// Nullable so a queue item is either a log entry or a flush callback; LogInBatch tells
            /// them apart by this being null.
            /// </summary>
            public wLogEntry? Entry;

            public Action Bubble;

            public wLogQueueItem(wLogEntry entry)
                : this()
            {
                Entry = entry;
            }

            public wLogQueueItem(Action bubble)
                : this()
            {
                Bubble = bubble;
            }
        }

        struct wLogEntry
        {
            public string ClassName;
            public string Method;
            public int Severity;
            public string LogText;
            public int LineNumber;
            public string Timestamp;
        }

        #endregion
    }
}
