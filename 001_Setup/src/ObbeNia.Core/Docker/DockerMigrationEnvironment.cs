namespace ObbeNia.Core.Docker;

/// <summary>
/// Was die Docker-Migration von ihrer Umgebung braucht.
/// </summary>
public sealed record DockerMigrationEnvironment(
    IDockerCli Cli,
    IScheduledTasks Tasks,
    string ConfigRoot,
    string StatusFilePath,
    string Mode,
    string SetupVersion,
    string ComputerName);
