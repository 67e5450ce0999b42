/*
 * Builds the environment block string for CreateProcess from one of two sources: this process's
 * variables, or a user's default environment taken from a token. Both sources are gathered into a
 * case-insensitive dictionary, then Build applies the overrides and emits the entries sorted by
 * name.
 */
namespace Evralin.Runtime.Common.Processes;

using Microsoft.Win32.SafeHandles;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

/// <summary>
/// Umgebungsblöcke für <c>CreateProcess</c>: <c>"K=V\0K=V\0…\0"</c>, nach Namen ohne
/// Groß-/Kleinschreibung sortiert. <see cref="Marshal.StringToHGlobalUni"/> hängt das zweite
/// abschließende <c>\0</c> an.
/// </summary>
public static class EnvironmentBlocks
{
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr block, SafeAccessTokenHandle token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr block);

    /// <summary>Die Umgebung des eigenen Prozesses, überschrieben mit <paramref name="overrides"/>.</summary>
    public static string MergedFromCurrent(IReadOnlyDictionary<string, string>? overrides)
    {
        // Comparison ignores case, so "Path" and "PATH" end up as one entry, and an override
        // replaces a variable whatever its case.
        var vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DictionaryEntry e in Environment.GetEnvironmentVariables())
        {
            vars[(string)e.Key] = (string?)e.Value ?? "";
        }
        return Build(vars, overrides);
    }

    /// <summary>Die Standardumgebung des Benutzers hinter <paramref name="token"/>, überschrieben mit <paramref name="overrides"/>.</summary>
    [SupportedOSPlatform("windows")]
    public static string MergedFromToken(SafeAccessTokenHandle token, IReadOnlyDictionary<string, string>? overrides)
    {
        if (!CreateEnvironmentBlock(out var block, token, false))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateEnvironmentBlock fehlgeschlagen");
        }
        var vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The native block is a sequence of null-terminated UTF-16 strings, ended by an empty
            // string.
            for (var p = block; ;)
            {
                var entry = Marshal.PtrToStringUni(p) ?? "";
                if (entry.Length == 0)
                {
                    break;
                }
                // The search starts at index 1 so that names beginning with '=', such as "=C:",
                // keep that character. Entries without '=' are skipped.
                int eq = entry.IndexOf('=', 1);
                if (eq > 0)
                {
                    vars[entry[..eq]] = entry[(eq + 1)..];
                }
                // The pointer advances by the characters plus the terminator, two bytes each. For
                // example, "A=1" moves 4 × 2 = 8 bytes.
                p += (entry.Length + 1) * 2;
            }
        }
        finally
        {
            // The native block is freed even when reading it throws.
            DestroyEnvironmentBlock(block);
        }
        return Build(vars, overrides);
    }

    private static string Build(Dictionary<string, string> vars, IReadOnlyDictionary<string, string>? overrides)
    {
        foreach (var (key, value) in overrides ?? new Dictionary<string, string>())
        {
            vars[key] = value;
        }
        var sb = new StringBuilder();
        // For example, {"B":"2","a":"1"} becomes "a=1\0B=2\0", with the names sorted
        // case-insensitively.
        foreach (var key in vars.Keys.Order(StringComparer.OrdinalIgnoreCase))
        {
            sb.Append(key).Append('=').Append(vars[key]).Append('\0');
        }
        return sb.ToString();
    }
}
