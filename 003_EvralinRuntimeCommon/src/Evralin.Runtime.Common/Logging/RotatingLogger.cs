/*
 * Writes timestamped log lines under a lock. After each line the file is flushed, and once it
 * reaches maxFileBytes the logger rotates: it closes the file, opens a new timestamped one and
 * deletes the oldest files beyond maxFiles. On an I/O error, the writer is dropped, and the next
 * Log call reopens a file.
 */
using System.Globalization;
using System.Text;

namespace Evralin.Runtime.Common.Logging;

/// <summary>
/// Zeilenlog <c>&lt;basePath&gt;-&lt;Zeitstempel&gt;.log</c> mit Rotation: über <c>maxFileBytes</c> beginnt eine neue Datei,
/// höchstens <c>maxFiles</c> Dateien bleiben (die ältesten fallen weg).
/// Threadsicher; ein Schreibfehler geht verloren, nie an den Aufrufer.
/// </summary>
public sealed class RotatingLogger : IDisposable
{
    private readonly string _basePath;
    private readonly long _maxFileBytes;
    private readonly int _maxFiles;
    private readonly object _gate = new();
    private StreamWriter? _writer;

    public RotatingLogger(string basePath, long maxFileBytes, int maxFiles)
    {
        _basePath = basePath;
        _maxFileBytes = maxFileBytes;
        _maxFiles = maxFiles;
    }

    public void Log(string level, string message)
    {
        // The timestamp is taken before the lock is entered.
        var line = $"{DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture)} [{level}] {message}";
        lock (_gate)
        {
            try
            {
                _writer ??= Open();
                _writer.WriteLine(line);
                _writer.Flush();
                if (_writer.BaseStream.Length >= _maxFileBytes)
                {
                    Rotate();
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }
    }

    /// <summary>
    /// The file names embed the timestamp "yyyyMMdd-HHmmss-fff". Ordinal order is therefore oldest
    /// first, and the last file is the newest.
    /// </summary>
    private string[] Files() =>
        Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(_basePath))!, Path.GetFileName(_basePath) + "-*.log")
            .Order(StringComparer.Ordinal).ToArray();

    private StreamWriter Open()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_basePath))!);
        // The newest file is reused only while it is below the limit. Otherwise a new file named
        // with the current UTC time is started.
        var file = Files().LastOrDefault() is { } newest && new FileInfo(newest).Length < _maxFileBytes
            ? newest
            : $"{_basePath}-{DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)}.log";
        // Append mode keeps the existing lines. The share flags let other processes read the file,
        // and let Rotate delete it, while it is open.
        return new StreamWriter(new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete),
            new UTF8Encoding(false));
    }

    private void Rotate()
    {
        _writer!.Dispose();
        _writer = Open();
        // This keeps the newest maxFiles files. For example, with maxFiles 3 and five files, the
        // two oldest are deleted.
        foreach (var old in Files().SkipLast(_maxFiles))
        {
            File.Delete(old);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
