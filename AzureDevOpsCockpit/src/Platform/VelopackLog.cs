using System;
using Velopack.Logging;
using AzureDevOpsCockpit.Diagnostics;

namespace AzureDevOpsCockpit.Platform;

/// <summary>
/// Routes Velopack's diagnostics into AppLog and retains the LAST error message
/// seen on this logger. This is what makes a dead update feed visible instead of
/// indistinguishable from "up to date".
/// </summary>
internal sealed class VelopackLog : IVelopackLogger
{
    public static readonly VelopackLog Instance = new();

    private string _lastError;

    private VelopackLog()
    {
    }

    /// <summary>
    /// Volatile access so a value Log writes on one thread is seen by the thread reading it.
    /// </summary>
    public string LastError => System.Threading.Volatile.Read(ref _lastError);

    public void ResetErrors()
    {
        System.Threading.Volatile.Write(ref _lastError, null);
    }

    public void Log(VelopackLogLevel logLevel, string message, Exception exception)
    {
        var line = $"Velopack: {message}";

        // Error and anything above it counts. The fallback chain means LastError is never null
        // after an error was logged.
        if (logLevel >= VelopackLogLevel.Error)
        {
            System.Threading.Volatile.Write(ref _lastError, message ?? exception?.Message ?? "unknown error");
            AppLog.Error(line, exception);
            return;
        }

        if (logLevel == VelopackLogLevel.Warning)
        {
            AppLog.Warn(line);
            return;
        }

        // Levels below Information are dropped.
        if (logLevel == VelopackLogLevel.Information)
        {
            AppLog.Info(line);
        }
    }
}
