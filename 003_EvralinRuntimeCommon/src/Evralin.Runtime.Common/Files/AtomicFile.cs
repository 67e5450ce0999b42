using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;

namespace Evralin.Runtime.Common.Files;

/// <summary>
/// Zustandsdateien lesen und atomar schreiben: Schreiben geht über eine Temp-Datei im selben Ordner,
/// die danach die Zieldatei ersetzt (Windows: <see cref="PosixRename"/>, sonst <c>rename(2)</c>), so
/// sieht ein Leser immer die alte oder die neue Datei ganz. Lesen wiederholt bei Freigabekonflikten.
/// </summary>
public static class AtomicFile
{
    private const int ReadAttempts = 5;

    /// <summary>Liest JSON (<see cref="JsonDefaults.Options"/>); false, wenn die Datei fehlt, gesperrt bleibt oder kein gültiges JSON ist.</summary>
    public static bool TryReadJson<T>(string path, [NotNullWhen(true)] out T? value) where T : class
    {
        value = null;
        var raw = TryReadRawWithRetry(path);
        if (raw is null)
        {
            return false;
        }
        try
        {
            value = JsonSerializer.Deserialize<T>(raw, JsonDefaults.Options);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            value = null;
        }
        return value is not null;
    }

    /// <summary>Der ganze Text; null, wenn die Datei fehlt oder nach Wiederholungen noch gesperrt ist.</summary>
    public static string? TryReadRawWithRetry(string path)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                return null;
            }
            catch (IOException) when (attempt < ReadAttempts)
            {
                Thread.Sleep(50 * attempt);
            }
            catch (IOException)
            {
                return null;
            }
        }
    }

    public static void WriteJson<T>(string path, T value) =>
        WriteAllText(path, JsonSerializer.Serialize(value, JsonDefaults.Options));

    /// <summary>Schreibt UTF-8 ohne BOM atomar.</summary>
    public static void WriteAllText(string path, string content) =>
        WriteAllText(path, content, tmp => new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None));

    /// <summary>Wie <see cref="WriteAllText(string,string)"/>; <paramref name="createTemp"/> legt die Temp-Datei an (etwa mit eigener DACL).</summary>
    internal static void WriteAllText(string path, string content, Func<string, FileStream> createTemp)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var tmp = $"{full}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = createTemp(tmp))
            {
                var bytes = new UTF8Encoding(false).GetBytes(content);
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            if (!OperatingSystem.IsWindows() || !File.Exists(full) || !PosixRename.TryReplaceExisting(tmp, full))
            {
                File.Move(tmp, full, overwrite: true);
            }
        }
        finally
        {
            if (File.Exists(tmp))
            {
                File.Delete(tmp);
            }
        }
    }
}
