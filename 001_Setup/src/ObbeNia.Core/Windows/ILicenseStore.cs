/*
 * Persists the stored license, and Read's nullable return means callers must handle an absent
 * license.
 */
using ObbeNia.Core.License;

namespace ObbeNia.Core.Windows;

public interface ILicenseStore
{
    public StoredLicense? Read();

    public void Write(StoredLicense license);

    public void Purge();
}
