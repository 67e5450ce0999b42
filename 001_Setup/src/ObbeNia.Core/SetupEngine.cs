/*
 * Runs the setup steps in list order and turns the first exception into a failed SetupResult. That
 * result is passed through the failure handlers, and the run returns without trying any later
 * steps.
 */
using ObbeNia.Core.Steps;

namespace ObbeNia.Core;

/// <summary>
/// Führt die Schritte der Reihe nach aus: erfüllte überspringen, die übrigen anwenden. Beim ersten Fehlschlag dürfen die
/// Fehlerbehandler (Docker-Rückweg) das Ergebnis umschreiben; danach endet der Lauf.
/// </summary>
public sealed class SetupEngine(IReadOnlyList<ISetupStep> steps, IReadOnlyList<ISetupFailureHandler> failureHandlers)
{
    public IReadOnlyList<ISetupStep> Steps => steps;
    public IReadOnlyList<ISetupFailureHandler> FailureHandlers => failureHandlers;

    public event Action<ISetupStep>? StepSatisfied;
    public event Action<ISetupStep>? StepStarted;
    public event Action<ISetupStep>? StepCompleted;

    /// <summary>
    /// A failure from CheckAsync or ApplyAsync, or from a subscriber to one of the three events, is
    /// caught and counts as a failure of the current step.
    /// </summary>
    public async Task<SetupResult> RunAsync(SetupContext ctx, CancellationToken ct = default)
    {
        foreach (var step in steps)
        {
            try
            {
                // A satisfied step is skipped entirely. ApplyAsync is not called, and only
                // StepSatisfied fires.
                if (await step.CheckAsync(ctx, ct) == StepStatus.Satisfied)
                {
                    ctx.Log($"✓ {step.Name} — bereits erfüllt.");
                    StepSatisfied?.Invoke(step);
                    continue;
                }
                ctx.Log($"▶ {step.Name}");
                StepStarted?.Invoke(step);
                await step.ApplyAsync(ctx, ct);
                StepCompleted?.Invoke(step);
            }
            catch (Exception ex)
            {
                // A SetupStepException keeps its own exit code. Any other exception gives exit
                // code 1. The message becomes "Abgebrochen." only if the exception is an
                // OperationCanceledException and this run's token was actually cancelled. A
                // timeout-driven cancellation keeps its own message.
                var failed = ex is SetupStepException stepFailure
                    ? new SetupResult(false, stepFailure.ExitCode, step.Name, stepFailure.Message)
                    : new SetupResult(false, (int)SetupExitCode.Failed, step.Name,
                        ex is OperationCanceledException && ct.IsCancellationRequested ? "Abgebrochen." : ex.Message);
                ctx.Log($"FEHLER in „{step.Name}“ (Exit {failed.ExitCode}): {failed.Message}");
                // The full stack trace is logged only for unexpected exception types.
                if (ex is not (SetupStepException or OperationCanceledException)) ctx.Log(ex.ToString());
                // The handlers are chained: each one receives the result returned by the previous
                // one, and the last one's result is what the run returns.
                foreach (var handler in failureHandlers)
                {
                    failed = await handler.HandleAsync(ctx, failed, ct);
                }
                return failed;
            }
        }
        // On success, FailedStep and Message are both null.
        return new SetupResult(true, (int)SetupExitCode.Success, null, null);
    }
}
