using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Seltalia.Util.Text;

namespace Seltalia.Util.LogSystem
{
    /// <summary>
    /// A class for all kinds of logging.
    ///
    /// This class maintains a global log with global log output writers and an
    /// individual ThreadLog for each thread that logs messages.
    ///
    /// The first time a thread uses a ThreadLog the method ThreadLog creates an anonymous
    /// ringbuffer linked through another anonymous InternalThreadLog instance and returns
    /// it's ThreadLog object. Then it "assigns" the "thread with its ringbuffer" to itself,
    /// that is, it saves the reference to the ringbuffer in a list and whenever another thread
    /// wants to create the thread log the class first checks this list and sees if a
    /// ringbuffer was already assigned to this thread.
    /// 
    /// Common use cases:
    ///
    /// * Add a log output writer:
    ///   Logging.AddOutWriter(name, textWriter, logLevel);
    ///
    /// * Add output to the console:
    ///   Logging.AddConsoleOutWriter();
    ///
    /// * Log at the debug level:
    ///   Logging.Debug(message);
    ///   Logging.Debug(message, param1);
    ///   Logging.Debug(message, param1, param2);
    ///   Logging.Debug(message, param1, param2, param3);
    ///   Logging.Debug(message, param1, param2, param3, param4);
    ///   Logging.Debug(message, paramArray);
    ///
    /// * Log at the info level:
    ///   Logging.Info(message);
    ///   Logging.Info(message, param1);
    ///   Logging.Info(message, param1, param2);
    ///   Logging.Info(message, param1, param2, param3);
    ///   Logging.Info(message, param1, param2, param3, param4);
    ///   Logging.Info(message, paramArray);
    ///
    /// * Log at the warn level:
    ///   Logging.Warn(message);
    ///   Logging.Warn(message, param1);
    ///   Logging.Warn(message, param1, param2);
    ///   Logging.Warn(message, param1, param2, param3);
    ///   Logging.Warn(message, param1, param2, param3, param4);
    ///   Logging.Warn(message, paramArray);
    ///
    /// * Log at the error level:
    ///   Logging.Error(message);
    ///   Logging.Error(message, param1);
    ///   Logging.Error(message, param1, param2);
    ///   Logging.Error(message, param1, param2, param3);
    ///   Logging.Error(message, param1, param2, param3, param4);
    ///   Logging.Error(message, paramArray);
    ///   
    /// * Check assertions:
    ///   Logging.Assert(0 <= index);
    ///   Logging.Assert(0 <= index, "index must not be negative");
    ///   Logging.Assert(0 <= index, "index must not be negative; index = ", index);
    ///
    /// * Log a stack trace:
    ///   Logging.LogStack();
    /// </summary>
    public static class Logging
    {
        /// <summary>
        /// FILETIME values count 100-nanosecond units, so 1 ms is 10,000 ticks and 1 hour is
        /// 36,000,000,000 ticks. Every timestamp in this class is in these units.
        /// </summary>
        private const long TicksPerMillisecond = 10000L;
        private const long TicksPerSecond = 10000000L;
        private const long TicksPerMinute = 600000000L;
        private const long TicksPerHour = 36000000000L;

        /// <summary>
        /// The line break characters
        /// </summary>
        private static readonly char[] LINEBREAKS = new char[] {'\r', '\n'};

        /// <summary>
        /// All available global log output handlers.
        /// </summary>
        private static List<LogOutput> logOutputs = new List<LogOutput>();

        /// <summary>
        /// All available per-thread log object.
        /// </summary>
        private static List<InternalThreadLog> internalThreadLogs = new List<InternalThreadLog>();

        /// <summary>
        /// A reference to the per-thread internal ringbuffer log (which is a static field).
        /// </summary>
        [ThreadStatic]
        private static ThreadLog threadLog;

        /// <summary>
        /// The global synchronization object.
        /// It is locked against each log output call (from Flush())
        /// and against instance creations, respectively (static ThreadLog ThreadLog).
        /// </summary>
        private static object mutex = new object();

        /// <summary>
        /// The number of log-entries a ringbuffer holds for a thread.
        /// </summary>
        public const int LOG_THREAD_RINGBUFFER_SIZE = 300;

        /// <summary>
        /// The default log level for a global log output writer.
        /// </summary>
        public const LogLevel DEFAULT_LOG_LEVEL = LogLevel.Warn;

        /// <summary>
        /// Whether to flush the log after each write operation by a logging thread.
        /// </summary>
        private static bool autoFlush = false;

