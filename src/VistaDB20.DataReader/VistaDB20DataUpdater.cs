/*
 * Finishes a Mac-to-Windows migration: each Mac1-to-Windows method first writes the target version
 * into the Setting table, then runs the base class's UpdateTaskData. The class implements
 * IMigrationDataUpdater again, so calls made through the interface reach these hiding methods,
 * while calls through a base-class reference still reach the base versions.
 */
using VistaDB.DDA;
using VDB3DBStructure;

namespace VistaDB20.DataReader
{
    /// <summary>
    /// Converts a database migrated from Mac to Windows
    /// </summary>
    public class VistaDB20DataUpdater : FTMFileMigrationUtility.VistaDB30DataUpdater, IMigrationDataUpdater
    {
        private VistaDB20Reader _reader;

        public VistaDB20DataUpdater(VistaDB20Reader reader)
            : base(reader)
        {
            _reader = reader;
        }

        #region IMigrationDataUpdater Members

        public new void Mac1ToWin2008()
        {
            SetFileVersion(FTMVersion.FTM2008);
            UpdateTaskData();
        }

        public new void Mac1ToWin2010()
        {
            SetFileVersion(FTMVersion.FTM2010);
            UpdateTaskData();
        }

        public new void Mac1ToWin2011()
        {
            SetFileVersion(FTMVersion.FTM2011);
            UpdateTaskData();
        }

        public new void Mac2ToWin2012()
        {
            // Leaves the FileVersion row as it is and only updates the task data.
            UpdateTaskData();
        }

        #endregion

        /// <summary>
        /// Set the version of the file
        /// </summary>
        private void SetFileVersion(FTMVersion version)
        {
            IVistaDBTable tbl = _reader.DB.OpenTable("Setting", true, false);
            // Only rows whose Name is FileVersion are visible, and Last moves to the last of them.
            tbl.SetFilter("Name = 'FileVersion'", true);
            tbl.Last();
            // Writes the version text into column 2 of that row; Post then stores the change.
            tbl.Put(2, FTMVersionHelper.GetVersionString(version));
            tbl.Post();
            tbl.Close();
        }
    }
}
