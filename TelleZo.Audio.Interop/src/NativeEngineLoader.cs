using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TelleZo.Audio.Interop;

/// <summary>Resolves the native engine library on macOS.</summary>
/// <remarks>macOS cannot reliably discover a directly packaged Mach-O dynamic library with its unqualified name.</remarks>
internal static class NativeEngineLoader
{
    private const string LibraryName = "JaldeVoEngine";

    /// <summary>
    /// Runs when the assembly is first loaded, so the resolver is registered before any native
    /// entry point in it is bound.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        // Other platforms keep the default probing by name.
        if (OperatingSystem.IsMacOS())
            NativeLibrary.SetDllImportResolver(typeof(NativeEngineLoader).Assembly, Resolve);
    }

    private static nint Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning zero hands every other library name back to the default probing.
        if (name != LibraryName)
            return nint.Zero;

        var directory = Path.GetDirectoryName(assembly.Location);
        // An assembly loaded from memory has an empty location, which leaves no folder to search.
        if (string.IsNullOrEmpty(directory))
            throw new DllNotFoundException(
                $"{LibraryName} requires an assembly directory on macOS.");

        // The full path is built from the assembly folder with the lib prefix and .dylib suffix,
        // so the lookup does not depend on the process search paths.
        return NativeLibrary.Load(Path.Combine(directory, $"lib{LibraryName}.dylib"));
    }
}