        /// <summary>
        /// The filter regex. Messages are only logged (written to the console) if the
        /// message matches this regex.
        /// </summary>
        public static Regex Filter { get; set; }

        /// <summary>
        /// Add the standard console out stream to the list of global log output writers
        /// (that is, Console.Out).
        ///
        /// This action writes the log output to the current command window or shell,
        /// so that the log output can be displayed there.
        /// </summary>
        public static void AddConsoleOutWriter()
        {
            // The encoding is set before Console.Out is registered, so the writer stored below
            // writes UTF-8.
            Console.OutputEncoding = Encoding.UTF8;
            AddOutWriter("console", Console.Out, LogLevel.Debug);
            // Console output turns on flushing after every entry for the whole logger, not just
            // for the console.
            AutoFlush = true;
        }

        /// <summary>
        /// Add a new log output writer.
        /// </summary>
        public static void AddOutWriter(string name, TextWriter textWriter, LogLevel logLevel)
        {
            // Names are unique. A second writer with an existing name is silently ignored, and the
            // first registration stays in effect.
            lock (mutex)
            {
                foreach (LogOutput logOutput in logOutputs)
                {
                    if (logOutput.name == name) return;
                }
                logOutputs.Add(new LogOutput(name, textWriter, logLevel));
            }
        }

        /// <summary>
        /// Remove a log output writer.
        /// </summary>
        public static void RemoveOutWriter(string name)
        {
            // The warning below runs while the mutex is held. Monitor locks are reentrant, so a
            // Flush that it triggers on this thread does not deadlock.
            lock (mutex)
            {
                foreach (LogOutput logOutput in logOutputs)
                {
                    if (logOutput.name == name)
                    {
                        logOutputs.Remove(logOutput);
                        return;
                    }
                }
                Warn("Could not remove {0} from the list of log output writers, since it could not be found.", name);
            }
        }

        /// <summary>
        /// Get or set the flag whether to flush immediately, after each log-entry.
        ///
        /// Use only for debugging purposes.
        /// </summary>
        public static bool AutoFlush
        {
            get { return autoFlush; }
            set { autoFlush = value; }
        }

        /// <summary>
        /// This property returns the calling thread's ringbuffer log.
        /// When the calling thread does not have a thread log yet, one is created here, or taken over
        /// from a thread that has ended.
        ///
        /// Note: The log is linked to the calling thread only; therefore it gets lost when
        /// the thread ends.
        /// </summary>
        public static ThreadLog ThreadLog
        {
            get
            {
                // shortcut for log calls >= 2.
                if (threadLog != null) return threadLog;

                // The thread-static field is empty on a thread's first call. The shared list is
                // searched and extended only under the mutex, so two threads never register at the
                // same time.
                lock (mutex)
                {
                    int count = internalThreadLogs.Count;
                    for (int i = 0; i < count; i++)
                    {
                        InternalThreadLog internalThreadLog = internalThreadLogs[i];
                        if (internalThreadLog.IsCurrentThread)
                        {
                            return internalThreadLog.ThreadLog;
                        }
                        // The log of a thread that has ended is handed on once it is flushed, so the
                        // list grows only with the threads that log at the same time.
                        if (internalThreadLog.TakeOver())
                        {
                            threadLog = internalThreadLog.ThreadLog;
                            return threadLog;
                        }
                    }

                    // Create a new internal thread log for this thread ...
                    InternalThreadLog newInternalThreadLog =
                        new InternalThreadLog(Logging.LOG_THREAD_RINGBUFFER_SIZE);
                    // The counter is the position in creation order: 0 for the first thread log,
                    // 1 for the next, and so on. Flush prints it as the thread number.
                    newInternalThreadLog.counter = internalThreadLogs.Count;
                    internalThreadLogs.Add(newInternalThreadLog);

                    // ... and create a thread log object for it.
                    threadLog = newInternalThreadLog.ThreadLog;
                }
                return threadLog;
            }
        }

        /// <summary>
        /// Close the global log (and all threads' logs implicitly).
        /// </summary>
        public static void Close()
        {
            // Pending entries are flushed before the writers are closed, so nothing already
            // buffered is lost. Each failure is swallowed, so every writer still gets its close
            // attempt.
            lock (mutex)
            {
                try
                {
                    Flush();
                }
                catch (Exception)
                {
                    // just don't do anything
                }
                foreach (LogOutput logOutput in logOutputs)
                {
                    try
                    {
                        logOutput.outWriter.Close();
                        logOutput.outWriter.Dispose();
                    }
                    catch (Exception)
                    {
                        // just don't do anything
                    }
                }
                // After the list is cleared, later flushes still drain the ring buffers but write
                // to no output until a writer is added again.
                logOutputs.Clear();
            }
        }

