/*
 * Stores authorizations per project and grant identity, and keeps a last-seen clock value that
 * Observe updates.
 */
namespace TelleZo.Project;

public interface IProjectAuthorizationCache {
    ProjectAuthorization? Read(Guid project, ProjectGrantIdentity identity);
    void Write(Guid project, ProjectGrantIdentity identity, ProjectAuthorization authorization);
    void Remove(Guid project);
    long LastSeen { get; }
    void Observe(long utcSeconds);
}
