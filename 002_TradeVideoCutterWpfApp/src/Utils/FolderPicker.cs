using System.Runtime.InteropServices;

namespace TradeVideoCutter.WpfApp.Utils;

internal enum SIGDN : uint
{
    SIGDN_FILESYSPATH = 0x80058000,
}

public static class FolderPicker
{
    private const int HRESULT_ERROR_CANCELLED = unchecked((int)0x800704C7);

    /// <summary>
    /// Returns null when the user cancels; any other failing HRESULT is thrown as an exception.
    /// </summary>
    public static string? PickFolder(nint ownerHwnd, string title = "Select a folder")
    {
        var dialog = (IFileOpenDialog)new FileOpenDialog();
        try
        {
            dialog.SetTitle(title);

            dialog.GetOptions(out FOS options);
            // Options are OR-ed onto the dialog's current ones so its existing flags are kept.
            options |= FOS.FOS_PICKFOLDERS | FOS.FOS_FORCEFILESYSTEM | FOS.FOS_PATHMUSTEXIST;
            dialog.SetOptions(options);

            int hr = dialog.Show(ownerHwnd);
            if (hr == HRESULT_ERROR_CANCELLED)
                return null;
            if (hr != 0)
                Marshal.ThrowExceptionForHR(hr);

            dialog.GetResult(out IShellItem item);
            item.GetDisplayName(SIGDN.SIGDN_FILESYSPATH, out IntPtr pszName);
            try
            {
                // The shell allocates the path string; it is copied into a managed string before
                // the finally block frees it.
                return Marshal.PtrToStringUni(pszName);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pszName);
            }
        }
        finally
        {
            // The dialog's COM object is released even when Show or GetResult throws.
            Marshal.FinalReleaseComObject(dialog);
        }
    }
}
