/*
 * Runs the migration end to end on small databases and checks the results. Each test builds a
 * database from the embedded template with CreateDatabase, fills its rows through
 * VistaDB30Reader.WriteRecord, and zips it with Zip. Migrate then runs the Zipper and
 * DataMigrationEngine tasks in the order Unzipping, LoadStructure, Migrate, Zipping through
 * WorkingThread.ThreadProc. Every progress callback is recorded in callbacks, and any process
 * value of -1 stops the later tasks. The output is checked by unzipping the archive and reading
 * tables back with Rows and Setting. The updater tests skip the archive and call
 * VistaDB30DataUpdater directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FTMFileMigrationUtility;
using ICSharpCode.SharpZipLib.Zip;
using VDB3DBStructure;
using VistaDB;
using VistaDB.DDA;
using VistaDB.Diagnostic;
using VistaDB20.DataReader;
using VistaDBReader;
using Xunit;

// Zipper changes the process's current directory
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FTMFileMigrationUtility.Tests
{
    public class MigrationTests : IDisposable
    {
        #region Helpers
        /// <summary>
        /// A new folder for every test. xUnit creates a new instance of the class for each test
        /// method, so tests never share files.
        /// </summary>
        private string folder = Path.Combine(Path.GetTempPath(), "FTMTests" + Guid.NewGuid());
        /// <summary>
        /// Each progress callback is stored as "process text", for example "-1 Wrong file version.
        /// Migration cancelled.". Tests usually assert on the last entry.
        /// </summary>
        private List<string> callbacks = new List<string>();

        public MigrationTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The current directory is moved out of folder before it is deleted, in case a run
            // left it inside. Windows refuses to delete a directory that is some process's current
            // directory.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A database made from the template, with rows given as { table, values... }
        /// </summary>
        private string CreateDatabase(string fileName, params object[][] rows)
        {
            // Every database starts as a byte copy of the Win2010 template, even one named .ftmm.
            // GlobalResources gives the same embedded file for every version.
            string path = Path.Combine(folder, fileName);
            File.WriteAllBytes(path, GlobalResources.Win2010);
            VistaDB30Reader reader = new VistaDB30Reader(path, null);
            reader.OpenDatabase();
            foreach (object[] row in rows)
            {
                IMigrationTableReader table = reader.OpenTable((string)row[0]);
                // The first element names the table and the rest are the values in column order.
                // For example, { "Setting", 1, "ProjectID", "project-1" } writes the row (1,
                // "ProjectID", "project-1") to Setting.
                table.WriteRecord(row.Skip(1).ToArray());
                table.Close();
            }
            // Closing the database is what leaves the written rows in the file, so it must come
            // before the path is zipped or reopened.
            reader.CloseDatabase();
            return path;
        }

        private string Zip(string archiveName, params string[] entriesAndFiles)
        {
            string path = Path.Combine(folder, archiveName);
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(path)))
            {
                // The arguments alternate between an entry name and the file whose bytes it holds,
                // so the count must be even. For example, ("Family.ftm", database, "Family
                // Media/photo.jpg", photo) gives two entries.
                for (int i = 0; i < entriesAndFiles.Length; i += 2)
                {
                    zip.PutNextEntry(new ZipEntry(entriesAndFiles[i]));
                    byte[] data = File.ReadAllBytes(entriesAndFiles[i + 1]);
                    zip.Write(data, 0, data.Length);
                }
            }
            return path;
        }

        /// <summary>
        /// Runs the tasks one after the other as MainForm does, while none fails
        /// </summary>
        private void Migrate(string source, string destination, MigrationType migrationType, FTMVersion version)
        {
            Zipper zipper = new Zipper(source, destination, migrationType, version);
            // The migrated data file goes into the zipper's temp directory, named after the
            // destination with .ftmm for WinToMac and .ftm otherwise. For example, Out.ftmd
            // becomes Out.ftmm, which is the entry name the first test expects.
            string destFile = Path.Combine(zipper.TempDirectory, Path.GetFileNameWithoutExtension(destination) + (migrationType == MigrationType.WinToMac ? ".ftmm" : ".ftm"));
            try
            {
                // Each task runs only if the one before reported no -1, so a failed Unzipping
                // skips all the rest and Zipping needs both engine tasks to succeed.
                if (Run(null, zipper, ThreadTask.Unzipping))
                {
                    // The engine is built only after Unzipping succeeds, and it reads
                    // zipper.SourceDataFile at that point.
                    DataMigrationEngine engine = new DataMigrationEngine(zipper.SourceDataFile, 0, destFile, migrationType, version, true);
                    if (Run(engine, zipper, ThreadTask.LoadStructure) && Run(engine, zipper, ThreadTask.Migrate))
                    {
                        // Zipping takes the data file name and the media list from the finished
                        // migration, so both are set just before it runs.
                        zipper.DestDataFileName = destFile;
                        zipper.MediaFilesToZip = engine.MediaFiles;
                        Run(engine, zipper, ThreadTask.Zipping);
                    }
                }
            }
            finally
            {
                // Cleanup is in finally, so it runs whether a task failed, the chain stopped
                // early, or a call threw.
                zipper.Cleanup();
            }
        }

        private bool Run(DataMigrationEngine engine, Zipper zipper, ThreadTask task)
        {
            bool failed = false;
            // ThreadProc is called on the test thread instead of starting a thread. Callbacks
            // therefore arrive in order and are all recorded before Run returns. Engine is null
            // for Unzipping.
            new WorkingThread(engine, zipper, delegate(int process, string text)
            {
                callbacks.Add(process + " " + text);
                // With |=, one -1 anywhere during the task marks it failed, even if later
                // callbacks report other values.
                failed |= process == -1;
            }, task).ThreadProc();
            return !failed;
        }

        /// <summary>
        /// Extracts the archive's files into a folder: their names, in order
        /// </summary>
        private List<string> Unzip(string archive, string into)
        {
            List<string> names = new List<string>();
            using (ZipFile zip = new ZipFile(archive))
            {
                foreach (ZipEntry entry in zip)
                {
                    // Directory entries are skipped. Files under a folder, such as "Out
                    // Media/photo.jpg", get their parent folder created first.
                    if (entry.IsDirectory)
                        continue;
                    // Names are kept in archive order, because the first test compares them with
                    // an exact sequence.
                    names.Add(entry.Name);
                    string path = Path.Combine(into, entry.Name);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (Stream input = zip.GetInputStream(entry), output = File.Create(path))
                        input.CopyTo(output);
                }
            }
            return names;
        }

        private static List<object[]> Rows(IVistaDBDatabase db, string tableName, string filter)
        {
            // The column count comes from the table schema, so every row array has one slot per
            // column, read by index.
            int columns = db.TableSchema(tableName).ColumnCount;
            List<object[]> rows = new List<object[]>();
            IVistaDBTable table = db.OpenTable(tableName, true, true);
            // A null filter keeps every row, which is how most checks read a whole table.
            table.SetFilter(filter, true);
            for (table.First(); !table.EndOfTable; table.Next())
            {
                object[] row = new object[columns];
                for (int i = 0; i < columns; i++)
                    row[i] = table.Get(i);
                rows.Add(row);
            }
            table.Close();
            return rows;
        }

        private static string Setting(IVistaDBDatabase db, string name)
        {
            // Single throws unless exactly one Setting row has the name. The value is the third
            // column, following the (id, name, value) layout used in CreateDatabase.
            return Rows(db, "Setting", "Name = '" + name + "'").Single()[2].ToString();
        }

        private static VistaDB30Reader Open(string path)
        {
            VistaDB30Reader reader = new VistaDB30Reader(path, null);
            reader.OpenDatabase();
            return reader;
        }
        #endregion

        [Fact]
        public void WindowsArchiveMigratesToMac()
        {
            // The two MediaFile rows point at files with the same name, photo.jpg. One is relative
            // ("~\photo.jpg", shipped in "Family Media"), the other is an absolute path outside
            // the archive. The Task rows hold 0 and 2 in their fifth column.
            string database = CreateDatabase("Family.ftm",
                new object[] { "Setting", 1, "ProjectID", "project-1" },
                new object[] { "Setting", 2, "FileVersion", FTMVersionHelper.FTM2010FileVersion },
                new object[] { "Task", 1, "Find census", "Census", 1, 0 },
                new object[] { "Task", 2, "Visit archive", "Travel", 2, 2 },
                new object[] { "Person", 1, 10 },
                new object[] { "Person", 2, 20 },
                new object[] { "MediaFile", 1, "~\\photo.jpg" },
                new object[] { "MediaFile", 2, Path.Combine(folder, "other", "photo.jpg") });
            string photo = Path.Combine(folder, "photo.jpg");
            File.WriteAllText(photo, "a photo");
            Directory.CreateDirectory(Path.Combine(folder, "other"));
            File.WriteAllText(Path.Combine(folder, "other", "photo.jpg"), "another photo");
            string source = Zip("Family.zip", "Family.ftm", database, "Family Media/photo.jpg", photo);

            Migrate(source, Path.Combine(folder, "Out.ftmd"), MigrationType.WinToMac, FTMVersion.Mac1);

            Assert.DoesNotContain(callbacks, c => c.StartsWith("-1"));
            string result = Path.Combine(folder, "result");
            // The archive is expected to be named after the destination, Out, not the source. The
            // second photo.jpg is expected under the name photo_1.jpg.
            Assert.Equal(new[] { "Out.ftmm", "Out Media/photo.jpg", "Out Media/photo_1.jpg" }, Unzip(Path.Combine(folder, "Out.ftmd"), result));
            Assert.Equal("a photo", File.ReadAllText(Path.Combine(result, "Out Media/photo.jpg")));
            Assert.Equal("another photo", File.ReadAllText(Path.Combine(result, "Out Media/photo_1.jpg")));
            VistaDB30Reader reader = Open(Path.Combine(result, "Out.ftmm"));
            // The MediaFile paths are expected to follow the renamed files: "~\photo.jpg" and
            // "~\photo_1.jpg".
            Assert.Equal(new[] { "~\\photo.jpg", "~\\photo_1.jpg" }, Rows(reader.DB, "MediaFile", null).Select(r => r[1]));
            Assert.Equal(2, Rows(reader.DB, "Person", null).Count);
            // The fifth Task column is expected to go from 0 and 2 in the source to 2 and 0.
            Assert.Equal(new object[] { 2, 0 }, Rows(reader.DB, "Task", null).Select(r => r[4]));
            // ProjectID is only expected to differ from the source's "project-1", not to equal any
            // given value.
            Assert.NotEqual("project-1", Setting(reader.DB, "ProjectID"));
            Assert.True(reader.DB.TableSchema("Fact").Indexes.Contains("Fact_Composite_IDX"));
            reader.CloseDatabase();
        }

        [Fact]
        public void MacArchiveMigratesToWindows2011WithTheOlderPhrase()
        {
            string database = CreateDatabase("Family.ftmm",
                new object[] { "Setting", 1, "FileVersion", FTMVersionHelper.Mac1FileVersion },
                new object[] { "Task", 1, "Find census", "Census", 1, 2 });
            string source = Zip("Family.ftmd", "Family.ftmm", database);

            Migrate(source, Path.Combine(folder, "Family.zip"), MigrationType.MacToWin, FTMVersion.FTM2011);

            string dataFile = Path.Combine(folder, "result", "Family.ftm");
            Unzip(Path.Combine(folder, "Family.zip"), Path.Combine(folder, "result"));
            // Opening with the phrase GetPassword(1) must throw, so the output is keyed with
            // another phrase. VistaDB20Reader then opens it; the VistaDB20Reader shown ignores its
            // cipherType argument and passes only the name and callback.
            Assert.Throws<VistaDBException>(() => VistaDBEngine.Connections.OpenDDA().OpenDatabase(dataFile, VistaDBDatabaseOpenMode.ExclusiveReadWrite, FTMVersionHelper.GetPassword(1)));
            VistaDB20Reader reader = new VistaDB20Reader(dataFile, 0, null);
            reader.OpenDatabase();
            Assert.Equal(FTMVersionHelper.FTM2011FileVersion, Setting(reader.DB, "FileVersion"));
            // The fifth Task column goes from 2 to 0, the reverse of the WinToMac change for 0.
            Assert.Equal(0, Rows(reader.DB, "Task", null).Single()[4]);
            reader.CloseDatabase();
        }

        [Fact]
        public void ErrorsAndCancelStopTheMigration()
        {
            // "1999" is not a known Windows file version. The run is expected to end with that
            // exact message and leave no output archive.
            string database = CreateDatabase("Old.ftm", new object[] { "Setting", 1, "FileVersion", "1999" });
            Migrate(Zip("Old.zip", "Old.ftm", database), Path.Combine(folder, "Old.ftmd"), MigrationType.WinToMac, FTMVersion.Mac1);
            Assert.Equal("-1 Wrong file version. Migration cancelled.", callbacks.Last());
            Assert.False(File.Exists(Path.Combine(folder, "Old.ftmd")));

            callbacks.Clear();
            string notZip = Path.Combine(folder, "NotZip.zip");
            File.WriteAllText(notZip, "This is not a zip archive at all.");
            // A file that is not a zip archive must fail during Unzipping, and one callback must
            // mention a corrupted archive.
            Migrate(notZip, Path.Combine(folder, "NotZip.ftmd"), MigrationType.WinToMac, FTMVersion.Mac1);
            Assert.StartsWith("-1 ", callbacks.Last());
            Assert.Contains(callbacks, c => c.Contains("FTM archive may be corrupted"));

            callbacks.Clear();
            database = CreateDatabase("Odd.ftmm", new object[] { "Setting", 1, "FileVersion", "Mac9" });
            // An unknown Mac version is expected to be named in the message, and no output archive
            // is written.
            Migrate(Zip("Odd.ftmd", "Odd.ftmm", database), Path.Combine(folder, "Odd.zip"), MigrationType.MacToWin, FTMVersion.FTM2010);
            Assert.StartsWith("-1 Unknown file version: Mac9", callbacks.Last());
            Assert.False(File.Exists(Path.Combine(folder, "Odd.zip")));

            Zipper cancelled = new Zipper(notZip, Path.Combine(folder, "Cancelled.ftmd"), MigrationType.WinToMac, FTMVersion.Mac1);
            // The Odd database only gives Zipping a real data file to work on. abort is set before
            // Zipping starts, and no archive may appear afterwards.
            cancelled.DestDataFileName = database;
            cancelled.abort = true;
            Run(null, cancelled, ThreadTask.Zipping);
            cancelled.Cleanup();
            Assert.False(File.Exists(Path.Combine(folder, "Cancelled.ftmd")));
        }

        [Fact]
        public void ExtractionEndsWhenAnEntryCannotBeWritten()
        {
            string database = CreateDatabase("Clash.ftm", new object[] { "Setting", 1, "FileVersion", FTMVersionHelper.FTM2010FileVersion });
            // The archive holds a file entry "Pictures" and then "Pictures/photo.jpg". Once
            // Pictures exists as a file, no folder of that name can be made, so the second entry
            // cannot be written.
            Zipper zipper = new Zipper(Zip("Clash.zip", "Clash.ftm", database, "Pictures", database, "Pictures/photo.jpg", database),
                Path.Combine(folder, "Clash.ftmd"), MigrationType.WinToMac, FTMVersion.Mac1);
            // Unzipping runs on its own thread so the test can give it 10 seconds. abort is set
            // after the timed Join, so a hung extraction still ends and the folder can be cleaned
            // up.
            Thread unzipping = new Thread(delegate() { Run(null, zipper, ThreadTask.Unzipping); });
            unzipping.Start();
            bool ended = unzipping.Join(10000);
            zipper.abort = true;
            unzipping.Join();
            zipper.Cleanup();
            // ended records whether extraction finished within the timeout without being aborted.
            // The run is expected to finish with "100 Ready".
            Assert.True(ended);
            Assert.Equal("100 Ready", callbacks.Last());
        }

        [Fact]
        public void Win2008ToMac1ConvertsPlacesSourcesAndRevision()
        {
            // Fact column 6 refers to Assertion 7, whose second column is 70. SourceLink 1 points
            // at 7 with 0 in its third column, and SourceLink 2 points at 5 with 1.
            VistaDB30Reader reader = Open(CreateDatabase("Family.ftmm",
                new object[] { "Setting", 1, "FileVersion", FTMVersionHelper.FTM2008_2009FileVersion },
                new object[] { "Place", 1, "Paris", "g1", "g2", "g3", "g4", "France", "FR", "48.8", "2.3" },
                new object[] { "Assertion", 7, 70, "p. 1", "text", "", "", 1, "", 70 },
                new object[] { "Fact", 1, 1, 1, 1, true, "Born", 7, 0, 0, 1, "", 0, "1900", 0 },
                new object[] { "SourceLink", 1, 7, 0, 1 },
                new object[] { "SourceLink", 2, 5, 1, 1 }));
            VistaDB30DataUpdater updater = new VistaDB30DataUpdater(reader);
            Assert.Equal(FTMVersionHelper.FTM2008_2009FileVersion, updater.FileVersion);

            updater.Win2008ToMac1();

            IVistaDBTableSchema place = reader.DB.TableSchema("Place");
            Assert.Null(place["Geo1"]);
            Assert.NotNull(place["DisplayName"]);
            // The Fact's last column, 0 in the source, is expected to take the value 70 from
            // Assertion 7.
            Assert.Equal(70, Rows(reader.DB, "Fact", null).Single()[13]);
            // Only the link to Assertion 7 is expected to change, from "7 0" to "70 2"; "5 1"
            // stays as it is.
            Assert.Equal(new[] { "70 2", "5 1" }, Rows(reader.DB, "SourceLink", null).Select(r => r[1] + " " + r[2]));
            Assert.Equal("1", Setting(reader.DB, "FileRevision"));
            Assert.Equal(FTMVersionHelper.Mac1FileVersion, Setting(reader.DB, "FileVersion"));
            reader.CloseDatabase();
        }

        [Fact]
        public void Win2011ToMac1MovesFactType88AboveEveryOther()
        {
            // FactType 88 sits below the highest id, 1204. Two Fact rows point at 88 in their
            // fourth column and one points at 5.
            VistaDB30Reader reader = Open(CreateDatabase("Family.ftmm",
                new object[] { "Setting", 1, "FileVersion", FTMVersionHelper.FTM2011FileVersion },
                new object[] { "FactType", 88, "Custom" },
                new object[] { "FactType", 1204, "Other" },
                new object[] { "Fact", 1, 1, 1, 88 },
                new object[] { "Fact", 2, 2, 1, 88 },
                new object[] { "Fact", 3, 2, 1, 5 }));

            new VistaDB30DataUpdater(reader).Win2011ToMac1();

            // 88 is expected to become 1205, one above the highest id, while keeping its place
            // ahead of 1204.
            Assert.Equal(new object[] { 1205, 1204 }, Rows(reader.DB, "FactType", null).Select(r => r[0]));
            // The Fact rows that used 88 are expected to follow it to 1205, and the one using 5 is
            // unchanged.
            Assert.Equal(new object[] { 1205, 1205, 5 }, Rows(reader.DB, "Fact", null).Select(r => r[3]));
            reader.CloseDatabase();
        }
    }
}
