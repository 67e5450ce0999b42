namespace ObbeNia.Core.Docker;

/// <summary>Ergebnis der Docker-Erkennung des Assistenten.</summary>
public sealed record WizardDockerInfo(bool Found, string? BlockingReason, string Description);
