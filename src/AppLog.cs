/*
 * Appends timestamped lines to a local log file and rotates it to a single backup once it grows
 * past a size limit. Writes and path changes share one lock, so entries from different threads
 * never interleave and a write never mixes old and new paths.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace QuateFen;

public static class AppLog
{
    private static readonly string DefaultDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuateFen");

    private static string _dir = DefaultDir;

    public static string FilePath { get; private set; } = Path.Combine(DefaultDir, "app.log");
    private static string FilePathRotated { get; set; } = Path.Combine(DefaultDir, "app.log.1");

    private static readonly Lock Gate = new();
    /// <summary>
    /// This is 51,200 bytes. The size is checked before each append, so the file can grow past it
    /// by one entry before it rotates.
    /// </summary>
    internal const long MaxBytes = 50 * 1024;

    internal static void Reconfigure(string dir)
    {
        lock (Gate)
        {
            _dir = dir;
            FilePath = Path.Combine(dir, "app.log");
            FilePathRotated = Path.Combine(dir, "app.log.1");
        }
    }

    internal static void ResetForTests() => Reconfigure(DefaultDir);

    public static void Info(string msg) => Write("INFO", msg, null);
    public static void Warn(string msg) => Write("WARN", msg, null);
    public static void Error(string msg, Exception? ex = null) => Write("ERROR", msg, ex);

    private static void Write(string level, string msg, Exception? ex)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(_dir);
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > MaxBytes)
                {
                    // Each rotation step fails on its own, so if the move fails the entry is still
                    // appended to the oversized file.
                    try { File.Delete(FilePathRotated); } catch { }
                    try { File.Move(FilePath, FilePathRotated); } catch { }
                }

                var sb = new StringBuilder();
                // Each line holds the UTC time in round-trip ISO 8601 form, the level and the
                // message, joined by " | ". An exception adds its full text on the lines that
                // follow.
                sb.Append(DateTime.UtcNow.ToString("O")).Append(" | ").Append(level).Append(" | ").AppendLine(msg);
                if (ex != null) sb.AppendLine(ex.ToString());
                File.AppendAllText(FilePath, sb.ToString());
            }
        }
        catch
        {
            // logging must never take the app down
        }
    }
}