        /// <summary>
        /// Iteratively process the thread logs ringbuffers that are assigned the oldest log entry,
        /// until no log-entry is younger than the last timestamp took at the entrance of the method.
        /// This way the log shows the correct sequence of log actions across thread boundaries.
        /// </summary>
        public static void Flush()
        {
            // Flush merges all ring buffers by timestamp. Each pass emits the single oldest
            // pending entry across all threads. The cutoff captured below stops entries written
            // during the flush from being emitted out of order.
            lock (mutex)
            {
                Timer.FILETIME fileTime;
                Timer.GetSystemTimeAsFileTime(out fileTime);
                // The two 32-bit FILETIME halves are combined into one 64-bit tick count. The same
                // formula stamps every entry in LogEntry.Set, so the values are comparable.
                ulong nowTicks = (((ulong) fileTime.dwHighDateTime) << 32) + (ulong) fileTime.dwLowDateTime;

                // find the maximum log level of the out writers (to save a lot of time when
                // discarding the unseen log-entries)
                LogLevel maxLogLevel = LogLevel.None;
                // A larger LogLevel value is treated as more verbose, because a writer accepts an
                // entry when writer level >= entry level. The maximum over all writers lets
                // entries nobody wants be skipped before any formatting.
                foreach (LogOutput logOutput in logOutputs)
                {
                    if (logOutput.logLevel > maxLogLevel)
                    {
                        maxLogLevel = logOutput.logLevel;
                    }
                }

                // find the maximum numbers of characters we need to represent a thread number
                int maxThreadNumberLength = 0;
                // This counts the digits of the highest thread number (Count - 1). With 12 thread
                // logs the highest number is 11, which gives 2 digits plus 1 for the space, so 3.
                // With a single thread log it is 0 and no column is reserved.
                for (int threadCount = internalThreadLogs.Count - 1; threadCount > 0; threadCount /= 10)
                {
                    maxThreadNumberLength++;
                }
                // one more character for a space
                if (maxThreadNumberLength > 0)
                {
                    maxThreadNumberLength++;
                }

                // allocate a StringBuilder for everything until the log message:
                // - "00:00:00.000" -> 12 chars
                // - maxThreadNumberLength
                // - ": WARNING > " -- longest tag -> 12 chars
                StringBuilder logLine =
                    new StringBuilder(12 + maxThreadNumberLength + 12);

                // we also use a StringBuilder for continued lines that are broken at line breaks
                // (to facilitate a unique seemless log entry).
                string continuingLinePrefix =
                    new StringBuilder(12 + maxThreadNumberLength + 12 + Environment.NewLine.Length)
                        .Append(Environment.NewLine).Append(' ', 12 + maxThreadNumberLength + 12).ToString();

                // To ensure that all threads' log entries are flushed in the chronological order,
                // we need a local copy of our threadLogs to safely remove entries that will never make their
                // way in the log output.
                List<InternalThreadLog> copyList = new List<InternalThreadLog>(internalThreadLogs);

                // get the thread log with the oldest log-entry.
                int count = copyList.Count - 1;
                // The loop ends once every thread log has been dropped from the copy, either
                // because it is empty or because its next entry is newer than the cutoff.
                while (count >= 0)
                {
                    // The minimum head timestamp selects the thread log that holds the oldest
                    // pending entry.
                    ulong? minAge = null; // the smallest age, null if there are no log entries at all
                    InternalThreadLog oldestThreadLog = null;

                    // remove empty threadLogs from the copyList
                    for (int i = count; i >= 0; i--)
                    {
                        InternalThreadLog internalThreadLog = copyList[i];
                        ulong? age = internalThreadLog.Age;
                        if (!age.HasValue)
                        {
                            copyList.RemoveAt(i);
                            count--;
                        }
                        else if (minAge == null || age.Value < minAge.Value)
                        {
                            minAge = age.Value; // copying the struct
                            oldestThreadLog = internalThreadLog;
                        }
                    }

                    if (oldestThreadLog != null)
                    {
                        // look at the head of this thread log's ring buffer
                        InternalThreadLog.LogEntry logEntry = oldestThreadLog.ringBuffer[oldestThreadLog.readIndex];
                        // A head entry stamped after the cutoff ends this thread log's output for
                        // this flush. Entries behind it are newer still and wait for a later
                        // flush.
                        if (oldestThreadLog.Empty || logEntry.ticks > nowTicks)
                        {
                            // discard all log entries after the first	
                            copyList.Remove(oldestThreadLog);
                            count--;
                        }
                        else
                        {
                            // The read index advances before the level filter, so skipped entries
                            // are consumed too and free their slot. The slot itself is cleared, as
                            // logEntry is a copy.
                            oldestThreadLog.ringBuffer[oldestThreadLog.readIndex].Clear();
                            oldestThreadLog.readIndex = (oldestThreadLog.readIndex + 1) % oldestThreadLog.ringBufferSize;

                            // filter entries no output writer wants to see
                            if (logEntry.level > maxLogLevel) continue;

                            logLine.Length = 0;

                            // format the prefix in the form of "00:00:00.000"
                            int t = (int) ((logEntry.ticks / (Logging.TicksPerHour)) % 24);
                            if (t < 10) logLine.Append('0');
                            logLine.Append(t).Append(':');

                            t = (int) ((logEntry.ticks / (Logging.TicksPerMinute)) % 60);
                            if (t < 10) logLine.Append('0');
                            logLine.Append(t).Append(':');

                            t = (int) ((logEntry.ticks / (Logging.TicksPerSecond)) % 60);
                            if (t < 10) logLine.Append('0');
                            logLine.Append(t).Append('.');

                            t = (int) ((logEntry.ticks / Logging.TicksPerMillisecond) % 1000);
                            // Milliseconds are zero-padded to three digits: 7 becomes "007" and 45
                            // becomes "045".
                            if (t < 100)
                            {
                                if (t >= 10)
                                {
                                    logLine.Append('0');
                                }
                                else
                                {
                                    logLine.Append("00");
                                }
                            }
                            logLine.Append(t);
                            // Write the thread number in fixed-space layout, if it is not the first emitting thread.
                            if (internalThreadLogs.Count > 1)
                            {
                                // Right-aligned within the reserved width: with width 3, thread 4
                                // prints as "  4".
                                string logThreadNumber = oldestThreadLog.counter.ToString();
                                logLine.Append(' ', maxThreadNumberLength - logThreadNumber.Length);
                                logLine.Append(logThreadNumber);
                            }
                            // Every tag is exactly 12 characters, so message text starts in the
                            // same column for every level.
                            switch (logEntry.level)
                            {
                                case LogLevel.Debug:
                                    logLine.Append(": debug   > ");
                                    break;
                                case LogLevel.Warn:
                                    logLine.Append(": WARNING > ");
                                    break;
                                case LogLevel.Error:
                                    logLine.Append(": *ERROR* > ");
                                    break;
                                default:
                                    logLine.Append(":         > ");
                                    break;
                            }

                            // format the log message
                            string text;
                            // string.Format is called only when parameters exist, even null ones. A
                            // message logged without parameters comes with an empty array and may
                            // contain literal braces.
                            if (logEntry.parameters == null || logEntry.parameters.Length == 0)
                            {
                                if (logEntry.parameters != null)
                                {
                                    text = logEntry.message;
                                }
                                else
                                {
                                    text = string.Format(logEntry.message, logEntry.param1, logEntry.param2,
                                                         logEntry.param3, logEntry.param4);
                                }
                            }
                            else
                            {
                                text = string.Format(logEntry.message, logEntry.parameters);
                            }

                            // Only multi-line text is split and rejoined. Single-line text is
                            // written unchanged.
                            if (text.IndexOfAny(LINEBREAKS) >= 0)
                            {
                                text = string.Join(continuingLinePrefix, TextUtil30.SplitAtLineBreaks(text));
                            }

                            // write log message to the logOutputs
                            foreach (LogOutput logOutput in logOutputs)
                            {
                                // The regex filter applies only to writers named "console" or
                                // "DevConsole". Every other writer gets all entries its level
                                // admits.
                                if (Filter != null)
                                {
                                    // Apply the regex filter to everything but file output
                                    if (logOutput.name == "console" || logOutput.name == "DevConsole")
                                    {
                                        if (!Filter.IsMatch(text ?? ""))
                                        {
                                            continue;
                                        }
                                    }
                                }

                                if (logOutput.logLevel >= logEntry.level)
                                {
                                    // The prefix and the text are written separately, with a
                                    // single line end after the text.
                                    logOutput.outWriter.Write(logLine.ToString());
                                    logOutput.outWriter.WriteLine(text);
                                }
                            }
                        }
                    }
                }

                // Flush streams
                foreach (LogOutput logOutput in logOutputs)
                {
                    try
                    {
                        // A writer disposed elsewhere must not abort flushing of the remaining
                        // writers.
                        logOutput.outWriter.Flush();
                    }
                    catch (ObjectDisposedException)
                    {
                        // The StreamWriter has been closed in the meantime, that's fine...
                    }
                }
            }
        }

