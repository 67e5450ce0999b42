/*
 * Hardening operations: ACLs for the setup context, a firewall rule for a port, Defender
 * exclusions, and restricting a secret file to an optional service reader.
 */
using Evralin.Runtime.Common.Hardening;

namespace ObbeNia.Core.Windows;

public interface IHardeningApplier
{
    public void ApplyAcls(SetupContext ctx);

    public void AddFirewallRule(int port, Action<string> log);

    public void TryAddDefenderExclusions(SetupContext ctx, Action<string> log);

    public IDefenderExclusions DefenderExclusions { get; }

    public void RestrictSecretFile(string path, string? ntServiceReader, Action<string> log);
}
