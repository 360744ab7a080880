/*
 * Shows the Windows shell folder-selection dialog through COM and returns the chosen path.
 * PickFolder creates the dialog object and adds folder-only options to its existing ones. It then
 * shows the dialog owned by the given window and converts the selected shell item's file-system
 * path into a string. Cancelling returns null, other dialog failures become exceptions, and the
 * COM object is released on every exit.
 */
using System.Runtime.InteropServices;

namespace TradeVideoCutter.WpfApp.Utils;

internal enum SIGDN : uint
{
    SIGDN_FILESYSPATH = 0x80058000,
}

[Flags]
internal enum FOS : uint
{
    FOS_PICKFOLDERS = 0x00000020,
    FOS_FORCEFILESYSTEM = 0x00000040,
    FOS_PATHMUSTEXIST = 0x00000800,
}

/// <summary>The shell's common file dialog coclass (Windows only).</summary>
[ComImport]
[Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
internal class FileOpenDialog
{
}

/// <summary>
/// IFileOpenDialog with the IModalWindow and IFileDialog slots in vtable order, up to GetResult,
/// the last one called.
/// </summary>
[ComImport]
[Guid("D57C7288-D4AD-4768-BE02-9D969532D960")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IFileOpenDialog
{
    /// <summary>
    /// PreserveSig returns Show's HRESULT as an int, so PickFolder can tell a cancel apart from an
    /// error; the other methods turn a failing HRESULT into an exception.
    /// </summary>
    [PreserveSig]
    int Show(IntPtr parent);

    void SetFileTypes(uint cFileTypes, IntPtr rgFilterSpec);

    void SetFileTypeIndex(uint iFileType);

    void GetFileTypeIndex(out uint piFileType);

    void Advise(IntPtr pfde, out uint pdwCookie);

    void Unadvise(uint dwCookie);

    void SetOptions(FOS fos);

    void GetOptions(out FOS pfos);

    void SetDefaultFolder(IShellItem psi);

    void SetFolder(IShellItem psi);

    void GetFolder(out IShellItem ppsi);

    void GetCurrentSelection(out IShellItem ppsi);

    void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);

    void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);

    void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);

    void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);

    void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);

    void GetResult(out IShellItem ppsi);
}

/// <summary>IShellItem slots up to GetDisplayName.</summary>
[ComImport]
[Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IShellItem
{
    void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);

    void GetParent(out IShellItem ppsi);

    void GetDisplayName(SIGDN sigdnName, out IntPtr ppszName);
}

public static class FolderPicker
{
    private const int HRESULT_ERROR_CANCELLED = unchecked((int)0x800704C7);

    public static string? PickFolder(nint ownerHwnd, string title = "Select a folder")
    {
        // Creating the ComImport class instantiates the shell dialog, and the cast queries that
        // object for IFileOpenDialog.
        var dialog = (IFileOpenDialog)new FileOpenDialog();
        try
        {
            dialog.SetTitle(title);

            // The existing option bits are read first and ORed in, so the dialog's default options
            // survive.
            dialog.GetOptions(out FOS options);
            options |= FOS.FOS_PICKFOLDERS | FOS.FOS_FORCEFILESYSTEM | FOS.FOS_PATHMUSTEXIST;
            dialog.SetOptions(options);

            int hr = dialog.Show(ownerHwnd);
            if (hr == HRESULT_ERROR_CANCELLED)
                return null;
            if (hr != 0)
                Marshal.ThrowExceptionForHR(hr);

            dialog.GetResult(out IShellItem item);
            // The shell allocates this string; it is copied into managed memory and then freed
            // with FreeCoTaskMem, even if the copy throws.
            item.GetDisplayName(SIGDN.SIGDN_FILESYSPATH, out IntPtr pszName);
            try
            {
                return Marshal.PtrToStringUni(pszName);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pszName);
            }
        }
        finally
        {
            // Runs on cancel, success and exceptions alike, releasing the dialog's COM reference.
            Marshal.FinalReleaseComObject(dialog);
        }
    }
}
