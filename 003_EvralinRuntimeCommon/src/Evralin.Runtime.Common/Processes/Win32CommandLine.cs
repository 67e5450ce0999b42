namespace Evralin.Runtime.Common.Processes;

using System.Text;

/// <summary>
/// Baut eine Windows-Kommandozeile, die <c>CommandLineToArgvW</c> wieder in genau
/// <c>exePath</c> und <c>args</c> zerlegt (Backslashes vor Anführungszeichen verdoppelt).
/// </summary>
public static class Win32CommandLine
{
    public static string Build(string exePath, IReadOnlyList<string> args)
    {
        var sb = new StringBuilder();
        Append(sb, exePath);
        foreach (var arg in args)
        {
            sb.Append(' ');
            Append(sb, arg);
        }
        return sb.ToString();
    }

    private static void Append(StringBuilder sb, string arg)
    {
        if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0)
        {
            sb.Append(arg);
            return;
        }
        sb.Append('"');
        int backslashes = 0;
        foreach (char c in arg)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }
            // Backslashes vor einem Anführungszeichen verdoppeln, das Zeichen selbst maskieren.
            sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            sb.Append(c);
        }
        // Backslashes vor dem schließenden Anführungszeichen verdoppeln.
        sb.Append('\\', backslashes * 2);
        sb.Append('"');
    }
}
