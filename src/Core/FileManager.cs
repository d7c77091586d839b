/*
 * Holds the catalogue of app features and the file-manager model: drive and entry records, plus
 * static helpers that read the file system and turn sizes into text. Drives feeds the drive list,
 * and List returns one folder's entries for display. FolderSize, Parent and UniqueTarget support
 * browsing, size totals and copying. Clipboard and ClipboardIsCut are process-wide static state
 * that callers fill and read between a copy or cut and a paste.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Cynoria.Core;
public sealed record Feature(string Id, string Name, string Desc, string Group, string Glyph, bool AlwaysOn=false, bool OnByDefault=false)
{
    public string Label{get{return Name;}}
    /// <summary>
    /// Recomputed on every read through Icons.Uri, so the pack URI follows whichever icon set
    /// Theme.IsDark selects at that moment.
    /// </summary>
    public string IconUri{get{return Icons.Uri(Id);}}
}
public static class FeatureRegistry
{
    /// <summary>
    /// The Group values in All are literal strings with the same text, so changing a constant here
    /// does not rename the groups already assigned.
    /// </summary>
    public const string Engine="Engines", Tools="Tools";
    /// <summary>
    /// List order is the display order. Only "uninstall" is AlwaysOn, while "uninstall", "forced",
    /// "autorun" and "winupdate" start OnByDefault.
    /// </summary>
    public static readonly IReadOnlyList<Feature> All=new List<Feature>{
        new Feature("uninstall","Uninstaller",      "Remove a program and scan everything it leaves behind.","Engines","🗑",true,true),
        new Feature("forced",   "Force Removal",    "For programs whose own uninstaller is missing or broken.","Engines","🔨",false,true),
        new Feature("quick",    "Batch Uninstall",  "Remove several programs in a row after one restore point.","Engines","⚡",false,false),
        new Feature("monitor",  "Install Tracker",  "Record what a program writes while it installs, so nothing is missed.","Engines","🎥",false,false),
        new Feature("storeapps","Store Apps",       "Manage Microsoft Store applications.","Engines","🏪",false,false),
        new Feature("browserext","Browser Add-ons", "Review and remove browser extensions.","Engines","🧩",false,false),
        new Feature("logs",     "Uninstall Log",    "History of everything you removed, with log files.","Engines","📋",false,false),
        new Feature("backup",   "Backup & Restore", "Multi-level backup of whatever you remove.","Engines","💾",false,false),
        new Feature("hunter",   "Target Mode",      "Point at a window or icon to target it.","Engines","🎯",false,false),
        new Feature("autorun",  "Startup Manager",  "What starts together with Windows.","Tools","🚀",false,true),
        new Feature("junk",     "Junk Cleaner",     "Leftover files and temporary data.","Tools","🧹",false,false),
        new Feature("winupdate","Windows Updates",  "Ask Windows what updates and drivers it offers. Nothing is installed here.","Tools","📥",false,true),
        new Feature("wintools", "System Tools",     "Shortcuts to useful tools built into Windows.","Tools","🛠",false,false),
        new Feature("browsers", "Browser Cleaner",  "Browsing history, cookies and cache.","Tools","🌐",false,false),
        new Feature("office",   "Office Cleaner",   "Recent documents and traces left by Microsoft Office.","Tools","📄",false,false),
        new Feature("winclean", "System Cleaner",   "Windows history, recent items and run traces.","Tools","🪟",false,false),
        new Feature("evidence", "Trace Eraser",     "Clear the evidence of what was done on this computer.","Tools","🫥",false,false),
        new Feature("shredder", "Secure Delete",    "Delete files so they cannot be recovered.","Tools","🔐",false,false),
        new Feature("sysmon",   "System Monitor",   "CPU, GPU, memory, temperatures, battery and power graphs.","Tools","📈",false,false),
        new Feature("filemanager","File Manager",   "Browse and manage files, and see the real size of folders.","Tools","🗂",false,false)
    };
    /// <summary>
    /// Exact, case-sensitive match on Id; an unknown id returns null, so callers must check.
    /// </summary>
    public static Feature ById(string id){return All.FirstOrDefault(f=>f.Id==id);}
}
public sealed record FsEntry(string Name,string FullPath,bool IsDir,long Size,DateTime Modified,bool IsHidden=false)
{
    /// <summary>
    /// Folders show no size because List builds them with Size 0; their real total comes from
    /// FolderSize.
    /// </summary>
    public string SizeText{get{return IsDir?"":Human(Size);}}
    public string Kind{get{return IsDir?(IsHidden?"Folder (hidden)":"Folder"):(IsHidden?"File (hidden)":"File");}}
    /// <summary>
    /// An entry whose time could not be read carries DateTime.MinValue and shows as "0001-01-01
    /// 00:00".
    /// </summary>
    public string ModifiedText{get{return Modified.ToString("yyyy-MM-dd HH:mm");}}
    /// <summary>
    /// Path.GetFileName returns an empty string for a root such as "D:\", so the full path is shown
    /// instead.
    /// </summary>
    public string Display{get{return Name.Length!=0?Name:FullPath;}}
    public static string Human(long b)
    {
        if(b<1024L)return b+" B";
        // Uses the current culture's decimal separator. For example, 2048 gives "2 KB", and
        // 1500000 gives 1.43 and prints "1.4 MB".
        if(b<1048576L)return (b/1024.0).ToString("0")+" KB";
        if(b<1073741824L)return (b/1048576.0).ToString("0.0")+" MB";
        return (b/1073741824.0).ToString("0.0")+" GB";
    }
}
public sealed record DriveItem(string Root,string Label,string Kind,long FreeBytes,long TotalBytes)
{
    /// <summary>0 to 100, how full the drive is.</summary>
    public double UsedPercent{get{return TotalBytes<=0?0:100.0*(TotalBytes-FreeBytes)/TotalBytes;}}
    public string Text
    {
        get
        {
            // "C:\" becomes "C:". A root made only of backslashes would trim to nothing, so the
            // untrimmed root is kept.
            string r=Root.TrimEnd('\\');if(r.Length==0)r=Root;
            if(Kind.Length>0)r=r+"  ("+Kind+")";
            // With label "System" and kind "disk" the result is "System  -  C:  (disk)".
            if(!string.IsNullOrWhiteSpace(Label))r=Label+"  -  "+r;
            return r;
        }
    }
    /// <summary>
    /// Drives whose sizes could not be read keep total 0, so they show "not ready" here.
    /// </summary>
    public string Detail{get{return TotalBytes<=0?"not ready":FsEntry.Human(FreeBytes)+" free of "+FsEntry.Human(TotalBytes);}}
    public override string ToString(){return Text;}
}
public static class FileManager
{
    /// <summary>One user's clipboard, a list of paths and whether they were cut.</summary>
    public static readonly List<string> Clipboard=new List<string>();
    /// <summary>
    /// Pairs with Clipboard, and nothing here resets either one. Whoever fills the list sets this
    /// flag, and a paste reads both.
    /// </summary>
    public static bool ClipboardIsCut;
    /// <summary>All the drives on this computer. A drive that is not ready is listed without sizes.</summary>
    public static List<DriveItem> Drives()
    {
        List<DriveItem> list=new List<DriveItem>();
        try
        {
            foreach(DriveInfo d in DriveInfo.GetDrives())
            {
                string kind="",label="";long free=0,total=0;
                // Each property read has its own catch, so one failing property leaves its default
                // ("" or 0) and the drive is still listed.
                try{label=d.VolumeLabel??"";}catch{}
                try{kind=d.DriveType==DriveType.Fixed?"disk":d.DriveType==DriveType.Removable?"removable":d.DriveType==DriveType.Network?"network":d.DriveType==DriveType.CDRom?"optical":d.DriveType==DriveType.Ram?"ram":"drive";}catch{}
                // Sizes are read only when IsReady is true, such as a card reader with no card;
                // otherwise free and total stay 0.
                try{if(d.IsReady){free=d.AvailableFreeSpace;total=d.TotalSize;}}catch{}
                list.Add(new DriveItem(d.RootDirectory.FullName,label,kind,free,total));
            }
        }catch{}
        // If enumeration fails or finds nothing, the root of the system directory is offered so
        // the UI always has one drive. "C:\" is the fallback when that root is null.
        if(list.Count==0){string r=Path.GetPathRoot(Environment.SystemDirectory)??"C:\\";list.Add(new DriveItem(r,"","disk",0,0));}
        return list;
    }
    public static string[] Roots(){return Drives().Select(d=>d.Root).ToArray();}
    public static List<FsEntry> List(string dir,bool showHidden=false)
    {
        List<FsEntry> list=new List<FsEntry>();
        // No catch around the listing: a folder that cannot be read, or is gone, throws, so the
        // caller can say why instead of showing it as empty.
        {
            foreach(string d in Directory.GetDirectories(dir))
            {
                DateTime dt=DateTime.MinValue;bool hidden=false;
                try{dt=Directory.GetLastWriteTime(d);}catch{}
                try{hidden=IsHidden(d);}catch{}
                // Hidden and system items are dropped unless showHidden is set. A failed attribute
                // read counts as not hidden.
                if(hidden&&!showHidden)continue;
                list.Add(new FsEntry(SafeName(d),d,true,0,dt,hidden));
            }
            foreach(string f in Directory.GetFiles(dir))
            {
                long size=0;DateTime dt=DateTime.MinValue;bool hidden=false;
                try{FileInfo fi=new FileInfo(f);size=fi.Length;dt=fi.LastWriteTime;}catch{}
                try{hidden=IsHidden(f);}catch{}
                if(hidden&&!showHidden)continue;
                list.Add(new FsEntry(SafeName(f),f,false,size,dt,hidden));
            }
        }
        // Sorting descending on IsDir puts folders before files, and each group is then ordered by
        // name with current-culture, case-insensitive comparison.
        return list.OrderByDescending(e=>e.IsDir).ThenBy(e=>e.Display,StringComparer.CurrentCultureIgnoreCase).ToList();
    }
    static string SafeName(string path){try{return Path.GetFileName(path)??path;}catch{return path;}}
    /// <summary>If a file or folder is marked hidden or is a system item.</summary>
    public static bool IsHidden(string path)
    {
        // System items count as hidden too, and a path whose attributes cannot be read is reported
        // as visible.
        try{FileAttributes a=File.GetAttributes(path);return a.HasFlag(FileAttributes.Hidden)||a.HasFlag(FileAttributes.System);}
        catch{return false;}
    }
    /// <summary>Walks the whole folder and adds up the size of everything inside it, so the user sees the real size.</summary>
    public static (long bytes,int files,int folders) FolderSize(string dir)
    {
        long bytes=0;int files=0,folders=0;
        // An explicit stack replaces recursion, so very deep trees cannot exhaust the call stack.
        var stack=new Stack<string>();stack.Push(dir);
        while(stack.Count>0)
        {
            string cur=stack.Pop();
            try
            {
                foreach(string f in Directory.GetFiles(cur))
                {
                    // Files or folders that cannot be read are skipped silently, so the totals
                    // cover only what was reachable.
                    try{bytes+=new FileInfo(f).Length;files++;}catch{}
                }
                foreach(string d in Directory.GetDirectories(cur))
                {
                    // The start folder is not counted. A folder holding two 100-byte files and one
                    // subfolder with a 50-byte file returns (250, 3, 1).
                    folders++;stack.Push(d);
                }
            }catch{}
        }
        return(bytes,files,folders);
    }
    public static string Parent(string dir)
    {
        // At a root, or on a bad path, the same path comes back, so going up stops at the root.
        try{DirectoryInfo d=Directory.GetParent(dir);return d==null?dir:d.FullName;}
        catch{return dir;}
    }
    /// <summary>A path that does not exist yet, adding a number to the name if the name is taken.</summary>
    public static string UniqueTarget(string dir,string name)
    {
        string target=Path.Combine(dir,name);
        if(!File.Exists(target)&&!Directory.Exists(target))return target;
        string baseName=Path.GetFileNameWithoutExtension(name);
        string ext=Path.GetExtension(name);
        for(int i=2;i<1000;i++)
        {
            string candidate=Path.Combine(dir,baseName+" ("+i+")"+ext);
            if(!File.Exists(candidate)&&!Directory.Exists(candidate))return candidate;
        }
        return target;
    }
}
