/*
 * Enumerations for where an initial account came from and whether registration created it, plus an
 * API to check availability and register.
 */
namespace ObbeNia.Core.InitialAccount
{
    public enum InitialAccountOrigin { Generated, Docker, ExistingFile }
    public enum InitialAccountOutcome { Created, AlreadyPresent }
    public interface IInitialAccountApi { Task<bool> IsAvailableAsync(CancellationToken ct); Task<InitialAccountRegistration> RegisterAsync(string user, string password, CancellationToken ct); }
}
