/*
 * Copies every table's rows from a source database into a newly written template database of the
 * other platform's format, then runs the version-specific conversion on the result.
 * LoadDatabaseStructure must run first. It picks a reader from migrationType, reads the source
 * structure and converts it into destDatabaseStructure, which GenerateDestinationDatabase and
 * CopyRecords index by table position alongside srcDatabaseStructure. GenerateDestinationDatabase
 * checks the source version and writes the template. It then copies rows table by table through
 * CopyRecords, applies the matching Mac/Win update step, can rewrite media links, and packs the
 * destination. Progress leaves through caller-supplied delegates, and the public abort flag is
 * polled between tables and at progress steps.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using VDB3DBStructure;
using VistaDB20.DataReader;
using VistaDBReader;

namespace FTMFileMigrationUtility
{
    class DataMigrationEngine
    {
        #region Constants
        /// <summary>
        /// The progress bar moves once per this share of all source rows. With 5,000 total rows,
        /// progressStep is 5000 * 2 / 100 = 100, so it updates every 100 copied rows.
        /// </summary>
        private const int ProgressStepPercent = 2;
        #endregion

        #region Privates
        private string sourceFile;
        private int cipherType;
        private string destFile;
        private int destinationLcid;

        /// <summary>
        /// Set from outside and read between tables and at each progress step in CopyRecords. Once
        /// it is set, GenerateDestinationDatabase returns early and skips the update, media and
        /// pack steps, though its finally block still closes the source.
        /// </summary>
        public bool abort;
        private MigrationType migrationType;
        private FTMVersion destinationVersion;
        private bool includeMedia;
        /// <summary>
        /// Filled only when includeMedia is true, from the result of UpdateMediaLinks at the end of
        /// GenerateDestinationDatabase.
        /// </summary>
        private Dictionary<string, string> mediaFiles;

        /// <summary>
        /// The two structures are parallel: index i in one describes the same table as index i in
        /// the other, because the destination is produced by Convert on the source.
        /// </summary>
        private DatabaseStructure srcDatabaseStructure;
        private DatabaseStructure destDatabaseStructure;

        /// <summary>
        /// Used only to load the structure; GenerateDestinationDatabase opens its own reader on the
        /// same file.
        /// </summary>
        private IMigrationDatabaseReader sourceReader;

        /// <summary>
        /// Set by LoadDatabaseStructure so reader progress reaches the caller through
        /// UpdateProgress. It is cleared again at the start of GenerateDestinationDatabase.
        /// </summary>
        private ThreadCallBack callback;
        #endregion

        #region Publics
		public Dictionary<string, string> MediaFiles
		{
			get { return mediaFiles; }
			set { mediaFiles = value; }
		}
		#endregion

		/// <summary>
		/// The destination locale defaults to the current culture's LCID. DestDBLcid can change it,
		/// but only before LoadDatabaseStructure, which is where Convert reads it.
		/// </summary>
		public DataMigrationEngine(string sourceFile, int cipherType, string destFile, MigrationType mt, FTMVersion destVersion, bool includeMedia)
        {
            this.sourceFile = sourceFile;
            this.cipherType = cipherType;
            this.destFile = destFile;
            destinationLcid = CultureInfo.CurrentCulture.LCID;
            migrationType = mt;
            destinationVersion = destVersion;
            this.includeMedia = includeMedia;
        }

        /// <summary>
        /// Opens the source with the cipher type given to the constructor. Reader progress is
        /// routed through UpdateProgress.
        /// </summary>
        private IMigrationDatabaseReader CreateVdb20Reader()
        {
            return new VistaDB20Reader(sourceFile, cipherType, new VistaDB20.DataReader.ThreadCallBack(UpdateProgress));
        }

        /// <summary>
        /// Unlike the 2.0 reader, this one takes no cipher type.
        /// </summary>
        private IMigrationDatabaseReader CreateVdb30Reader()
        {
            return new VistaDB30Reader(sourceFile, new VistaDBReader.ThreadCallBack(UpdateProgress));
        }

        /// <summary>
        /// WinToMac reads the source with the VistaDB 2.0 reader and MacToWin with the 3.0 reader.
        /// Any other migrationType leaves sourceReader as it was.
        /// </summary>
        public void LoadDatabaseStructure(ThreadCallBack callBack)
        {
            callback = callBack;
            switch (migrationType)
            {
                case MigrationType.WinToMac:
                    sourceReader = CreateVdb20Reader();
                    break;
                case MigrationType.MacToWin:
                    sourceReader = CreateVdb30Reader();
                    break;
            }

            srcDatabaseStructure = sourceReader.GetDatabaseStructure();
            // The migration type is passed as an int together with the destination LCID, so the
            // resulting table layouts follow both.
            destDatabaseStructure = srcDatabaseStructure.Convert((int)migrationType, destinationLcid);
        }

        /// <summary>
        /// Forwards only while a callback is set; after GenerateDestinationDatabase clears it,
        /// reader progress is dropped.
        /// </summary>
        private void UpdateProgress(int status, string message)
        {
            if (callback != null)
            {
                callback(status, message);
            }
        }

        /// <summary>
        /// Opens the source just long enough for the updater that matches the reader type to report
        /// its FileVersion string, then maps that string to the enum. The else branch handles every
        /// type other than WinToMac.
        /// </summary>
        public FTMVersion GetCurrentVersion()
        {
            IMigrationDatabaseReader reader = null;
            switch (migrationType)
            {
                case MigrationType.WinToMac:
                    reader = CreateVdb20Reader();
                    break;
                case MigrationType.MacToWin:
                    reader = CreateVdb30Reader();
                    break;
            }

            reader.OpenDatabase();
            string engineVersion = null;
            if (migrationType == MigrationType.WinToMac)
            {
                IMigrationDataUpdater updater = new VistaDB20DataUpdater(reader as VistaDB20Reader);
                engineVersion = updater.FileVersion;
                updater = null;
            }
            else
            {
                IMigrationDataUpdater updater = new VistaDB30DataUpdater(reader as VistaDB30Reader);
                engineVersion = updater.FileVersion;
                updater = null;
            }
            reader.CloseDatabase();
            return FTMVersionHelper.GetVersionEnum(engineVersion);
        }
        /// <summary>
        /// Expects destDatabaseStructure and srcDatabaseStructure from LoadDatabaseStructure, since
        /// both are indexed by the same table position throughout.
        /// </summary>
        public void GenerateDestinationDatabase(AddMessageDelegate addMessage, ProgressBarDelegate progressBar, ProgressStatusDelegate progressStatus)
        {
            // Readers created here still call UpdateProgress, but with no callback set their
            // progress goes nowhere; reporting runs through the three delegates instead.
            callback = null;

            IMigrationDatabaseReader src = null;
            if (migrationType == MigrationType.WinToMac)
            {
                src = CreateVdb20Reader();
            }
            else
            {
                src = CreateVdb30Reader();
            }

            long totalSrcTableRows = 0;
            long srcRowCount = 0;
            IMigrationTableReader destinationTable;
            // Holds one slot per destination table. -1 marks a table that could not be opened or
            // failed, and 0 is left for skipped tables.
            long[] rowsInserted = new long[destDatabaseStructure == null ? 0 : destDatabaseStructure.TableCount];
            long[] srcTableRowCount = new long[destDatabaseStructure == null ? 0 : destDatabaseStructure.TableCount];

            src.OpenDatabase();

            string engineVersion = null;
            int fileRevision = 0;
            if (migrationType == MigrationType.WinToMac)
            {
                IMigrationDataUpdater updater = new VistaDB20DataUpdater(src as VistaDB20Reader);
                engineVersion = updater.FileVersion;
                // For WinToMac only these four file versions are accepted, and any other version
                // throws before the destination file is touched. fileRevision is read only on this
                // path and stays 0 for MacToWin.
                if ((updater.FileVersion != FTMVersionHelper.FTM2008_2009FileVersion) && (updater.FileVersion != FTMVersionHelper.FTM2010FileVersion) && (updater.FileVersion != FTMVersionHelper.FTM2011FileVersion) && (updater.FileVersion != FTMVersionHelper.FTM2012FileVersion))
                {
                    addMessage("Version: " + updater.FileVersion);
                    throw new Exception("Wrong file version. Migration cancelled.");
                }
                fileRevision = updater.FileRevision;
            }
            else
            {
                // MacToWin has no version check; engineVersion only picks the Windows template
                // further down.
                IMigrationDataUpdater updater = new VistaDB30DataUpdater(src as VistaDB30Reader);
                engineVersion = updater.FileVersion;
            }

            try
            {
                progressStatus("Reading source structure...");
                // Row counts are read by source table name at each index. The total also covers
                // the Publication, Cache and Deleted tables that the copy loop skips.
                for (int i = 0, cnt = destDatabaseStructure.TableCount; i < cnt; i++)
                {
                    string tableName = srcDatabaseStructure[i].TableName;
                    srcTableRowCount[i] = src.GetTableRowCount(tableName);
                    totalSrcTableRows += srcTableRowCount[i];
                }

                // Integer division means any total below 50 rows gives 0. CopyRecords treats 0 as
                // 1, so progress then updates on every row.
                long progressStep = ((totalSrcTableRows * ProgressStepPercent) / 100);

                // Any existing destination is removed before the template bytes are written in its
                // place.
                if (File.Exists(destFile))
                {
                    File.Delete(destFile);
                }

                // For WinToMac, 2008_2009 revision 0 gets Mac2008r0, revision 1 gets Mac2009, 2011
                // gets Mac2011 and 2012 gets Mac2012. Everything else, 2010 or a 2008_2009
                // revision above 1, gets Mac2010. For MacToWin, a 2012 version gets Win2012 and
                // any other gets Win2010.
                if (migrationType == MigrationType.WinToMac)
                {
                    if (engineVersion == FTMVersionHelper.FTM2008_2009FileVersion && fileRevision < 1)
                    {
                        File.WriteAllBytes(destFile, GlobalResources.Mac2008r0);
                    }
                    else
                    {
                        if (engineVersion == FTMVersionHelper.FTM2008_2009FileVersion && fileRevision == 1)
                        {
                            File.WriteAllBytes(destFile, GlobalResources.Mac2009);
                        }
                        else
                            if (engineVersion == FTMVersionHelper.FTM2011FileVersion)
                            {
                                File.WriteAllBytes(destFile, GlobalResources.Mac2011);
                            }
                            else if (engineVersion == FTMVersionHelper.FTM2012FileVersion)
                            {
                                File.WriteAllBytes(destFile, GlobalResources.Mac2012);
                            }
                            else
                            {
                                File.WriteAllBytes(destFile, GlobalResources.Mac2010);
                            }
                    }
                }
                else
                    if (engineVersion == FTMVersionHelper.FTM2012FileVersion)
                    {
                        File.WriteAllBytes(destFile, GlobalResources.Win2012);
                    }
                    else
                    {
                        File.WriteAllBytes(destFile, GlobalResources.Win2010);
                    }

                addMessage(string.Format("Database {0} created.", destFile));

                IMigrationDatabaseReader dst;
                IMigrationDataUpdater dstUpdater;
                    // The destination is opened with the opposite engine to the source. MacToWin
                    // writes through the 2.0 reader with the same cipherType, and WinToMac through
                    // the 3.0 reader. The null callback means the destination reports no progress.
                    if (migrationType == MigrationType.MacToWin)
                {
                   VistaDB20.DataReader.VistaDB20Reader reader = new VistaDB20.DataReader.VistaDB20Reader(destFile, cipherType, null);
                    dst = reader;
                    dst.OpenDatabase();
                    VistaDB20.DataReader.VistaDB20DataUpdater updater = new VistaDB20.DataReader.VistaDB20DataUpdater(reader); 
                    dstUpdater = updater;
                }
                else
                {
                    VistaDBReader.VistaDB30Reader reader = new VistaDBReader.VistaDB30Reader(destFile, null);
                    dst = reader;
                    dst.OpenDatabase();
                    VistaDB30DataUpdater updater = new VistaDB30DataUpdater(reader);
                    dstUpdater = updater;
                }

                // Each table runs in its own try, so a failure marks that table -1, logs its name
                // and message, and the loop moves on to the next table.
                for (int i = 0, cnt = destDatabaseStructure.TableCount; i < cnt; i++)
                {
                    try
                    {
                        string tableName = destDatabaseStructure[i].TableName;
                        // The Publication, Cache and Deleted tables are never copied, and their
                        // rowsInserted slots stay 0.
                        if (tableName.Equals("Publication", StringComparison.CurrentCultureIgnoreCase))
                        {
                            continue;
                        }
                        if (tableName.Equals("Cache", StringComparison.CurrentCultureIgnoreCase))
                        {
                            continue;
                        }
                        if (tableName.Equals("Deleted", StringComparison.CurrentCultureIgnoreCase))
                        {
                            continue;
                        }

                        progressStatus("Opening table " + tableName + " ...");
                        if (abort)
                        {
                            return;
                        }

                        destinationTable = dst.OpenTable(tableName);
                        // A null from OpenTable is recorded as -1 without raising an error.
                        if (destinationTable != null)
                        {
                            try
                            {
                                addMessage(string.Empty);
                                addMessage(string.Format("Table {0} opened.", tableName));
                                progressStatus(string.Format("Inserting " + srcTableRowCount[i] + " rows into {0} table...", tableName));
                                if (abort)
                                {
                                    return;
                                }

                                // srcRowCount is passed by ref so the running count carries across
                                // tables and the progress bar shows overall progress rather than
                                // per-table progress.
                                rowsInserted[i] = CopyRecords(totalSrcTableRows, ref srcRowCount, progressStep, progressBar, addMessage, src, destinationTable, i);
                                addMessage(string.Format("Inserted {0} rows.", rowsInserted[i].ToString()));
                                if (abort)
                                {
                                    return;
                                }
                            }
                            finally
                            {
                                // The destination table is closed even when an abort check returns
                                // from inside the try.
                                destinationTable.Close();
                            }
                        }
                        else
                        {
                            rowsInserted[i] = -1;
                        }
                    }
                    catch (Exception ex)
                    {
                        rowsInserted[i] = -1;
                        addMessage(string.Format("Table {0}{1}{2}", destDatabaseStructure[i].TableName, Environment.NewLine, ex.Message));
                    }
                }
                addMessage(string.Empty);
                // mergingTo comes from the written template's FileVersion, not from the requested
                // destinationVersion. In the MacToWin branch only the FTM2012 test uses mergingTo
                // and the rest use destinationVersion, while the WinToMac branch uses mergingTo
                // throughout.
                FTMVersion mergingTo = FTMVersionHelper.GetVersionEnum(dstUpdater.FileVersion);
                if (migrationType == MigrationType.MacToWin)
                {
                    if(mergingTo == FTMVersion.FTM2012)
                    {
                        dstUpdater.Mac2ToWin2012();
                    }
                    else
                        if (destinationVersion == FTMVersion.FTM2011)
                        {
                            dstUpdater.Mac1ToWin2011();
                        }
                        else
                            if (destinationVersion == FTMVersion.FTM2008)
                            {
                                dstUpdater.Mac1ToWin2008();
                            }
                            else
                            {
                                dstUpdater.Mac1ToWin2010();
                            }
                }
                else if (migrationType == MigrationType.WinToMac)
                {
                    if (mergingTo == FTMVersion.FTM2012)
                    {
                        dstUpdater.Win2012ToMac2();
                    }
                    else
                        if (mergingTo == FTMVersion.FTM2011)
                        {
                            dstUpdater.Win2011ToMac1();
                        }
                        else
                        if (mergingTo == FTMVersion.FTM2008)
                        {
                            dstUpdater.Win2008ToMac1();
                        }
                        else
                        {
                            dstUpdater.Win2010ToMac1();
                        }
                
                }

                // Gets the destination and source paths, and its returned map replaces MediaFiles
                // for the later zipping step.
                if (includeMedia)
                {
                    MediaFiles = dstUpdater.UpdateMediaLinks(destFile, sourceFile);
                }

                addMessage("Compacting data file...");
                progressStatus("Compacting data file...");

                // Index rebuilding is skipped when the template reports FTM2012 or FTMMac2 and
                // runs for every other version.
                switch (mergingTo)
                {
                    case FTMVersion.FTM2012:
                        break;
                    case FTMVersion.FTMMac2:
                        break;
                    default:
                        dstUpdater.UpdateIndexes();
                        break;
                }
                // Both databases are closed before PackDatabase, which works on the file path with
                // the password for destinationVersion.
                src.CloseDatabase();
                dst.CloseDatabase();
                dstUpdater.PackDatabase(destFile, FTMVersionHelper.GetPassword(destinationVersion), null);
                dstUpdater = null;
            }
            catch (Exception ex)
            {
                // Logs the message and sets the failed status, then rethrows with `throw;` so
                // WorkingThread receives the original exception.
                addMessage(ex.Message);
                progressStatus("Migration failed");
                throw;
            }
            finally
            {
                // This runs on every exit from the try, including early abort returns, so on a
                // full run the source is closed here a second time.
                src.CloseDatabase();
            }
            // Reached only when the try finishes without an abort return or an exception.
            progressStatus("Migration complete");
        }

        /// <summary>
        /// Reads records shaped by destDatabaseStructure[tableIndex] from the source table named at
        /// the same index in srcDatabaseStructure, and writes each one to dest until GetRecord
        /// returns null. Returns the rows copied for this table, while copiedRowCount keeps growing
        /// across all tables.
        /// </summary>
        private long CopyRecords(long totalRowCount, ref long copiedRowCount, long progressStep, ProgressBarDelegate progressBar, AddMessageDelegate addMessage, IMigrationDatabaseReader src, IMigrationTableReader dest, int tableIndex)
        {
            string tableName = srcDatabaseStructure[tableIndex].TableName;
            IMigrationTableReader sourceTable = src.OpenTable(tableName);
            object[] recordData = null;
            long rowCount = 0;
            try
            {
                while (true)
                {
                    recordData = sourceTable.GetRecord(destDatabaseStructure[tableIndex]);
                    if (recordData == null)
                    {
                        break;
                    }

                    dest.WriteRecord(recordData);
                    rowCount++;
                    copiedRowCount = copiedRowCount + 1;
                    if (copiedRowCount > 0)
                    {
                        // With progressStep 100 and 5,000 total rows, row 2,500 reports 100 * 2500
                        // / 5000 = 50. Abort is checked only at these steps, so up to progressStep
                        // - 1 more rows can be copied after the flag is set.
                        if ((copiedRowCount % (progressStep == 0 ? 1 : progressStep)) == 0)
                        {
                            progressBar((int)((100 * copiedRowCount) / (totalRowCount == 0 ? 1 : totalRowCount)));
                            if (abort)
                            {
                                break;
                            }
                        }
                    }
                }

                return rowCount;
            }
            catch (Exception ex)
            {
                // A copy error is logged and swallowed, so the caller records the rows copied
                // before the failure as this table's count.
                addMessage(ex.Message);
            }
            finally
            {
                // The source table is closed on every path, including abort and error.
                sourceTable.Close();
            }
            return rowCount;
        }

        #region Properties
        /// <summary>
        /// Lets callers read or replace the structures between LoadDatabaseStructure and
        /// GenerateDestinationDatabase. Any replacement must keep the same table order in both,
        /// because they are matched by index.
        /// </summary>
        internal DatabaseStructure SourceDbStructure
        {
            get { return srcDatabaseStructure; }
            set { srcDatabaseStructure = value; }
        }

        internal DatabaseStructure DestinationDbStructure
        {
            get { return destDatabaseStructure; }
            set { destDatabaseStructure = value; }
        }

        /// <summary>
        /// Read only by LoadDatabaseStructure, so it must be set before that call to affect
        /// Convert.
        /// </summary>
        internal int DestDBLcid
        {
            get { return destinationLcid; }
            set { destinationLcid = value; }
        }

        #endregion

    }
}
