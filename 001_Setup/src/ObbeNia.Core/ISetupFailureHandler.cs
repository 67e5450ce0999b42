/*
 * Defines a handler that turns a failed SetupResult into the final result.
 */
namespace ObbeNia.Core;

public interface ISetupFailureHandler
{
    public Task<SetupResult> HandleAsync(SetupContext ctx, SetupResult failed, CancellationToken ct);
}
