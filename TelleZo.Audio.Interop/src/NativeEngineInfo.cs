using System.Runtime.InteropServices;

namespace TelleZo.Audio.Interop;

/// <summary>Information exposed by the native audio engine.</summary>
public static class NativeEngineInfo
{
    /// <summary>
    /// The pointer is read as UTF-8 and never freed here, so the native side keeps ownership of the
    /// returned string.
    /// </summary>
    [DllImport("JaldeVoEngine", EntryPoint = "jaldevo_version", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint VersionNative();

    /// <summary>Native engine version loaded from the C API.</summary>
    public static string Version => Marshal.PtrToStringUTF8(VersionNative())
                                   ?? throw new InvalidOperationException("Native engine returned no version.");
}
