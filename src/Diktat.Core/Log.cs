/*
 * Writes one process-wide text log. Open picks the folder and starts the file, then Info, Warn,
 * Error and Raw write to it under one lock. Until Open succeeds the writer is null, so writes are
 * silently skipped, and failed writes are swallowed too.
 */
using System.IO;
using System.Text;

namespace Diktat;

static class Log
{
    static readonly object Gate = new();
    static string _folder = "";
    static StreamWriter? _writer;

    public static string FilePath => Path.Combine(_folder, "privoscribe.log");

    public static void Open(string folder)
    {
        _folder = folder;
        try
        {
            Directory.CreateDirectory(folder);
            // Truncates any earlier log, writes UTF-8 without a byte-order mark, and flushes after
            // each write.
            _writer = new StreamWriter(FilePath, append: false, new UTF8Encoding(false)) { AutoFlush = true };
        }
        catch { _writer = null; }
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("FAIL", message);

    public static void Raw(string text)
    {
        lock (Gate)
        {
            try { _writer?.Write(text); } catch { }
        }
    }

    static void Write(string level, string message)
    {
        lock (Gate)
        {
            try { _writer?.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {message}"); } catch { }
        }
    }
}
