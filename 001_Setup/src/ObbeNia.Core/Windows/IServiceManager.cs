/*
 * Windows service operations: existence, install, start and stop with a timeout, delete, event log
 * source, and uninstall entry.
 */
using Evralin.Runtime.Common.Processes;

namespace ObbeNia.Core.Windows;

public interface IServiceManager
{
    public bool Exists(string name);
    
    public void Install(ServiceDefinition def);
    
    /// <summary>
    /// Start and Stop take an explicit timeout, so each caller decides how long to wait.
    /// </summary>
    public void Start(string name, TimeSpan timeout);
    
    public void Stop(string name, TimeSpan timeout);
    
    public void Delete(string name);
    
    public void EnsureEventLogSource(string source);
    
    public void WriteUninstallEntry(string displayName, string displayVersion, string uninstallString, string publisher);
    
    public void RemoveUninstallEntry();
}
