/*
 * Gives the code four severity-tagged logging calls that exist only in builds defining
 * TERRASHARP_LOGGING; elsewhere the compiler drops every call, including evaluation of its
 * arguments.
 */
using System;
using System.Diagnostics;

namespace TerraSharp.Core;

public static class Log
{
    private enum Level
    {
        Debug,
        Info,
        Warning,
        Error
    }

    [Conditional("TERRASHARP_LOGGING")]
    public static void Debug(string message) => Write(message, Level.Debug);

    [Conditional("TERRASHARP_LOGGING")]
    public static void Info(string message) => Write(message, Level.Info);

    [Conditional("TERRASHARP_LOGGING")]
    public static void Warning(string message) => Write(message, Level.Warning);

    [Conditional("TERRASHARP_LOGGING")]
    public static void Error(string message) => Write(message, Level.Error);

    /// <summary>
    /// Formats the location and the exception's full text into one message; the interpolation runs
    /// only when logging is compiled in.
    /// </summary>
    [Conditional("TERRASHARP_LOGGING")]
    public static void Error(string where, Exception exception)
        => Write($"{where}: {exception}", Level.Error);

    [Conditional("TERRASHARP_LOGGING")]
    private static void Write(string message, Level level)
    {
    }
}
