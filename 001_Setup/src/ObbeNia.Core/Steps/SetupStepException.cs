/*
 * Setup step failure carrying a process exit code, which defaults to 1.
 */
namespace ObbeNia.Core.Steps;

public sealed class SetupStepException : Exception
{
    public SetupStepException(string message, int exitCode = 1, Exception? inner = null)
        : base(message, inner)
    {
        ExitCode = exitCode;
    }

    public int ExitCode { get; }
}