        /// <summary>
        /// The implementation of logging method above ("Debug message").
        /// </summary>
        [Conditional("DEBUG")]
        [Conditional("LOGLEVEL_DEBUG")]
        public static void Debug(string message)
        {
            ThreadLog.Debug(message);
        }

        /// <summary>
        /// The implementation of logging method above ("Debug message param1").
        /// </summary>
        [Conditional("DEBUG")]
        [Conditional("LOGLEVEL_DEBUG")]
        public static void Debug(string message, object param1)
        {
            ThreadLog.Debug(message, param1);
        }

        /// <summary>
        /// The implementation of logging method above ("Debug message param1 param2").
        /// </summary>
        [Conditional("LOGLEVEL_DEBUG")]
        [Conditional("DEBUG")]
        public static void Debug(string message, object param1, object param2)
        {
            ThreadLog.Debug(message, param1, param2);
        }

        /// <summary>
        /// The implementation of logging method above ("Debug message param1 param2 param3").
        /// </summary>
        [Conditional("LOGLEVEL_DEBUG")]
        [Conditional("DEBUG")]
        public static void Debug(string message, object param1, object param2, object param3)
        {
            ThreadLog.Debug(message, param1, param2, param3);
        }

        /// <summary>
        /// The implementation of logging method above ("Debug message param1 param2 param3 param4").
        /// </summary>
        [Conditional("LOGLEVEL_DEBUG")]
        [Conditional("DEBUG")]
        public static void Debug(string message, object param1, object param2, object param3, object param4)
        {
            ThreadLog.Debug(message, param1, param2, param3, param4);
        }

