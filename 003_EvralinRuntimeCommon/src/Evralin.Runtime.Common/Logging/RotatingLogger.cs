using System.Globalization;
using System.Text;

namespace Evralin.Runtime.Common.Logging;

/// <summary>
/// Zeilenlog <c>&lt;basePath&gt;.log</c> mit Rotation: über <c>maxFileBytes</c> wird die Datei zu
/// <c>&lt;basePath&gt;.1.log</c> (ältere rücken nach), höchstens <c>maxFiles</c> Dateien bleiben.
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

    private string FileName(int index) => index == 0 ? _basePath + ".log" : $"{_basePath}.{index}.log";

    private StreamWriter Open()
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(_basePath));
        if (directory is not null)
        {
            Directory.CreateDirectory(directory);
        }
        return new StreamWriter(new FileStream(FileName(0), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete),
            new UTF8Encoding(false));
    }

    private void Rotate()
    {
        _writer!.Dispose();
        _writer = null;
        File.Delete(FileName(_maxFiles - 1));
        for (int i = _maxFiles - 2; i >= 0; i--)
        {
            if (File.Exists(FileName(i)))
            {
                File.Move(FileName(i), FileName(i + 1), overwrite: true);
            }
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
