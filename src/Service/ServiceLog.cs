/*
 * Keeps the service's activity log as one text file plus one rotated predecessor. A single lock
 * serializes Write and Tail within the process. Both methods swallow every exception.
 */
using System.IO;

namespace GaltaRex.Client.Service;

/// <summary>
/// The service's own log (service.log in the service's data directory). The GUI's log shows what
/// the GUI sent; this one is what the service itself did, and is what the `log` command hands back
/// to the client. It rotates at ~256 KB.
/// </summary>
public static class ServiceLog
{
    public static string FilePath => Path.Combine(TunnelController.DataDir, "service.log");

    private static readonly object Gate = new();
    private const long MaxBytes = 256 * 1024;

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(TunnelController.DataDir);
                var info = new FileInfo(FilePath);
                // Size is checked before appending, so the file can pass 256 KB by one message
                // before it rotates. Rotation replaces any earlier .1 copy, so at most two files
                // exist.
                if (info.Exists && info.Length > MaxBytes)
                {
                    var prev = FilePath + ".1";
                    File.Delete(prev);
                    File.Move(FilePath, prev);
                }
                // Timestamps are UTC, marked with Z, one message per line.
                File.AppendAllText(FilePath, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z {message}\n");
            }
        }
        catch { /* logging must never take the tunnel down */ }
    }

    public static string Tail(int lines)
    {
        try
        {
            lock (Gate)
            {
                // A missing file gives the same empty result as a read error.
                if (!File.Exists(FilePath)) return "";
                var all = File.ReadAllLines(FilePath);
                // For example, 500 lines with lines=200 skips 300. With fewer lines than asked
                // for, Skip(0) returns them all.
                return string.Join("\n", all.Skip(Math.Max(0, all.Length - lines)));
            }
        }
        catch { return ""; }
    }
}
