/*
 * Declares delegate types for void callbacks taking an int, a string, a bool, a Windows Forms
 * Button with a bool, or nothing.
 */
using System.Windows.Forms;

namespace FTMFileMigrationUtility
{
	public delegate void ShowProcessDelegate(int value);
	public delegate void ShowStatusDelegate(string status);    
    public delegate void UpdateButtonsDelegate(bool isFinished);
    /// <summary>
    /// Button here is the Windows Forms control, which is why the using directive is present.
    /// </summary>
    public delegate void SetButtonPropertyDelegate(Button button, bool enabled);
    public delegate void AddTextDelegate(string txt);
    public delegate void AddObjectToListViewDelegate();
}
