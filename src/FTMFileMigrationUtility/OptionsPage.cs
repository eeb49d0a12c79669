/*
 * Collects the direction, the two archive paths, the destination version and the media choice, and
 * exposes them as properties that MigrationPage reads when it starts. The direction radio buttons
 * rebuild the version list for that direction, and every path edit or direction change asks
 * MainForm to refresh its buttons. InitPage loads the paths and the direction from the user
 * settings, and SaveSettings writes them back when Next is clicked.
 */
using System;
using System.Windows.Forms;
using VDB3DBStructure;

namespace FTMFileMigrationUtility
{
    /// <summary>
    /// Page 1: the direction, the archives, the destination version and the media option.
    /// </summary>
    internal class OptionsPage : UserControl, IPage
    {
        #region Constants
        /// <summary>
        /// Two description|pattern pairs for the file dialogs: archives first, then all files.
        /// </summary>
        private const string ArchiveFilter = "FTM archives (*.zip;*.ftmd)|*.zip;*.ftmd|All files (*.*)|*.*";
        #endregion

        #region Privates
        private MainForm form;
        private RadioButton rbWinToMac;
        private RadioButton rbMacToWin;
        private TextBox txtSource;
        private TextBox txtDestination;
        private ComboBox cbVersion;
        private CheckBox chkMedia;
        #endregion

        public OptionsPage(MainForm form)
        {
            this.form = form;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AddLabel("Direction:", 20);
            rbWinToMac = new RadioButton();
            rbWinToMac.Text = "Windows \u2192 Mac";
            rbWinToMac.SetBounds(150, 18, 150, 22);
            rbWinToMac.CheckedChanged += new EventHandler(Direction_CheckedChanged);
            rbMacToWin = new RadioButton();
            rbMacToWin.Text = "Mac \u2192 Windows";
            rbMacToWin.SetBounds(310, 18, 150, 22);
            rbMacToWin.CheckedChanged += new EventHandler(Direction_CheckedChanged);
            Controls.Add(rbWinToMac);
            Controls.Add(rbMacToWin);

            AddLabel("Source archive:", 60);
            txtSource = AddPathBox(60, new EventHandler(btnBrowseSource_Click));
            AddLabel("Destination archive:", 100);
            txtDestination = AddPathBox(100, new EventHandler(btnBrowseDestination_Click));

            AddLabel("Destination version:", 140);
            cbVersion = new ComboBox();
            cbVersion.DropDownStyle = ComboBoxStyle.DropDownList;
            cbVersion.SetBounds(150, 137, 150, 22);
            Controls.Add(cbVersion);

            chkMedia = new CheckBox();
            chkMedia.Text = "Include media files";
            chkMedia.Checked = true;
            chkMedia.SetBounds(150, 175, 200, 22);
            Controls.Add(chkMedia);
        }

        private void AddLabel(string text, int top)
        {
            Label label = new Label();
            label.Text = text;
            label.SetBounds(15, top + 3, 130, 18);
            Controls.Add(label);
        }

        private TextBox AddPathBox(int top, EventHandler browse)
        {
            TextBox box = new TextBox();
            box.SetBounds(150, top, 315, 22);
            // Each path edit refreshes the buttons, so Next becomes enabled as soon as both boxes
            // hold text.
            box.TextChanged += new EventHandler(StateChanged);
            Button button = new Button();
            button.Text = "Browse...";
            button.SetBounds(475, top - 1, 85, 24);
            button.Click += browse;
            Controls.Add(box);
            Controls.Add(button);
            return box;
        }

        #region Properties
        /// <summary>
        /// Trimmed, so a path made only of spaces counts as empty in IsNextEnabled.
        /// </summary>
        public string SourcePath { get { return txtSource.Text.Trim(); } }
        public string DestinationPath { get { return txtDestination.Text.Trim(); } }
        /// <summary>
        /// With neither direction checked this gives MacToWin.
        /// </summary>
        public MigrationType MigrationType { get { return rbWinToMac.Checked ? MigrationType.WinToMac : MigrationType.MacToWin; } }
        /// <summary>
        /// A plain cast of the selected item; Direction_CheckedChanged always selects one once the
        /// list is filled.
        /// </summary>
        public FTMVersion DestinationVersion { get { return (FTMVersion)cbVersion.SelectedItem; } }
        public bool IncludeMedia { get { return chkMedia.Checked; } }
        #endregion

