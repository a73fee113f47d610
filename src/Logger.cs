/// <summary>
/// A static logging front end: each call is checked against the LogFilter flags for its level,
/// formatted with StringUtility.Format and passed to the helper set by SetLogHelper. Until a helper
/// is set, messages are dropped.
/// </summary>
public class Logger
{
    private const string DEFAULT_LOG_FORMAT = "{0}";

    /// <summary>
    /// Flags for the levels that reach the helper; clearing a flag turns that level off without
    /// changing any caller.
    /// </summary>
    public static LogLevel LogFilter = LogLevel.Debug | LogLevel.Info | LogLevel.Warn | LogLevel.Error;
    public static LogLevel DefaultLogFilter = LogLevel.Debug | LogLevel.Info | LogLevel.Warn | LogLevel.Error;

    private static ILogHelper s_ILogHelper;

    public static void SetLogHelper(ILogHelper helper)
    {
        s_ILogHelper = helper;
    }

    public static void Debug(string log)
    {
        // Passing the text through "{0}" stops braces inside it from being read as format items.
        Debug(DEFAULT_LOG_FORMAT, log);
    }

    public static void Debug(string format, params object[] args)
    {
        if (LogFilter.HasFlag(LogLevel.Debug))
        {
            // Formatting happens only after the filter check, so filtered-out levels cost no
            // string building.
            s_ILogHelper?.Log(LogLevel.Debug, StringUtility.Format(format, args));
        }
    }

    public static void Info(string log)
    {
        Info(DEFAULT_LOG_FORMAT, log);
    }

    public static void Info(string format, params object[] args)
    {
        if (LogFilter.HasFlag(LogLevel.Info))
        {
            s_ILogHelper?.Log(LogLevel.Info, StringUtility.Format(format, args));
        }
    }

    public static void Warn(string log)
    {
        Warn(DEFAULT_LOG_FORMAT, log);
    }

    public static void Warn(string format, params object[] args)
    {
        if (LogFilter.HasFlag(LogLevel.Warn))
        {
            s_ILogHelper?.Log(LogLevel.Warn, StringUtility.Format(format, args));
        }
    }

    public static void Error(string log)
    {
        Error(DEFAULT_LOG_FORMAT, log);
    }

    public static void Error(string format, params object[] args)
    {
        if (LogFilter.HasFlag(LogLevel.Error))
        {
            s_ILogHelper?.Log(LogLevel.Error, StringUtility.Format(format, args));
        }
    }
}
