using System.Text.Json.Serialization.Metadata;

namespace TelleZo.Project;

/// <summary>The project records are written by their public properties and read through their constructors.</summary>
internal static class ProjectWireContract
{
    public static IJsonTypeInfoResolver Resolver() => new DefaultJsonTypeInfoResolver();
}
