/*
 * Sets up crash handling at startup. Every unhandled exception from the AppDomain, the WPF
 * dispatcher and unobserved tasks is written to the local log. It is sent to Sentry only when a
 * DSN is set and the saved setting allows it. Initialize should run once, after the WPF
 * Application exists.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Sentry;

namespace QuateFen;

public static class CrashReporter
{
    // Empty DSN = error reporting OFF. When set, reports are sent only while the user's
    // "Send crash reports" setting is ON.
    public const string SentryDsn = "";

    public static void Initialize()
    {
        var sendOptIn = false;
        if (!string.IsNullOrEmpty(SentryDsn))
        {
            // If loading the settings fails, reporting stays off, and with an empty DSN the
            // settings are never read.
            try { sendOptIn = new AppSettingsStore().Load().SendCrashReports; }
            catch { }
        }

        if (sendOptIn)
            SentrySdk.Init(o =>
            {
                o.Dsn = SentryDsn;
                o.Release = "quatefen@" + UpdateChecker.CurrentVersion.ToString(3);
                o.SendDefaultPii = false;
                o.AutoSessionTracking = false;
            });

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            var ex = e.ExceptionObject as Exception;
            AppLog.Error($"UnhandledException (terminating={e.IsTerminating})", ex);
            // SentrySdk.IsEnabled stays false when Init was never called, so with reporting off
            // only the log receives the exception.
            if (ex != null && SentrySdk.IsEnabled) SentrySdk.CaptureException(ex);
        };

        if (Application.Current != null)
            Application.Current.DispatcherUnhandledException += (_, e) =>
            {
                AppLog.Error("DispatcherUnhandledException", e.Exception);
                if (SentrySdk.IsEnabled) SentrySdk.CaptureException(e.Exception);
            };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            AppLog.Error("UnobservedTaskException", e.Exception);
            if (SentrySdk.IsEnabled) SentrySdk.CaptureException(e.Exception);
            // Marks the exception as observed so it is not escalated further.
            e.SetObserved();
        };

        AppLog.Info($"QuateFen {UpdateChecker.CurrentVersion.ToString(3)} starting · log at {AppLog.FilePath}{(sendOptIn ? " · crash reports: on" : "")}");
    }
}
