using System.IO;

namespace Cynoria.Core;
public static class History
{
    public static string Dir {get{return AppSettings.Dir;}}
    /// <summary>
    /// The name is built from today's date at each call, so a new file starts after midnight.
    /// </summary>
    public static string FilePath {get{return Path.Combine(Dir,"history-"+DateTime.Now.ToString("yyyy-MM-dd")+".log");}}
    public static void Write(string action,string detail)
    {
        // Any failure while logging is swallowed, so a write problem never reaches the user action
        // being recorded. Nothing is written once the log is switched off in Options.
        try{if(!AppSettings.Load().LogHistory)return;Directory.CreateDirectory(Dir);string line=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+"  |  "+action+"  |  "+detail+Environment.NewLine;File.AppendAllText(FilePath,line);}
        catch{}
    }
}
