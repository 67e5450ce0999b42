using System.Diagnostics;

namespace Evralin.Tests;

/// <summary>The processes a test starts; their output is read as it comes, and all are killed at the end.</summary>
internal sealed class ChildProcesses : IDisposable
{
    private readonly List<Process> _started = [];

    public Process Start(string exe, IEnumerable<string> args, IReadOnlyDictionary<string, string>? environment = null,
        Action<string?>? onOutput = null)
    {
        // Stdout is redirected and drained by BeginOutputReadLine. A child that writes more than
        // the pipe buffer holds would otherwise block.
        var info = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
        {
            info.Environment[key] = value;
        }
        var process = Process.Start(info)!;
        // Attach the handler before BeginOutputReadLine so the first lines reach onOutput. The
        // final call passes null when the stream ends.
        process.OutputDataReceived += (_, e) => onOutput?.Invoke(e.Data);
        process.BeginOutputReadLine();
        _started.Add(process);
        return process;
    }

    public int Run(string exe, IEnumerable<string> args, IReadOnlyDictionary<string, string>? environment = null)
    {
        var process = Start(exe, args, environment);
        // A child that hangs fails the test after 60 s instead of stalling it. Dispose still kills
        // it.
        Assert.True(process.WaitForExit(TimeSpan.FromSeconds(60)));
        return process.ExitCode;
    }

    public void Dispose()
    {
        foreach (var process in _started)
        {
            // Kill the whole tree, so processes the child started itself do not outlive the test.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            process.WaitForExit();
            process.Dispose();
        }
    }
}
