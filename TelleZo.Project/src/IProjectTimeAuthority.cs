/*
 * Supplies the current UTC seconds and whether the backend is unavailable.
 */
namespace TelleZo.Project;
public interface IProjectTimeAuthority {long UtcSeconds{get;}bool BackendUnavailable{get;}}
