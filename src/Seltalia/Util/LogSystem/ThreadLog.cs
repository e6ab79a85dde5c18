/*
 * Forwards leveled log calls to one Logging.InternalThreadLog, each as a single Log call carrying
 * the level, the message, four fixed parameter slots and a parameter array. Overloads taking one
 * to four parameters fill the fixed slots and pass a null array. The params overloads leave the
 * slots null and pass the caller's array, and the message-only overloads pass the shared empty
 * array. No method here checks the level or formats text, so every call reaches Log.
 */
namespace Seltalia.Util.LogSystem
{
    /// <summary>
    /// The log of one thread. Each call stores its entry at its level in the thread's ring buffer,
    /// which Logging.Flush writes out.
    /// </summary>
    public class ThreadLog
    {
        /// <summary>
        /// Marks an entry logged without parameters, which Logging.Flush writes unformatted.
        /// </summary>
        private static readonly object[] NoParameters = new object[0];

        /// <summary>
        /// The only state: every overload forwards here, so two ThreadLog objects built on the same
        /// InternalThreadLog feed the same log.
        /// </summary>
        private readonly Logging.InternalThreadLog internalThreadLog;

        /// <summary>
        /// Internal, so only code in this assembly can bind a ThreadLog to its InternalThreadLog.
        /// </summary>
        internal ThreadLog(Logging.InternalThreadLog internalThreadLog)
        {
            this.internalThreadLog = internalThreadLog;
        }

        public void Debug(string message)
        {
            // The empty array is passed here, not null, because null is what the fixed-slot
            // overloads pass, so the two shapes stay distinct for Log.
            internalThreadLog.Log(LogLevel.Debug, message, null, null, null, null, NoParameters);
        }

        public void Debug(string message, object param1)
        {
            // A slot past the last given parameter is null, so a null argument and an absent one
            // reach Log as the same value.
            internalThreadLog.Log(LogLevel.Debug, message, param1, null, null, null, null);
        }

        public void Debug(string message, object param1, object param2)
        {
            internalThreadLog.Log(LogLevel.Debug, message, param1, param2, null, null, null);
        }

        public void Debug(string message, object param1, object param2, object param3)
        {
            internalThreadLog.Log(LogLevel.Debug, message, param1, param2, param3, null, null);
        }

        public void Debug(string message, object param1, object param2, object param3, object param4)
        {
            internalThreadLog.Log(LogLevel.Debug, message, param1, param2, param3, param4, null);
        }

        /// <summary>
        /// By C# overload rules, five or more arguments, or a single object[] argument, bind here,
        /// and the array's elements become the parameters. Debug("{0}", null) also binds here and
        /// reaches Log exactly as Debug(message, (object)null) does.
        /// </summary>
        public void Debug(string message, params object[] parameters)
        {
            internalThreadLog.Log(LogLevel.Debug, message, null, null, null, null, parameters);
        }

        /// <summary>
        /// Info, Warn and Error repeat the Debug overloads call for call with only the LogLevel
        /// changed, so a change to the argument shape must be made in all four groups.
        /// </summary>
        public void Info(string message)
        {
            internalThreadLog.Log(LogLevel.Info, message, null, null, null, null, NoParameters);
        }

        public void Info(string message, object param1)
        {
            internalThreadLog.Log(LogLevel.Info, message, param1, null, null, null, null);
        }

        public void Info(string message, object param1, object param2)
        {
            internalThreadLog.Log(LogLevel.Info, message, param1, param2, null, null, null);
        }

        public void Info(string message, object param1, object param2, object param3)
        {
            internalThreadLog.Log(LogLevel.Info, message, param1, param2, param3, null, null);
        }

        public void Info(string message, object param1, object param2, object param3, object param4)
        {
            internalThreadLog.Log(LogLevel.Info, message, param1, param2, param3, param4, null);
        }

        public void Info(string message, params object[] parameters)
        {
            internalThreadLog.Log(LogLevel.Info, message, null, null, null, null, parameters);
        }

        public void Warn(string message)
        {
            internalThreadLog.Log(LogLevel.Warn, message, null, null, null, null, NoParameters);
        }

        public void Warn(string message, object param1)
        {
            internalThreadLog.Log(LogLevel.Warn, message, param1, null, null, null, null);
        }

        public void Warn(string message, object param1, object param2)
        {
            internalThreadLog.Log(LogLevel.Warn, message, param1, param2, null, null, null);
        }

        public void Warn(string message, object param1, object param2, object param3)
        {
            internalThreadLog.Log(LogLevel.Warn, message, param1, param2, param3, null, null);
        }

        public void Warn(string message, object param1, object param2, object param3, object param4)
        {
            internalThreadLog.Log(LogLevel.Warn, message, param1, param2, param3, param4, null);
        }

        public void Warn(string message, params object[] parameters)
        {
            internalThreadLog.Log(LogLevel.Warn, message, null, null, null, null, parameters);
        }

        public void Error(string message)
        {
            internalThreadLog.Log(LogLevel.Error, message, null, null, null, null, NoParameters);
        }

        public void Error(string message, object param1)
        {
            internalThreadLog.Log(LogLevel.Error, message, param1, null, null, null, null);
        }

        public void Error(string message, object param1, object param2)
        {
            internalThreadLog.Log(LogLevel.Error, message, param1, param2, null, null, null);
        }

        public void Error(string message, object param1, object param2, object param3)
        {
            internalThreadLog.Log(LogLevel.Error, message, param1, param2, param3, null, null);
        }

        public void Error(string message, object param1, object param2, object param3, object param4)
        {
            internalThreadLog.Log(LogLevel.Error, message, param1, param2, param3, param4, null);
        }

        /// <summary>
        /// Error("e {0}", new object[] { "y" }) lands here with that array as given, so "y" is the
        /// first parameter rather than the array itself.
        /// </summary>
        public void Error(string message, params object[] parameters)
        {
            internalThreadLog.Log(LogLevel.Error, message, null, null, null, null, parameters);
        }
    }
}
