/*
 * Hosts the two wizard pages in one fixed dialog and moves between them: Next saves the options
 * and shows the migration page, and Back returns to the options page. Each page reports its header
 * texts and button states through IPage, and UpdateButtons copies them onto the frame whenever a
 * page asks. Closing while a migration runs only asks it to abort and cancels the close.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FTMFileMigrationUtility
{
    /// <summary>
    /// Wizard frame: a header, the current page and the Back, Next, Help and Cancel buttons.
    /// </summary>
    internal class MainForm : Form
    {
        #region Privates
        private Label lblOperation;
        private Label lblStep;
        private Panel pagePanel;
        private Button btnBack;
        private Button btnNext;
        private Button btnHelp;
        private Button btnCancel;

        /// <summary>
        /// Both pages are built once and reused, so Back and Next show the same instances again.
        /// </summary>
        private OptionsPage optionsPage;
        private MigrationPage migrationPage;
        /// <summary>
        /// The page now on screen, which UpdateButtons reads.
        /// </summary>
        private IPage page;
        #endregion

        public MainForm()
        {
            InitializeComponent();
            optionsPage = new OptionsPage(this);
            // The migration page gets the options page itself and reads its current values when it
            // starts.
            migrationPage = new MigrationPage(this, optionsPage);
            ShowPage(optionsPage);
        }

        #region Properties
        /// <summary>
        /// The user settings; Program.Main saves them on exit.
        /// </summary>
        public Properties.Settings Settings
        {
            get { return Properties.Settings.Default; }
        }
        #endregion

        /// <summary>
        /// pagePanel is added before header and buttons because docking lays out the last-added
        /// controls first, so the Fill panel takes only the space the two docked panels leave.
        /// </summary>
        private void InitializeComponent()
        {
            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 52;
            header.BackColor = Color.White;
            lblOperation = new Label();
            lblOperation.Font = new Font(Font, FontStyle.Bold);
            lblOperation.SetBounds(10, 8, 560, 18);
            lblStep = new Label();
            lblStep.SetBounds(20, 28, 550, 18);
            header.Controls.Add(lblOperation);
            header.Controls.Add(lblStep);

            Panel buttons = new Panel();
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 45;
            btnBack = CreateButton(buttons, "< Back", 170, new EventHandler(btnBack_Click));
            btnNext = CreateButton(buttons, "Next >", 270, new EventHandler(btnNext_Click));
            btnHelp = CreateButton(buttons, "Help", 385, new EventHandler(btnHelp_Click));
            btnCancel = CreateButton(buttons, "Cancel", 485, new EventHandler(btnCancel_Click));

            pagePanel = new Panel();
            pagePanel.Dock = DockStyle.Fill;

            Controls.Add(pagePanel);
            Controls.Add(header);
            Controls.Add(buttons);
            Text = "FTM File Migration Utility";
            ClientSize = new Size(580, 400);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            FormClosing += new FormClosingEventHandler(MainForm_FormClosing);
        }

        /// <summary>
        /// All four buttons sit on one row 10 pixels from the top of the button bar and differ only
        /// in their left edge.
        /// </summary>
        private static Button CreateButton(Control parent, string text, int left, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.SetBounds(left, 10, 85, 25);
            button.Click += click;
            parent.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Puts a page in the middle and starts it.
        /// </summary>
        private void ShowPage(IPage newPage)
        {
            // A page must derive from Control as well as implement IPage, or this cast throws.
            Control control = (Control)newPage;
            control.Dock = DockStyle.Fill;
            pagePanel.Controls.Clear();
            pagePanel.Controls.Add(control);
            // The field is set before InitPage because the options page's InitPage changes the
            // direction buttons, whose handler calls UpdateButtons, which reads this field.
            page = newPage;
            page.InitPage();
            UpdateButtons(false);
        }

        /// <summary>
        /// Called by the pages whenever their state changes (through UpdateButtonsDelegate from the working thread).
        /// </summary>
        internal void UpdateButtons(bool isFinished)
        {
            lblOperation.Text = page.OperationName;
            lblStep.Text = page.StepName;
            btnBack.Enabled = page.IsBackEnabled;
            btnNext.Enabled = page.IsNextEnabled;
            btnHelp.Enabled = page.IsHelpEnabled;
            btnCancel.Enabled = page.IsCancelEnabled;
            // After a chain ends the same button reads Close; its handler is Close() either way.
            btnCancel.Text = isFinished ? "Close" : "Cancel";
        }

        #region Event handlers
        private void btnBack_Click(object sender, EventArgs e)
        {
            ShowPage(optionsPage);
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
            // The settings are stored before the migration starts, so a later Back, which runs
            // InitPage again, reloads what the user entered.
            optionsPage.SaveSettings();
            ShowPage(migrationPage);
        }

        private void btnHelp_Click(object sender, EventArgs e)
        {
            optionsPage.ShowHelp();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The first close during a run only aborts it; once the chain has finished, IsRunning
            // is false and a second Close goes through.
            if (migrationPage.IsRunning)
            {
                migrationPage.Abort();
                e.Cancel = true;
            }
        }
        #endregion
    }
}
