/*
 * Backend contract that turns a project's wrapped key and grant identity into an authorization.
 */
namespace TelleZo.Project;

public interface IProjectAuthorizationBackend {
    ProjectAuthorization Authorize(Guid project,byte[] wrapped,ProjectGrantIdentity identity);
}