        /// <summary>
        /// The implementation of logging method above ("Debug").
        /// </summary>
        [Conditional("DEBUG")]
        [Conditional("LOGLEVEL_DEBUG")]
        public static void Debug(string message, params object[] parameters)
        {
            ThreadLog.Debug(message, parameters);
        }

        /// <summary>
        /// The implementation of logging method above ("LogStack").
        /// </summary>
        [Conditional("DEBUG")]
        [Conditional("LOGLEVEL_DEBUG")]
        public static void LogStack()
        {
            StackTrace stackTrace = new StackTrace();
            ThreadLog.Debug(stackTrace.ToString());
        }

        /// <summary>
        /// The implementation of logging method above ("Info message").
        /// </summary>
        public static void Info(string message)
        {
            ThreadLog.Info(message);
        }

        /// <summary>
        /// The implementation of logging method above ("Info message param1").
        /// </summary>
        public static void Info(string message, object param1)
        {
            ThreadLog.Info(message, param1);
        }

        /// <summary>
        /// The implementation of logging method above ("Info message param1 param2").
        /// </summary>
        public static void Info(string message, object param1, object param2)
        {
            ThreadLog.Info(message, param1, param2);
        }

        /// <summary>
        /// The implementation of logging method above ("Info message param1 param2 param3").
        /// </summary>
        public static void Info(string message, object param1, object param2, object param3)
        {
            ThreadLog.Info(message, param1, param2, param3);
        }

        /// <summary>
        /// The implementation of logging method above ("Info message param1 param2 param3 param4").
        /// </summary>
        public static void Info(string message, object param1, object param2, object param3, object param4)
        {
            ThreadLog.Info(message, param1, param2, param3, param4);
        }

        /// <summary>
        /// The implementation of logging method above ("Info").
        /// </summary>
        public static void Info(string message, params object[] parameters)
        {
            ThreadLog.Info(message, parameters);
        }

        /// <summary>
        /// The implementation of logging method above ("Warn exception").
        /// </summary>
        public static void Warn(Exception exception)
        {
            ThreadLog.Warn("{0}", exception);
        }

        /// <summary>
        /// The implementation of logging method above ("Warn exception message").
        /// </summary>
        public static void Warn(Exception exception, string message)
        {
            ThreadLog.Warn("{0}: {1}", message, exception);
        }

