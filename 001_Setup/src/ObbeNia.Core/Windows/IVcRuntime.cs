/*
 * Reports the installed runtime version, which may be null, and runs an installer with a timeout.
 */
namespace ObbeNia.Core.Windows;

public interface IVcRuntime
{
    public Version? InstalledVersion();

    public int? RunInstaller(string path, TimeSpan timeout);
}
