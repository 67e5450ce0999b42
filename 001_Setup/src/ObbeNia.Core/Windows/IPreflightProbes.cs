/*
 * Preflight checks, also passed to DockerPreconditions, whose out parameters carry detail or
 * conflict text.
 */
namespace ObbeNia.Core.Windows;

public interface IPreflightProbes
{
    public bool IsWindowsVersionSupported(out string detail);
    
    public bool IsAdministrator();
    
    public bool IsPortFree(int port, out string conflictHint);
    
    public long GetFreeBytes(string root);
    
    public bool ServiceExists(string name);
}
