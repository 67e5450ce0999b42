using System.Runtime.InteropServices;
using System.Text;

namespace Evralin.Runtime.Common.Cli;

/// <summary>
/// CLI help plumbing shared by every binary, so the help output reads the same everywhere.
/// Exit-code *convention* lives here as formatting only; each binary keeps its own numbers.
/// </summary>
public static class CliHelp
{
    /// <summary>
    /// Closing line appended to every help/usage text.
    /// </summary>
    public const string MoreHelp = "Mehr mit --help.";

    /// <summary>
    /// Whether <paramref name="arg"/> is a help request (<c>--help</c>, <c>-h</c>, <c>/?</c>).
    /// </summary>
    public static bool IsHelpSwitch(string arg)
        => arg.Equals("--help", StringComparison.OrdinalIgnoreCase)
           || arg.Equals("-h", StringComparison.OrdinalIgnoreCase)
           || arg == "/?";

    /// <summary>
    /// Formats exit-code entries as a <c>help</c> section body: the code right-aligned in a
    /// column at least four wide, two spaces, then the meaning — one line per entry.
    /// </summary>
    public static string FormatExitCodes(IEnumerable<(int Code, string Meaning)> codes)
    {
        var sb = new StringBuilder();
        foreach ((int code, string meaning) in codes)
        {
            // E.g. (3, "ok") gives "   3  ok\n"; codes wider than four characters widen only their
            // own line. Lines always end in \n.
            sb.Append($"{code,4}  {meaning}\n");
        }

        return sb.ToString();
    }

    /// <summary>
    /// The UTF-8 code page id.
    /// </summary>
    private const uint Utf8CodePage = 65001;

    /// <summary>
    /// UTF-8 without a byte order mark.
    /// </summary>
    public static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    /// <summary>
    /// Puts the console output into UTF-8 and, on Windows, restores the original console output
    /// code page when the returned scope ends.
    /// </summary>
    public static IDisposable Utf8Output()
    {
        try
        {
            // Only Windows has the code page API; elsewhere only the encoding check below applies.
            if (OperatingSystem.IsWindows())
            {
                uint previous = GetConsoleOutputCP();
                // Zero means no console is attached, so the stream fallback below runs instead.
                if (previous != 0)
                {
                    // Already UTF-8: nothing to do, nothing to undo.
                    if (previous == Utf8CodePage)
                    {
                        return NoOp.Instance;
                    }

                    // Setting the encoding changes the console page, which the returned scope puts
                    // back.
                    Console.OutputEncoding = Utf8NoBom;
                    return new RestoreCodePage(previous);
                }
            }

            // No console at all (redirect, daemon, some CI agents): re-target the streams too.
            if (NeedsUtf8(Console.OutputEncoding))
            {
                // AutoFlush keeps output from being lost when the process exits without disposing
                // these writers.
                Console.SetOut(
                    new StreamWriter(Console.OpenStandardOutput(), Utf8NoBom) { AutoFlush = true });
                Console.SetError(
                    new StreamWriter(Console.OpenStandardError(), Utf8NoBom) { AutoFlush = true });
            }
        }
        catch (Exception ex) when (ex is IOException or PlatformNotSupportedException)
        {
            // A console that refuses the switch must not break the host — output as-is.
        }

        // Every path except a changed Windows code page returns the inert scope; replaced writers
        // are not restored.
        return NoOp.Instance;
    }

    /// <summary>
    /// Whether <paramref name="current"/> is not already UTF-8.
    /// </summary>
    public static bool NeedsUtf8(Encoding current) => current.CodePage != Encoding.UTF8.CodePage;

    /// <summary>
    /// Restores the recorded console output code page: flush first (unflushed buffered text would
    /// be written under the restored page).
    /// </summary>
    private sealed class RestoreCodePage : IDisposable
    {
        private readonly uint _previousCodePage;

        /// <param name="previous">The code page to restore at scope end.</param>
        public RestoreCodePage(uint previous) => _previousCodePage = previous;

        /// <inheritdoc/>
        public void Dispose()
        {
            try
            {
                // Buffered text must go out before the page changes, or it is shown under the old
                // page.
                Console.Out.Flush();
                Console.Error.Flush();
            }
            catch (IOException)
            {
                // The restore must run even if a flush hits a broken pipe.
            }

            SetConsoleOutputCP(_previousCodePage);
        }
    }

    /// <summary>
    /// The inert scope: nothing to restore.
    /// </summary>
    private sealed class NoOp : IDisposable
    {
        /// <summary>
        /// Stateless, so one shared instance serves every caller.
        /// </summary>
        public static readonly NoOp Instance = new();

        /// <inheritdoc/>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// <c>GetConsoleOutputCP</c> (kernel32): the calling process's output code page,
    /// <c>0</c> when it has no attached console.
    /// </summary>
    [DllImport("kernel32")]
    private static extern uint GetConsoleOutputCP();

    /// <summary>
    /// <c>SetConsoleOutputCP</c> (kernel32): sets the output code page.
    /// </summary>
    /// <param name="codePage">The code page to use.</param>
    /// <returns>Whether the change succeeded.</returns>
    [DllImport("kernel32")]
    private static extern bool SetConsoleOutputCP(uint codePage);
}
