using System.IO;
using System.Runtime.InteropServices;

namespace Cynoria.Core;

/// <summary>
/// Deleting is permanent unless asked otherwise, and a left over file set
/// takes the folder with it. Windows keeps its own deleted files in the
/// Recycle Bin, so CYNORIA should too: anyone who goes there looking is
/// looking where Windows tells them to look.
/// </summary>
public static class Removal
{
    const uint FO_DELETE = 0x0003;
    const ushort FOF_SILENT = 0x0004;
    const ushort FOF_NOCONFIRMATION = 0x0010;
    const ushort FOF_ALLOWUNDO = 0x0040;
    const ushort FOF_NOERRORUI = 0x0400;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
        [MarshalAs(UnmanagedType.LPWStr)] public string pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpszProgressTitle;
    }

    /// <summary>
    /// True when this file's volume has a Recycle Bin folder - that is, when
    /// the shell will actually be able to put it there. Network and removable
    /// volumes usually have none, and deleting there simply deletes.
    /// </summary>
    public static bool VolumeCanRecycle(string path)
    {
        try
        {
            // GetFullPath makes a relative path relative to the current folder, so the bin that
            // gets checked is the one on that drive.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root)) return false;
            // Only the folder's presence is checked; the shell can still refuse, and ToRecycleBin
            // reports that.
            return Directory.Exists(Path.Combine(root, "$Recycle.Bin"));
        }
        catch { return false; }
    }

    /// <summary>
    /// Send to the Recycle Bin through the same call Explorer uses, so the
    /// item can be restored in the usual way. Quiet: no confirmation box,
    /// no progress window - the caller has already confirmed as a whole.
    /// </summary>
    static bool ToRecycleBin(string path)
    {
        try
        {
            // The shell call only takes a short path, and only to something
            // that is actually there.
            if (string.IsNullOrWhiteSpace(path) || path.Length >= 260) return false;
            if (!File.Exists(path) && !Directory.Exists(path)) return false;

            var op = new SHFILEOPSTRUCT
            {
                wFunc = FO_DELETE,
                // Double null terminated, as the API requires.
                pFrom = path + "\0\0",
                fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI)
            };
            int rc = SHFileOperation(ref op);
            // With FOF_NOERRORUI a failure shows no box, so the return code and the aborted flag
            // are the only signs of it.
            if (rc != 0 || op.fAnyOperationsAborted) return false;
            // Success is judged by the item being gone, because the shell can return 0 without
            // removing it.
            return !File.Exists(path) && !Directory.Exists(path);
        }
        catch { return false; }
    }

    /// <summary>
    /// Delete one file system object, sending it to the Recycle Bin where the
    /// settings and the volume allow. Falls back to a plain delete when the
    /// shell cannot take it. Returns true if it went to the bin.
    /// </summary>
    public static bool Delete(string path, bool isDir, AppSettings? cfg = null)
    {
        // If no settings are passed they are loaded from disk on every call.
        cfg ??= AppSettings.Load();
        if (cfg.JunkToRecycleBin && VolumeCanRecycle(path) && ToRecycleBin(path))
            return true;

        // A plain delete throws when it fails, so the caller sees an exception rather than a false
        // result.
        if (isDir) Directory.Delete(path, recursive: true);
        else File.Delete(path);
        return false;
    }

    /// <summary>The notice line a cleaner shows after acting: what happened and where.</summary>
    public static string WhereText(bool recycled) => recycled
        ? "sent to the Recycle Bin"
        : "deleted for good";
}