        /// <summary>
        /// The implementation of logging method above ("Warn message").
        /// </summary>
        public static void Warn(string message)
        {
            ThreadLog.Warn(message);
        }

        /// <summary>
        /// The implementation of logging method above ("Warn message param1").
        /// </summary>
        public static void Warn(string message, object param1)
        {
            ThreadLog.Warn(message, param1);
        }

        /// <summary>
        /// The implementation of logging method above ("Warn message param1 param2").
        /// </summary>
        public static void Warn(string message, object param1, object param2)
        {
            ThreadLog.Warn(message, param1, param2);
        }

        /// <summary>
        /// The implementation of logging method above ("Warn message param1 param2 param3").
        /// </summary>
        public static void Warn(string message, object param1, object param2, object param3)
        {
            ThreadLog.Warn(message, param1, param2, param3);
        }

        /// <summary>
        /// The implementation of logging method above ("Warn message param1 param2 param3 param4").
        /// </summary>
        public static void Warn(string message, object param1, object param2, object param3, object param4)
        {
            ThreadLog.Warn(message, param1, param2, param3, param4);
        }

        /// <summary>
        /// The implementation of logging method above ("Warn").
        /// </summary>
        public static void Warn(string message, params object[] parameters)
        {
            ThreadLog.Warn(message, parameters);
        }

        /// <summary>
        /// The implementation of logging method above ("Error exception").
        /// </summary>
        public static void Error(Exception exception)
        {
            ThreadLog.Error("{0}", exception);
        }

        /// <summary>
        /// The implementation of logging method above ("Error exception message").
        /// </summary>
        public static void Error(Exception exception, string message)
        {
            ThreadLog.Error("{0}: {1}", message, exception);
        }

        /// <summary>
        /// The implementation of logging method above ("Error message").
        /// </summary>
        public static void Error(string message)
        {
            ThreadLog.Error(message);
        }

        /// <summary>
        /// The implementation of logging method above ("Error message param1").
        /// </summary>
        public static void Error(string message, object param1)
        {
            ThreadLog.Error(message, param1);
        }

        /// <summary>
        /// The implementation of logging method above ("Error message param1 param2").
        /// </summary>
        public static void Error(string message, object param1, object param2)
        {
            ThreadLog.Error(message, param1, param2);
        }

        /// <summary>
        /// The implementation of logging method above ("Error message param1 param2 param3").
        /// </summary>
        public static void Error(string message, object param1, object param2, object param3)
        {
            ThreadLog.Error(message, param1, param2, param3);
        }

        /// <summary>
        /// The implementation of logging method above ("Error message param1 param2 param3 param4").
        /// </summary>
        public static void Error(string message, object param1, object param2, object param3, object param4)
        {
            ThreadLog.Error(message, param1, param2, param3, param4);
        }

        /// <summary>
        /// The implementation of logging method above ("Error").
        /// </summary>
        public static void Error(string message, params object[] parameters)
        {
            ThreadLog.Error(message, parameters);
        }

        /// <summary>
        /// The implementation of logging method above ("Assert assertion").
        /// </summary>
        [Conditional("LOGASSERTIONS")]
        [Conditional("DEBUG")]
        [DebuggerHidden]
        public static void Assert(bool assertion)
        {
            if (!assertion)
            {
                Fail();
            }
        }

        /// <summary>
        /// The implementation of logging method above ("Assert assertion message").
        /// </summary>
        [Conditional("LOGASSERTIONS")]
        [Conditional("DEBUG")]
        [DebuggerHidden]
        public static void Assert(bool assertion, string message)
        {
            if (!assertion)
            {
                Fail(message);
            }
        }

        /// <summary>
        /// The implementation of logging method above ("Assert assertion message param1").
        /// </summary>
        [Conditional("LOGASSERTIONS")]
        [Conditional("DEBUG")]
        [DebuggerHidden]
        public static void Assert(bool assertion, string message, object param1)
        {
            if (!assertion)
            {
                Fail(message, param1);
            }
        }

        /// <summary>
        /// The implementation of logging method above ("Assert assertion message param1 param2").
        /// </summary>
        [Conditional("LOGASSERTIONS")]
        [Conditional("DEBUG")]
        [DebuggerHidden]
        public static void Assert(bool assertion, string message, object param1, object param2)
        {
            if (!assertion)
            {
                Fail(message, param1, param2);
            }
        }

