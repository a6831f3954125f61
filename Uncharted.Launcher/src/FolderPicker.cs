/*
 * Shows the Windows shell's open dialog in folder-picking mode and returns the chosen folder's
 * file-system path, or null on cancel or any COM failure. Pick creates the COM class declared
 * here, casts it to IFileOpenDialog, adds folder options, shows it and reads the result through
 * IShellItem. It releases the dialog in every case.
 */
using System.Runtime.InteropServices;

namespace Uncharted.Launcher;

/// <summary>The native folder chooser on Windows.</summary>
internal static class FolderPicker
{
    [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
    private class FileOpenDialogRCW { }

    /// <summary>
    /// With an IUnknown interface, calls go by slot position, so these members must keep their
    /// declared order.
    /// </summary>
    [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so a nonzero result becomes null.
        /// The other members throw on failure, and Pick catches that.
        /// </summary>
        [PreserveSig] int Show(nint parent);
        void SetFileTypes(uint n, nint specs); void SetFileTypeIndex(uint i); void GetFileTypeIndex(out uint i);
        void Advise(); void Unadvise();
        void SetOptions(uint o); void GetOptions(out uint o);
        void SetDefaultFolder(IShellItem i); void SetFolder(IShellItem i); void GetFolder(out IShellItem i);
        void GetCurrentSelection(out IShellItem i);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string n); void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string n);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string t);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string t);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string t);
        void GetResult(out IShellItem i);
    }

    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(); void GetParent();
        void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        void GetAttributes(); void Compare();
    }

    public static string? Pick(nint owner, string title)
    {
        const uint FOS_PICKFOLDERS = 0x20, FOS_FORCEFILESYSTEM = 0x40, FOS_PATHMUSTEXIST = 0x800;
        IFileOpenDialog d = (IFileOpenDialog)new FileOpenDialogRCW();
        try
        {
            d.GetOptions(out var o);
            // The current options are read first and OR-ed with these flags, so the dialog's
            // defaults are kept.
            d.SetOptions(o | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);
            d.SetTitle(title);
            if (d.Show(owner) != 0) return null;                        // cancelled
            d.GetResult(out var item);
            item.GetDisplayName(0x80058000, out var path);              // SIGDN_FILESYSPATH
            return path;
        }
        catch { return null; }
        finally { Marshal.ReleaseComObject(d); }
    }
}