        #region IPage
        /// <summary>
        /// Setting one radio button to true fires Direction_CheckedChanged; setting the other to
        /// false when it is already unchecked fires nothing.
        /// </summary>
        public void InitPage()
        {
            txtSource.Text = form.Settings.SourcePath;
            txtDestination.Text = form.Settings.DestinationPath;
            rbWinToMac.Checked = form.Settings.MigrateFromWindowsDefault;
            rbMacToWin.Checked = !form.Settings.MigrateFromWindowsDefault;
        }

        public string OperationName
        {
            get { return "Migrate an FTM archive " + (rbWinToMac.Checked ? "from Windows to Mac" : "from Mac to Windows"); }
        }

        public string StepName { get { return "Step 1 of 2: choose the archives and the destination version"; } }
        /// <summary>
        /// Only checks that both paths are present, not that the files exist.
        /// </summary>
        public bool IsNextEnabled { get { return SourcePath.Length > 0 && DestinationPath.Length > 0; } }
        public bool IsBackEnabled { get { return false; } }
        public bool IsHelpEnabled { get { return true; } }
        public bool IsCancelEnabled { get { return true; } }
        #endregion

        /// <summary>
        /// Stores the direction and the paths in the settings.
        /// </summary>
        public void SaveSettings()
        {
            form.Settings.SourcePath = SourcePath;
            form.Settings.DestinationPath = DestinationPath;
            // Stored as the WinToMac flag, which InitPage reads back to check one of the radio
            // buttons.
            form.Settings.MigrateFromWindowsDefault = rbWinToMac.Checked;
        }

        public void ShowHelp()
        {
            MessageBox.Show(
                "Choose the direction of the migration, then the Family Tree Maker archive to migrate " +
                "(Browse... opens it) and the archive to create; a Mac archive ends in .ftmd.\n\n" +
                "Pick the Family Tree Maker version that will open the new archive and whether the " +
                "media files go with it, then click Next.",
                "FTM File Migration Utility", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        #region Event handlers
        /// <summary>
        /// Both radio buttons call this on each switch, once for the one being unchecked and once
        /// for the one being checked, and both calls build the same list from the final state.
        /// </summary>
        private void Direction_CheckedChanged(object sender, EventArgs e)
        {
            cbVersion.Items.Clear();
            if (rbWinToMac.Checked)
            {
                cbVersion.Items.AddRange(new object[] { FTMVersion.Mac1, FTMVersion.FTMMac2 });
            }
            else
            {
                // Listed oldest first, so the selection below is always the newest version for the
                // direction.
                cbVersion.Items.AddRange(new object[] { FTMVersion.FTM2008, FTMVersion.FTM2010, FTMVersion.FTM2011, FTMVersion.FTM2012 });
            }
            // Example: for Windows to Mac there are 2 items, so index 1 selects FTMMac2; for Mac
            // to Windows index 3 selects FTM2012.
            cbVersion.SelectedIndex = cbVersion.Items.Count - 1;
            form.UpdateButtons(false);
        }

        private void StateChanged(object sender, EventArgs e)
        {
            form.UpdateButtons(false);
        }

        private void btnBrowseSource_Click(object sender, EventArgs e)
        {
            Browse(new OpenFileDialog(), txtSource);
        }

        private void btnBrowseDestination_Click(object sender, EventArgs e)
        {
            Browse(new SaveFileDialog(), txtDestination);
        }

        /// <summary>
        /// The dialog is disposed when this returns, which is why each browse passes a new one.
        /// </summary>
        private void Browse(FileDialog dialog, TextBox box)
        {
            using (dialog)
            {
                dialog.Filter = ArchiveFilter;
                // Starts the dialog at the current path; Cancel leaves the box as it was.
                dialog.FileName = box.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    box.Text = dialog.FileName;
                }
            }
        }
        #endregion
    }
}