        /// <summary>
        /// The implementation of logging method above ("Assert assertion message param1 param2 param3").
        /// </summary>
        [Conditional("LOGASSERTIONS")]
        [Conditional("DEBUG")]
        [DebuggerHidden]
        public static void Assert(bool assertion, string message, object param1, object param2, object param3)
        {
            if (!assertion)
            {
                Fail(message, param1, param2, param3);
            }
        }

        /// <summary>
        /// The implementation of logging method above ("Assert assertion message param1 param2 param3 param4").
        /// </summary>
        [Conditional("LOGASSERTIONS")]
        [Conditional("DEBUG")]
        [DebuggerHidden]
        public static void Assert(bool assertion, string message, object param1, object param2, object param3,
                                  object param4)
        {
            if (!assertion)
            {
                Fail(message, param1, param2, param3, param4);
            }
        }

        /// <summary>
        /// The implementation of logging method above ("Assert assertion message parameters").
        /// </summary>
        [Conditional("LOGASSERTIONS")]
        [Conditional("DEBUG")]
        [DebuggerHidden]
        public static void Assert(bool assertion, string message, params object[] parameters)
        {
            if (!assertion)
            {
                Fail(message, parameters);
            }
        }

        /// <summary>
        /// The implementation of logging method above ("Fail").
        /// </summary>
        [Conditional("LOGASSERTIONS")]
        [Conditional("DEBUG")]
        [DebuggerHidden]
        public static void Fail()
        {
            ThreadLog.Error("Assertion failed");
        }

        /// <summary>
        /// The implementation of logging method above ("Fail e").
        /// </summary>
        [Conditional("LOGASSERTIONS")]
        [Conditional("DEBUG")]
        [DebuggerHidden]
        public static void Fail(Exception e)
        {
            ThreadLog.Error("{0}", e);
        }

        /// <summary>
        /// The implementation of logging method above ("Fail message").
        /// </summary>
        [Conditional("LOGASSERTIONS")]
        [Conditional("DEBUG")]
        [DebuggerHidden]
        public static void Fail(string message)
        {
            ThreadLog.Error(message);
        }

        /// <summary>
        /// The implementation of logging method above ("Fail message").
        /// </summary>
        [Conditional("LOGASSERTIONS")]
        [Conditional("DEBUG")]
        [DebuggerHidden]
        public static void Fail(string message, object param1)
        {
            ThreadLog.Error(message, param1);
        }

        /// <summary>
        /// The implementation of logging method above ("Fail message").
        /// </summary>
        [Conditional("LOGASSERTIONS")]
        [Conditional("DEBUG")]
        [DebuggerHidden]
        public static void Fail(string message, object param1, object param2)
        {
            ThreadLog.Error(message, param1, param2);
        }

        /// <summary>
        /// The implementation of logging method above ("Fail message").
        /// </summary>
        [Conditional("LOGASSERTIONS")]
        [Conditional("DEBUG")]
        [DebuggerHidden]
        public static void Fail(string message, object param1, object param2, object param3)
        {
            ThreadLog.Error(message, param1, param2, param3);
        }

        /// <summary>
        /// The implementation of logging method above ("Fail message").
        /// </summary>
        [Conditional("LOGASSERTIONS")]
        [Conditional("DEBUG")]
        [DebuggerHidden]
        public static void Fail(string message, object param1, object param2, object param3, object param4)
        {
            ThreadLog.Error(message, param1, param2, param3, param4);
        }

        /// <summary>
        /// The implementation of logging method above ("Fail message").
        /// </summary>
        [Conditional("LOGASSERTIONS")]
        [Conditional("DEBUG")]
        [DebuggerHidden]
        public static void Fail(string message, params object[] parameters)
        {
            ThreadLog.Error(message, parameters);
        }

        /// <summary>
        /// Internal helper class encapsulating a TextWriter with its log level.
        /// </summary>
        private struct LogOutput
        {
            internal string name;
            internal LogLevel logLevel;
            internal TextWriter outWriter;

            internal LogOutput(string name, TextWriter outWriter, LogLevel logLevel)
            {
                this.name = name;
                this.outWriter = outWriter;
                this.logLevel = logLevel;
            }
        }

        // internal class representing one thread's ring buffer log
        // (that is saved thread-statically with the public ThreadLog class)
        internal class InternalThreadLog
        {
            /// <summary>
            /// Each ring buffer belongs to the thread that created it. Only that thread writes into
            /// it, while Flush reads it under the global mutex.
            /// </summary>
            private Thread assignedThread;
            internal int counter = 0; // weak, so what, it's only for debugging
            internal int ringBufferSize;
            private int writeIndex;
            internal int readIndex;
            internal LogEntry[] ringBuffer;
            private ThreadLog threadLog;

