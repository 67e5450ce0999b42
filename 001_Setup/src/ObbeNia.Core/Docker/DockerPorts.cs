/*
 * Abstractions over the Docker command line and the task scheduler, plus the kinds of journal
 * entries.
 */
namespace ObbeNia.Core.Docker
{
    /// <summary>
    /// ExecAsync runs a shell script in a container and can stream stdout into a caller-supplied
    /// stream.
    /// </summary>
    public interface IDockerCli { bool IsInstalled { get; } Task<DockerRun> RunAsync(IReadOnlyList<string> args, CancellationToken ct); Task<DockerRun> ExecAsync(string container, string shellScript, DockerSecrets? secrets, Stream? stdoutTarget, CancellationToken ct); }
    public interface IScheduledTasks { bool? IsEnabled(string name); void Disable(string name); void Enable(string name); }
    /// <summary>
    /// None is listed first, so default(JournalEntryKind) is None.
    /// </summary>
    public enum JournalEntryKind
    {
        None,
        ContainerStarted,
        ContainerStopped,
        RestartPolicyChanged,
        TaskDisabled
    }
}
