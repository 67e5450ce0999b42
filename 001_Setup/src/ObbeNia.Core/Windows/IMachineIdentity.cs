/*
 * Machine identity, where the GUID may be null but the hostname is not.
 */
namespace ObbeNia.Core.Windows;

public interface IMachineIdentity
{
    public string? GetMachineGuid();

    public string GetHostname();
}
