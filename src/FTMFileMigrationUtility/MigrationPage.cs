/*
 * Runs the migration as a chain of background threads, one per task, from Unzipping through
 * LoadStructure and Migrate to Zipping. Each worker reports through Callback with a code: a log
 * line, a status line, a progress value, an error, or 100 with "Ready", which makes NextTask start
 * the following task on that same worker thread. The zipper and engine are shared by the tasks,
 * and what one task produces is handed to them before the next starts. UI changes from the workers
 * go through Invoke, and EndChain removes the temp folder and takes the page out of its running
 * state.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using VDB3DBStructure;

namespace FTMFileMigrationUtility
{
    /// <summary>
    /// Page 2: runs Unzipping, LoadStructure, Migrate and Zipping one after the other
    /// and shows their progress, status and log.
    /// </summary>
    internal class MigrationPage : UserControl, IPage
    {
        #region Privates
        private MainForm form;
        private OptionsPage options;
        private ProgressBar progressBar;
        private Label lblStatus;
        private TextBox txtLog;

        private Zipper zipper;
        /// <summary>
        /// Null during Unzipping; created in NextTask once unzipping is done, before LoadStructure
        /// starts.
        /// </summary>
        private DataMigrationEngine engine;
        private MigrationType migrationType;
        private FTMVersion destinationVersion;
        private bool includeMedia;
        private string destDataFile;
        /// <summary>
        /// The task last started; NextTask uses it to choose the next one.
        /// </summary>
        private ThreadTask currentTask;
        private bool running;
        /// <summary>
        /// Set by Abort; NextTask checks it only when a task reports Ready, so the running task
        /// finishes or stops on its own first.
        /// </summary>
        private bool aborted;
        #endregion

        public MigrationPage(MainForm form, OptionsPage options)
        {
            this.form = form;
            this.options = options;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            progressBar = new ProgressBar();
            progressBar.SetBounds(15, 15, 545, 23);
            lblStatus = new Label();
            lblStatus.SetBounds(15, 45, 545, 18);
            txtLog = new TextBox();
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.SetBounds(15, 70, 545, 220);
            Controls.Add(progressBar);
            Controls.Add(lblStatus);
            Controls.Add(txtLog);
        }

        #region IPage
        /// <summary>
        /// The options are copied here, so changes on the options page after Next do not reach a
        /// running chain.
        /// </summary>
        public void InitPage()
        {
            txtLog.Clear();
            lblStatus.Text = string.Empty;
            progressBar.Value = 0;
            migrationType = options.MigrationType;
            destinationVersion = options.DestinationVersion;
            includeMedia = options.IncludeMedia;
            engine = null;
            aborted = false;
            running = true;
            // A new zipper for each run, so the abort flag of an earlier run does not carry over.
            zipper = new Zipper(options.SourcePath, options.DestinationPath, migrationType, destinationVersion);
            StartTask(ThreadTask.Unzipping);
        }

        public string OperationName { get { return options.OperationName; } }
        public string StepName { get { return "Step 2 of 2: migration"; } }
        public bool IsNextEnabled { get { return false; } }
        public bool IsBackEnabled { get { return !running; } }
        public bool IsHelpEnabled { get { return false; } }
        /// <summary>
        /// Cancel is disabled only while an abort is pending, so a second click cannot ask again.
        /// </summary>
        public bool IsCancelEnabled { get { return !(running && aborted); } }
        #endregion

        /// <summary>
        /// True from InitPage until the chain of tasks has ended.
        /// </summary>
        public bool IsRunning { get { return running; } }

        /// <summary>
        /// Asks the running task to stop; the chain ends at its next callback.
        /// </summary>
        public void Abort()
        {
            aborted = true;
            zipper.abort = true;
            // Before unzipping has finished there is no engine, so only the zipper is told to
            // stop.
            if (engine != null)
            {
                engine.abort = true;
            }
            AddText("Cancelling...");
            form.UpdateButtons(false);
        }

        #region Working thread
        private void StartTask(ThreadTask task)
        {
            currentTask = task;
            // The worker receives the engine and zipper as they are now, which is why the engine
            // must exist before StartTask(LoadStructure).
            WorkingThread worker = new WorkingThread(engine, zipper, new ThreadCallBack(Callback), task);
            Thread thread = new Thread(new ThreadStart(worker.ThreadProc));
            // A background thread does not keep the process alive after the window closes.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// WorkingThread's callback, on the background thread.
        /// </summary>
        private void Callback(int process, string text)
        {
            // These checks are made in order, so a progress of 100 with any text other than
            // "Ready" just moves the bar.
            if (process == int.MaxValue)
            {
                Invoke(new AddTextDelegate(AddText), text);
            }
            else if (process == int.MinValue)
            {
                Invoke(new ShowStatusDelegate(ShowStatus), text);
            }
            else if (process == -1)
            {
                EndChain("Error: " + text);
            }
            else if (process == 100 && text == "Ready")
            {
                // Called on the worker thread, so the next task's thread is started from there.
                NextTask();
            }
            else
            {
                Invoke(new ShowProcessDelegate(ShowProcess), process);
            }
        }

        /// <summary>
        /// Starts the task after the one that has just called back "Ready".
        /// It runs inside WorkingThread.ThreadProc, so what it throws comes back as an error (-1).
        /// </summary>
        private void NextTask()
        {
            if (aborted)
            {
                EndChain("Migration cancelled");
            }
            else if (currentTask == ThreadTask.Unzipping)
            {
                // Example: DestArchive "out\Family.ftmd" with WinToMac gives "<temp>\Family.ftmm";
                // the other direction gives "Family.ftm".
                destDataFile = Path.Combine(zipper.TempDirectory, Path.GetFileNameWithoutExtension(zipper.DestArchive) +
                    (migrationType == MigrationType.WinToMac ? ".ftmm" : ".ftm"));
                engine = new DataMigrationEngine(zipper.SourceDataFile, 0, destDataFile, migrationType, destinationVersion, includeMedia);
                string version;
                try
                {
                    // An unreadable version is only logged as unknown instead of ending the chain.
                    version = engine.GetCurrentVersion().ToString();
                }
                catch (ArgumentException ex)
                {
                    version = "unknown (" + ex.Message + ")";
                }
                Invoke(new AddTextDelegate(AddText), "Source version: " + version);
                StartTask(ThreadTask.LoadStructure);
            }
            else if (currentTask == ThreadTask.LoadStructure)
            {
                StartTask(ThreadTask.Migrate);
            }
            else if (currentTask == ThreadTask.Migrate)
            {
                // The zipper needs the migrated file and the engine's media list before the
                // Zipping task starts, so both are set here.
                zipper.DestDataFileName = destDataFile;
                zipper.MediaFilesToZip = engine.MediaFiles;
                StartTask(ThreadTask.Zipping);
            }
            else
            {
                // Only the end of Zipping reaches this branch; the chain ends with no message.
                EndChain(null);
            }
        }

        /// <summary>
        /// Removes the temp folder and ends the chain, with a message for the log and the status line, if any.
        /// </summary>
        private void EndChain(string message)
        {
            if (message != null)
            {
                Invoke(new AddTextDelegate(AddText), message);
                Invoke(new ShowStatusDelegate(ShowStatus), message);
            }
            // Runs on every ending: success, error or cancel.
            zipper.Cleanup();
            // Sent with true, so the Cancel button turns into Close.
            Invoke(new UpdateButtonsDelegate(Finish), true);
        }

        /// <summary>
        /// Ends the chain on the UI thread, so the window cannot close while the thread still uses it.
        /// </summary>
        private void Finish(bool isFinished)
        {
            // Cleared on the UI thread, so IsRunning and MainForm_FormClosing see the change in
            // step with the buttons.
            running = false;
            form.UpdateButtons(isFinished);
        }
        #endregion

        #region UI updates
        private void ShowProcess(int value)
        {
            // Out-of-range values are clamped: with the default range of 0 to 100, a report of 120
            // shows as 100 and one of -5 as 0.
            progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, value));
        }

        private void ShowStatus(string status)
        {
            lblStatus.Text = status;
        }

        private void AddText(string text)
        {
            txtLog.AppendText(text + Environment.NewLine);
        }
        #endregion
    }
}
