using System.IO;

namespace DDO_Launcher.Services;

/// <summary>
/// Append-only diagnostic log for the patcher, at
/// <c>%LOCALAPPDATA%\SyteNor\launcher.log</c>.
///
/// Writes are synchronous and sit behind one lock; each is a single short append.
/// Once the file exceeds <see cref="MaxBytes"/> it is moved to <c>launcher.log.old</c>.
/// Only low-volume patcher events belong here.
/// </summary>
public static class LauncherLog
{
    /// <summary>
    /// Size is checked before each write, so the file can pass this limit by one line. Rotation
    /// overwrites the old copy, so at most two generations exist.
    /// </summary>
    private const long MaxBytes = 1024 * 1024; // 1 MiB
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SyteNor", "launcher.log");
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);

    private static void Write(string level, string message)
    {
        try
        {
            // One lock covers the size check, the move and the append, so writers in this process
            // never append while the file is being moved.
            lock (Gate)
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (dir is not null)
                    Directory.CreateDirectory(dir);

                if (new FileInfo(FilePath) is { Exists: true } info && info.Length > MaxBytes)
                    File.Move(FilePath, FilePath + ".old", overwrite: true);

                // Round-trip "O" format in UTC ends in Z and sorts in time order as plain text.
                var line = new System.Text.StringBuilder()
                    .Append(DateTime.UtcNow.ToString("O"))
                    .Append(' ').Append(level).Append(' ').Append(message)
                    .AppendLine();
                File.AppendAllText(FilePath, line.ToString());
            }
        }
        catch
        {
            // Diagnostics must never take the patcher down.
        }
    }
}
