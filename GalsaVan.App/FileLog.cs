/*
 * Writes timestamped lines to a new log file each run, named by start time. Each line is flushed
 * and writes are locked so threads don't interleave.
 */
using System.IO;

namespace GalsaVan.App;

public sealed class FileLog : IDisposable
{
    private readonly StreamWriter _w;
    private readonly object _lock = new();

    public FileLog()
    {
        Directory.CreateDirectory(AppPaths.Logs);
        _w = new StreamWriter(Path.Combine(AppPaths.Logs, $"acars-{DateTime.Now:yyyyMMdd-HHmmss}.log")) { AutoFlush = true };
    }

    public void Write(string msg)
    {
        lock (_lock) { _w.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {msg}"); }
    }

    public void Dispose()
    {
        lock (_lock) { _w.Dispose(); }
    }
}
