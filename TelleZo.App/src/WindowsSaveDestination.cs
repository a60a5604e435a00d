using System.Runtime.InteropServices;

namespace TelleZo.App;

/// <summary>
/// The Windows common save dialog (comdlg32), used when the window's own picker gives no path. It
/// runs on its own STA thread so the UI thread keeps pumping; other systems have none, so it gives no
/// path there, as a cancelled dialog does.
/// </summary>
public static class WindowsSaveDestination
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenFileName
    {
        public int StructSize; public nint Owner; public nint Instance; public string Filter; public nint CustomFilter; public int MaxCustomFilter; public int FilterIndex;
        public nint File; public int MaxFile; public nint FileTitle; public int MaxFileTitle; public string? InitialDirectory; public string Title; public int Flags;
        public short FileOffset; public short FileExtension; public string DefaultExtension; public nint CustomData; public nint Hook; public nint Template; public nint Reserved; public int Reserved2; public int FlagsEx;
    }
    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetSaveFileNameW")] private static extern bool GetSaveFileName(ref OpenFileName dialog);

    public static Task<string?> ShowAsync(nint ownerHandle, string title, string fileName, string? folder, string extension, string filterName)
    {
        if (!OperatingSystem.IsWindows()) return Task.FromResult<string?>(null);
        var done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            const int capacity = 32768;
            nint buffer = Marshal.AllocHGlobal(capacity * 2);
            try
            {
                var name = (fileName + "\0").ToCharArray(0, Math.Min(fileName.Length + 1, capacity));
                Marshal.Copy(name, 0, buffer, name.Length);
                // OFN_OVERWRITEPROMPT | OFN_NOCHANGEDIR | OFN_PATHMUSTEXIST | OFN_EXPLORER
                var dialog = new OpenFileName { StructSize = Marshal.SizeOf<OpenFileName>(), Owner = ownerHandle, Filter = $"{filterName} (*.{extension})\0*.{extension}\0\0", FilterIndex = 1, File = buffer, MaxFile = capacity, InitialDirectory = folder, Title = title, Flags = 0x2 | 0x8 | 0x800 | 0x80000, DefaultExtension = extension };
                done.SetResult(GetSaveFileName(ref dialog) ? Marshal.PtrToStringUni(buffer) : null);
            }
            catch (Exception ex) { done.SetException(ex); }
            finally { Marshal.FreeHGlobal(buffer); }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }
}
