/*
 * Schedules a path for removal at reboot and cancels scheduled removals under a root.
 */
namespace ObbeNia.Core.Windows;

public interface IDelayedRemoval
{
    public bool TryScheduleOnReboot(string path);

    public int CancelScheduledUnder(string root);
}