            internal InternalThreadLog(int ringBufferSize)
            {
                assignedThread = Thread.CurrentThread;
                this.ringBufferSize = ringBufferSize;
                ringBuffer = new LogEntry[ringBufferSize];
                readIndex = 0;
                writeIndex = 0;
                threadLog = new ThreadLog(this);
            }

            /// <summary>
            /// Compares against the creating thread, so a thread finds its own log in the shared
            /// list.
            /// </summary>
            internal bool IsCurrentThread
            {
                get { return Thread.CurrentThread == assignedThread; }
            }

            internal ThreadLog ThreadLog
            {
                get { return threadLog; }
            }

            /// <summary>
            /// Assigns this log to the calling thread if its own thread has ended and all its entries
            /// are flushed.
            /// </summary>
            internal bool TakeOver()
            {
                if (assignedThread.IsAlive || !Empty) return false;
                assignedThread = Thread.CurrentThread;
                return true;
            }

            /// <summary>
            /// Runs on the owning thread without taking the mutex. The entry is filled first and
            /// only then is the write index published, so Flush never reads a half-written slot.
            /// </summary>
            internal void Log(LogLevel logLevel, string message, object param1, object param2, object param3,
                              object param4, object[] parameters)
            {
                // A null message is stored as "(null)", so formatting in Flush never gets a null
                // format string.
                if (message == null) message = "(null)";
                ringBuffer[writeIndex].Set(logLevel, message, param1, param2, param3, param4, parameters);
                // The barrier keeps the slot's field stores ahead of the write index update that
                // makes the slot visible to Flush.
                Thread.MemoryBarrier();

                int nextWriteIndex = (writeIndex + 1) % ringBufferSize;
                // One slot always stays free so that write == read can mean empty. A buffer of 300
                // therefore holds at most 299 pending entries. When it is full, a synchronous
                // flush drains entries up to now before the index moves on.
                if (nextWriteIndex == readIndex)
                {
                    // The write pointer has reached the read pointer,
                    // so we have to process at least the oldest entry.
                    Logging.Flush();
                    Thread.MemoryBarrier();
                }
                Interlocked.Exchange(ref this.writeIndex, nextWriteIndex);

                // With auto-flush on, every entry reaches the writers immediately, at the cost of
                // taking the global mutex per entry.
                if (autoFlush)
                {
                    Flush();
                }
            }

            internal bool Empty
            {
                // Equal indices mean no pending entries. Because a slot is kept free, a full
                // buffer never looks empty.
                get { return writeIndex == readIndex; }
            }

            internal ulong? Age
            {
                // Returns null for an empty buffer. Otherwise it returns the timestamp of the
                // oldest pending entry, which Flush uses to merge threads in order.
                get { return (Empty ? null : (ulong?) ringBuffer[readIndex].ticks); }
            }

            /// <summary>
            /// Class representing a log entry in a ring buffer.
            /// </summary>
            internal struct LogEntry
            {
                internal ulong ticks;

                internal LogLevel level;
                internal string message;
                internal object param1;
                internal object param2;
                internal object param3;
                internal object param4;
                internal object[] parameters;

                internal void Set(LogLevel level, string message, object param1, object param2, object param3,
                                  object param4, object[] parameters)
                {
                    // The timestamp is taken at logging time, not at flush time, so the output
                    // shows when each event happened.
                    Timer.FILETIME fileTime;
                    Timer.GetSystemTimeAsFileTime(out fileTime);
                    ticks = (((ulong) fileTime.dwHighDateTime) << 32) + (ulong) fileTime.dwLowDateTime;

                    this.level = level;
                    this.message = message;
                    this.param1 = param1;
                    this.param2 = param2;
                    this.param3 = param3;
                    this.param4 = param4;
                    this.parameters = parameters;
                }

                /// <summary>
                /// Drops the references to the message and its arguments so that they are not kept
                /// alive by the slot.
                /// </summary>
                internal void Clear()
                {
                    message = null;
                    param1 = null;
                    param2 = null;
                    param3 = null;
                    param4 = null;
                    parameters = null;
                }
            } // struct LogEntry
        } // class InternalThreadLog
    } // class Logging
} // namespace Seltalia.Util.LogSystem
