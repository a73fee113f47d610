using System;

/// <summary>
/// 日志等级。
/// </summary>

[Flags]
public enum LogLevel
{
    /// <summary>
    /// Flag values, so several levels can be combined into one mask.
    /// </summary>
    None = 0,
    Debug = 1,
    Info = 2,
    Warn = 4,
    Error = 8
}
