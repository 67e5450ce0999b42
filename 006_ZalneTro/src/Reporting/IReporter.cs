namespace Reporting
{
    /// <summary>Meldet ein Ereignis (<c>ReportEvents</c>) mit seinen Details an den Lizenzserver.</summary>
    public interface IReporter
    {
        /// <summary>
        /// The shown implementation, ReportingClient, catches and logs every failure instead of
        /// throwing.
        /// </summary>
        void Report(string @event, Dictionary<string, string> details);
    }
}
