/*
 * Outcome of a license activation attempt: activated, rejected or unreachable.
 */
namespace ObbeNia.Core.License
{
    public enum ActivationStatus { Activated, Rejected, Unreachable }
}
