namespace Evralin.Runtime.Common.Updates;

/// <summary>
/// Wiederholung einer fehlgeschlagenen Version (§6.1.2): nach <see cref="MaxFailures"/> Fehlschlägen wird sie
/// übersprungen, bis eine neuere kommt; davor erst nach <see cref="RetryCooldown"/> wieder versucht.
/// </summary>
public static class UpdateRetryPolicy
{
    public const int MaxFailures = 3;

    public static readonly TimeSpan RetryCooldown = TimeSpan.FromHours(1);

    public enum Verdict
    {
        RetryAllowed,
        Skip,
        Cooldown,
    }

    public static Verdict Evaluate(int failures, TimeSpan sinceLastFailure) =>
        failures >= MaxFailures ? Verdict.Skip
        : sinceLastFailure < RetryCooldown ? Verdict.Cooldown
        : Verdict.RetryAllowed;
}
