using System.Collections.Concurrent;
using System.Security.Cryptography;
using TelleZo.Core;
using TelleZo.Protection;

namespace TelleZo.Project;

/// <summary>
/// Gateway to the configured key service. Every open, save and preservation takes a lease from it;
/// until Configure is called nothing can be opened or saved.
/// </summary>
public static class ProjectProtection
{
    private static volatile IProjectKeyService? keys;
    // The wrapped key last leased for each project, so later saves ask for the same key as the
    // file that was opened.
    private static readonly ConcurrentDictionary<Guid, byte[]> wrappedKeys = new();

    public static ProjectStore Store { get; } = new();

    public static void Configure(IProjectKeyService keys) => ProjectProtection.keys = keys;

    /// <summary>Throws unless the key service grants a lease for the project.</summary>
    public static void EnsureAccess(Guid projectId) => Authorize(projectId, null).Dispose();

    private static ProjectKeyLease Authorize(Guid projectId, byte[]? wrappedKey)
    {
        var service = keys ?? throw new CryptographicException("Project protection is not configured.");
        var lease = service.Authorize(projectId, wrappedKey ?? wrappedKeys.GetValueOrDefault(projectId));
        wrappedKeys[projectId] = lease.WrappedKey.ToArray();
        return lease;
    }

    public sealed class ProjectStore
    {
        internal ProjectStore() { }

        /// <summary>Encodes, seals and atomically writes the project, keeping the previous file as .bak.</summary>
        public void Save(string path, PremierProject project)
        {
            using var preservation = BeginPreservation(project.ProjectId);
            preservation.Capture(path, project);
        }

        public PremierProject Load(string path)
        {
            var bytes = File.ReadAllBytes(path);
            var (projectId, wrappedKey) = ProjectEnvelope.Inspect(bytes);
            using var lease = Authorize(projectId, wrappedKey);
            var payload = ProjectEnvelope.Open(bytes, projectId, lease.Dek);
            try
            {
                var project = PremierProjectCodec.DecodePayload(payload);
                if (project.ProjectId != projectId) throw new CryptographicException("Invalid protected project.");
                return project;
            }
            finally { CryptographicOperations.ZeroMemory(payload); }
        }

        public ProjectPreservation BeginPreservation(Guid projectId) => new(projectId, Authorize(projectId, null), () => Authorize(projectId, null));
    }
}
