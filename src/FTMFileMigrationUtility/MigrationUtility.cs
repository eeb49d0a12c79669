/*
 * Declares internal delegates and an enum, plus a public enum and a public callback delegate. None
 * of these types has behavior of its own.
 */
using System.Windows.Forms;
using VistaDB.DDA;

namespace FTMFileMigrationUtility
{       
    internal delegate void ProgressStatusDelegate(string newStatus);
    internal delegate void ProgressBarDelegate(int percents);
    internal delegate void AddMessageDelegate(string newStatus);

    internal enum ThreadTask
    {
        LoadStructure,
        Migrate,
        Unzipping,
        Zipping
    }

    public enum MigrationType
    {
        WinToMac,
        MacToWin        
    }    
    
    
    /// <summary>
    /// This has the same signature as VistaDBReader.ThreadCallBack but is a distinct type, so
    /// instances do not convert between the two.
    /// </summary>
    public delegate void ThreadCallBack(int process, string text);
}
