using ObbeNia.Core.Windows;

namespace ObbeNia.Core.Steps;

/// <summary>
/// Satisfied means the desired state already holds and ApplyAsync has nothing to change; Pending
/// means it still does.
/// </summary>
public enum StepStatus
{
    Satisfied,
    Pending
}

public enum VcRuntimeGateAction
{
    Proceed,
    OfferInstall,
    NoInstaller,
    StillMissing
}

public interface ISetupStep
{
    public string Name { get; }

    /// <summary>
    /// Read-only: determines whether the step is already in the desired state.
    /// </summary>
    public Task<StepStatus> CheckAsync(SetupContext ctx, CancellationToken ct);

    /// <summary>
    /// Change: brings the step into the desired state.
    /// </summary>
    public Task ApplyAsync(SetupContext ctx, CancellationToken ct);
}
