/*
 * Runs one ThreadTask against the engine or the zipper and folds the three reporting delegates
 * into a single ThreadCallBack(int, string). The int tells the kind of report: int.MaxValue for
 * log lines, int.MinValue for status text, -1 for failure, and other values for the progress bar.
 * ThreadProc is the entry point; it reports (100, "Ready") after the task and turns any exception
 * into (-1, message) instead of letting it escape.
 */
using System;

namespace FTMFileMigrationUtility
{
    class WorkingThread
    {
        private ThreadCallBack callback;
        private DataMigrationEngine engine;
        private Zipper zipper;

        private ThreadTask task;

        /// <summary>
        /// Only the object that the task needs is used; the other may be left unused.
        /// </summary>
        internal WorkingThread(DataMigrationEngine engine, Zipper zipper, ThreadCallBack callBack, ThreadTask task)
        {
            callback = callBack;
            this.engine = engine;
            this.zipper = zipper;

            this.task = task;
        }

        private void AddMessage(string message)
        {
            if (callback != null)
            {
                callback(int.MaxValue, message);
            }
        }

        private void ProgressBar(int status)
        {
            if (callback != null)
            {
                callback(status, string.Empty);
            }
        }

        private void ProgressStatus(string status)
        {
            if (callback != null)
            {
                callback(int.MinValue, status);
            }
        }

        /// <summary>
        /// LoadStructure receives the raw callback, so reader progress reaches the caller directly.
        /// A task value outside the four handled cases does nothing but still reports Ready.
        /// </summary>
        internal void ThreadProc()
        {
            try
            {
                if (task == ThreadTask.LoadStructure)
                {
                    engine.LoadDatabaseStructure(callback);
                }
                else if (task == ThreadTask.Unzipping)
                {
                    zipper.UnZipIt(new AddMessageDelegate(AddMessage), new ProgressBarDelegate(ProgressBar), new ProgressStatusDelegate(ProgressStatus));
                }
                else if (task == ThreadTask.Zipping)
                {
                    zipper.ZipIt(new AddMessageDelegate(AddMessage), new ProgressBarDelegate(ProgressBar), new ProgressStatusDelegate(ProgressStatus));
                }
                else if (task == ThreadTask.Migrate)
                {
                    engine.GenerateDestinationDatabase(new AddMessageDelegate(AddMessage), new ProgressBarDelegate(ProgressBar), new ProgressStatusDelegate(ProgressStatus)); 
                }

                if (callback != null)
                {
                    // Also reached after an abort, because the engine and zipper return normally
                    // when they stop early.
                    callback(100, "Ready");
                }

            }
            catch (Exception ex)
            {
                if (callback != null)
                {
                    callback(-1, ex.Message);
                }
            }

        }
    }
}
