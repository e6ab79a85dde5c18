namespace Seltalia.Util.LogSystem
{
    /// <summary>
    /// The log levels in rising verbosity. A writer takes an entry when writer level >= entry level.
    /// </summary>
    public enum LogLevel
    {
        None,
        Error,
        Warn,
        Info,
        Debug
    }
}
