/*
 * Contract that authorizes a project's wrapped key and returns a key lease.
 */
namespace TelleZo.Project;

public interface IProjectKeyService {
    ProjectKeyLease Authorize(Guid projectId, byte[] wrappedKey);
}
