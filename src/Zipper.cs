/*
 * Extracts a source archive into a unique temp folder so its data file can be migrated, and packs
 * the migrated data file plus media files into a new archive. The constructor creates the temp
 * folder. UnZipIt sets DestDataFileName and SourceDataFile, and ZipIt later reads DestDataFileName
 * and MediaFilesToZip. During extraction the first entry whose name contains ".ftm" is renamed
 * after the source archive, and directories starting with its old base name are moved to match.
 * Both methods poll the public abort flag and delete what they produced when it is set, and
 * Cleanup, also run by the finalizer, removes the temp folder.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Generic;
using VDB3DBStructure;
using System.Management;

namespace FTMFileMigrationUtility
{
    class Zipper
    {

        #region Privates
        private MigrationType migrationType;
        private FTMVersion destinationVersion;
        /// <summary>
        /// Filled by CalculateSourceSizes from the entry headers. The uncompressed total drives
        /// both the disk-space check and the extraction progress step.
        /// </summary>
        private long sourceUncompressedDataSize = 0;
        private long sourceArchiveSize = 0;

        private string sourceArchive;
        private string sourceDataFile;
        private string destinationArchive;
        private string destDataFileName;
        private string tempDirectory;

        /// <summary>
        /// Polled per entry and per buffer while extracting and archiving.
        /// </summary>
        public bool abort;

        /// <summary>
        /// The key is the entry name used inside the new archive and the value is the path of the
        /// file on disk.
        /// </summary>
        public Dictionary<string, string> MediaFilesToZip;
        /// <summary>
        /// Stays all zeros; AddFileToArchive writes it to pad an entry whose declared size was not
        /// reached before an abort.
        /// </summary>
        private byte[] buffer = new byte[1000];
        #endregion

        #region Properties
        public string SourceArchive
        {
            get { return sourceArchive; }
            set { sourceArchive = value; }
        }

        public string SourceDataFile
        {
            get { return sourceDataFile; }
            set { sourceDataFile = value; }
        }

        public string DestArchive
        {
            get { return destinationArchive; }
            set { destinationArchive = value; }
        }

        public string DestDataFileName
        {
            get { return destDataFileName; }
            set { destDataFileName = value; }
        }

        public string TempDirectory
        {
            get { return tempDirectory; }
            set { tempDirectory = value; }
        }
        #endregion

        public Zipper(string srcArchive, string destArchive, MigrationType mt, FTMVersion destVersion)
        {
            SourceArchive = srcArchive;
            DestArchive = destArchive;
            migrationType = mt;
            destinationVersion = destVersion;

            // The temp folder exists from construction on, before any extraction.
            CreateTempDirectory();
        }

        ~Zipper()
        {
            Cleanup();
        }

        /// <summary>
        /// Only IOException is swallowed; other exceptions from the delete propagate to the caller,
        /// or to the finalizer thread when run from there.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                if (TempDirectory != null && Directory.Exists(TempDirectory))
                {
                    Directory.Delete(TempDirectory, true);
                }
            }
            catch (IOException)
            {
            }
        }

        public void CreateTempDirectory()
        {
            // The literal "FTM\\" ends with a separator, so the GUID becomes a subfolder:
            // <temp>\FTM\<guid>. CreateDirectory also creates the FTM folder if it is missing.
            TempDirectory = Path.Combine(Path.GetTempPath(), "FTM\\") + Guid.NewGuid().ToString();
            Directory.CreateDirectory(TempDirectory);
        }

        public void UnZipIt(AddMessageDelegate addMessage, ProgressBarDelegate progressBar, ProgressStatusDelegate progressStatus)
        {
            addMessage("Temp directory: " + TempDirectory);
            addMessage("Starting archive extraction");

            try
            {
                CalculateSourceSizes(SourceArchive);
                // AvailableDiskSpace returns 0 for a UNC temp path, so that case always fails this
                // check.
                long tempFreeSpace = Convert.ToInt64(AvailableDiskSpace(TempDirectory));
                if (tempFreeSpace <= 0 || tempFreeSpace < sourceUncompressedDataSize)
                {
                    addMessage("Archive size: " + sourceUncompressedDataSize + "; Temp disk space: " + tempFreeSpace);
                    throw new Exception("Not enough disk space in temp folder to extract FTM archive for migration.");
                }

                // For 50,000,000 uncompressed bytes the step is 500,000, so processedSize /
                // progressBarStep reaches 100 when everything has been read.
                int progressBarStep = Convert.ToInt32(this.sourceUncompressedDataSize / 100);

                // A ".FTMD" source gives a ".ftmm" data file and any other extension gives ".ftm".
                // For example, Tree.ftmd becomes <temp>\Tree.ftmm.
                string dbExtension = Path.GetExtension(SourceArchive).ToUpper() == ".FTMD" ? ".ftmm" : ".ftm";
                DestDataFileName = Path.Combine(TempDirectory, Path.GetFileNameWithoutExtension(SourceArchive)) + dbExtension;

                // Extraction writes to relative paths, so the process-wide current directory is
                // moved to the temp folder.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(DestDataFileName));
                try
                {
                    string newDataFileName = Path.GetFileName(DestDataFileName);

                    // Removes everything from the last ".ftm" on, so "Tree.ftmm" gives "Tree";
                    // this becomes the new prefix for media folders.
                    string dataFileBase = newDataFileName;
                    if (dataFileBase.LastIndexOf(".ftm", StringComparison.CurrentCultureIgnoreCase) > -1)
                    {
                        dataFileBase = dataFileBase.Substring(0, dataFileBase.LastIndexOf(".ftm", StringComparison.CurrentCultureIgnoreCase));
                    }

                    string dataFileName = null;
                    int processedSize = 0;

                    List<string> extractedFiles = new List<string>();
                    List<string> failedFiles = new List<string>();
                    int badFiles = 0;
                    // Each pass reopens the archive from the start. Entries already extracted
                    // (matched by path) or already failed (matched by file name) are skipped, so a
                    // pass writes only what is left.
                    bool retry = true;
                    while (retry && !abort)
                    {
                        retry = false;
                        int filesDone = extractedFiles.Count + failedFiles.Count;
                        using (ZipInputStream s = new ZipInputStream(File.OpenRead(SourceArchive)))
                        {
                            bool dataIsExtracted = false;
                            ZipEntry entry;
                            try
                            {
                                while ((entry = s.GetNextEntry()) != null)
                                {
                                    if (abort)
                                    {
                                        break;
                                    }

                                    string extractedDirectory = Path.GetDirectoryName(entry.Name);
                                    string extractedFile = Path.GetFileName(entry.Name);

                                    // The first entry whose name contains ".ftm" is taken as the
                                    // data file. Its text before the last ".ftm" is saved as the
                                    // old base name, and it is written under newDataFileName, with
                                    // SourceDataFile pointing at the result.
                                    if (!dataIsExtracted && extractedFile.LastIndexOf(".ftm", StringComparison.CurrentCultureIgnoreCase) > -1)
                                    {
                                        dataFileName = extractedFile.Substring(0, extractedFile.LastIndexOf(".ftm", StringComparison.CurrentCultureIgnoreCase));
                                        extractedFile = newDataFileName;
                                        dataIsExtracted = true;
                                        SourceDataFile = Path.Combine(TempDirectory, extractedFile);
                                    }

                                    if (dataFileName != null)
                                    {
                                        // With the data entry "Smith.ftm" and dataFileBase "Tree",
                                        // the directory "Smith Media" becomes "Tree Media". The
                                        // match is case-insensitive and only at the start of the
                                        // directory.
                                        if (extractedDirectory.IndexOf(dataFileName, StringComparison.CurrentCultureIgnoreCase) == 0)
                                        {
                                            extractedDirectory = dataFileBase + extractedDirectory.Substring(dataFileName.Length);
                                        }
                                    }

                                    string completePath = extractedDirectory.Length > 0 ? extractedDirectory + System.IO.Path.DirectorySeparatorChar + extractedFile : extractedFile;

                                    // Entries whose resolved file or directory would land outside
                                    // the temp folder are skipped without a message.
                                    if (!IsInsideTempDirectory(completePath) ||
                                        (extractedDirectory.Length > 0 && !IsInsideTempDirectory(extractedDirectory)))
                                    {
                                        continue;
                                    }

                                    if (extractedDirectory.Length > 0)
                                    {
                                        Directory.CreateDirectory(extractedDirectory);
                                    }

                                    addMessage("Extracting " + extractedFile);
                                    progressStatus("Extracting " + extractedFile);

                                    // Directory-only entries have an empty file name and create
                                    // folders only.
                                    if (extractedFile != string.Empty &&
                                        !extractedFiles.Contains(completePath) &&
                                        !failedFiles.Contains(extractedFile))
                                    {
                                        try
                                        {
                                            using (FileStream streamWriter = File.Create(completePath))
                                            {
                                                int size = 40960;
                                                byte[] data = new byte[40960];

                                                while (true)
                                                {
                                                    size = s.Read(data, 0, data.Length);
                                                    // processedSize is not reset between passes, so
                                                    // bytes read again on a retry also count toward the
                                                    // progress value.
                                                    processedSize += size;
                                                    progressBar(processedSize / progressBarStep);
                                                    if (size > 0)
                                                    {
                                                        streamWriter.Write(data, 0, size);
                                                    }
                                                    else
                                                    {
                                                        break;
                                                    }
                                                }
                                                // A path is recorded only after its whole stream has
                                                // been copied, so a later pass can retry a file that
                                                // broke partway.
                                                extractedFiles.Add(completePath);
                                            }
                                            try
                                            {
                                                // Copies the entry's timestamp onto the file;
                                                // failing to set it does not fail the extraction.
                                                FileInfo file = new FileInfo(completePath);
                                                file.CreationTime = entry.DateTime;
                                                file.LastWriteTime = entry.DateTime;
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }
                                        catch
                                        {
                                            // A file that fails to write triggers another pass.
                                            // Its name is recorded so that pass skips it, and any
                                            // partial file is deleted.
                                            retry = true;
                                            badFiles++;
                                            failedFiles.Add(extractedFile);
                                            if (File.Exists(completePath))
                                            {
                                                File.Delete(completePath);
                                            }
                                        }
                                    }
                                }
                            }
                            catch
                            {
                                // reopening helps only if this pass got further than the last one
                                retry = extractedFiles.Count + failedFiles.Count > filesDone;
                                badFiles++;
                            }
                        }
                    }

                    if (abort)
                    {
                        // An abort removes every file extracted so far; individual delete failures
                        // are ignored.
                        foreach (string fileName in extractedFiles)
                        {
                            try
                            {
                                File.Delete(fileName);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else
                    {
                        addMessage("Extraction finished");
                        progressStatus("Unzipping finished");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from this inner block, ZipException included, is logged as a
                    // warning and swallowed, so the caller carries on.
                    addMessage("Unzipping warning: " + ex.Message);
                }
            }
            catch (ZipException ex)
            {
                // Only ZipExceptions raised before the inner try, such as from
                // CalculateSourceSizes, reach this handler; the disk-space exception passes
                // through it unchanged.
                addMessage("FTM archive may be corrupted. Unable to proceed with migration.");
                throw ex;
            }
        }

        /// <summary>
        /// Sets abort for the extraction and archiving loops to see.
        /// </summary>
        void btnCancel_Click(object sender, EventArgs e)
        {
            abort = true;
        }

        private bool IsInsideTempDirectory(string relativePath)
        {
            // The trailing separator keeps a sibling folder such as "<guid>x" from passing the
            // prefix test.
            string basePath = Path.GetFullPath(TempDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Resolving against TempDirectory collapses ".." segments, so a path such as "..\\x"
            // ends up outside the base and fails the test.
            string fullPath = Path.GetFullPath(Path.Combine(TempDirectory, relativePath));
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads only the entry headers in one pass over the archive and resets both totals first.
        /// </summary>
        private void CalculateSourceSizes(string szSourceArchive)
        {
            sourceArchiveSize = 0;
            sourceUncompressedDataSize = 0;
            using (ZipInputStream s = new ZipInputStream(File.OpenRead(szSourceArchive)))
            {
                ZipEntry entry;
                while ((entry = s.GetNextEntry()) != null)
                {
                    sourceArchiveSize += entry.CompressedSize;
                    sourceUncompressedDataSize += entry.Size;
                }
            }
        }

        public void ZipIt(AddMessageDelegate addMessage, ProgressBarDelegate progressBar, ProgressStatusDelegate progressStatus)
        {
            addMessage("Creating archive: " + DestArchive);

            string mediaDirectory = FTMVersionHelper.GetMediaDirectory(DestDataFileName);

            int progressBarStep = 1;
            if (MediaFilesToZip != null && MediaFilesToZip.Count > 0)
            {
                // With 499 media files the step is 500 / 100 = 5, so the bar reaches 499 / 5 = 99
                // before the final 100. Below 199 files the step is clamped to 1 and the bar shows
                // the file count.
                progressBarStep = (MediaFilesToZip.Count + 1) / 100;
            }
            if (progressBarStep < 1)
            {
                progressBarStep = 1;
            }

            progressBar(0);

            progressStatus("Adding " + Path.GetFileName(DestDataFileName));
            addMessage("Adding " + Path.GetFileName(DestDataFileName));
            ZipOutputStream destArchive = new ZipOutputStream(File.Create(DestArchive));

            // The data file is stored at the archive root under its bare file name.
            AddFileToArchive(destArchive, Path.GetFileName(DestDataFileName), DestDataFileName);

            if (!abort && MediaFilesToZip != null && MediaFilesToZip.Count > 0)
            {
                DirectoryInfo dir = new DirectoryInfo(mediaDirectory);
                string mediaFolderName = dir.Name;

                // An explicit folder entry, named after the last segment of the media directory
                // with a trailing backslash, is written before the media files.
                ZipEntry dirEntry = new ZipEntry(mediaFolderName + "\\");
                destArchive.PutNextEntry(dirEntry);

                string newFileName;
                int filesProcessed = 0;
                foreach (string fileName in MediaFilesToZip.Keys)
                {
                    if (abort)
                    {
                        break;
                    }
                    newFileName = MediaFilesToZip[fileName];
                    progressStatus("Adding " + Path.GetFileName(fileName));
                    addMessage("Adding " + Path.GetFileName(fileName));
                    // Each media file is stored under its key as the entry name, with content read
                    // from its value path.
                    AddFileToArchive(destArchive, fileName, newFileName);

                    progressBar(++filesProcessed / progressBarStep);
                }
            }
            // Closing writes the archive's central directory; on abort the finished archive is
            // then deleted.
            destArchive.Close();

            if (abort)
            {
                File.Delete(DestArchive);
            }
            else
            {
                progressBar(100);
                progressStatus("Migration complete");
                addMessage("Archival finished");
            }

        }

        /// <summary>
        /// A missing file, or an abort already set, writes no entry at all. Otherwise the entry's
        /// size is declared up front from the file length.
        /// </summary>
        private void AddFileToArchive(ZipOutputStream archive, string fileName, string filePath)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(filePath);

                ZipEntry entry = new ZipEntry(fileName);

                if (fileInfo.Exists && !abort)
                {
                    entry.DateTime = fileInfo.LastWriteTime;
                    entry.Size = fileInfo.Length;

                    archive.PutNextEntry(entry);

                    FileStream stream = File.OpenRead(filePath);

                    byte[] data = new byte[40960];
                    int size = 0;
                    long bytesLeftToWrite = fileInfo.Length;
                    do
                    {
                        size = stream.Read(data, 0, data.Length);
                        archive.Write(data, 0, size);
                        bytesLeftToWrite -= size;
                        if (abort)
                        {
                            // Because the size was declared up front, an abort pads the rest with
                            // zeros from buffer so the bytes written match it. The last
                            // subtraction can go below zero, which ends the loop.
                            while (bytesLeftToWrite > 0)
                            {
                                archive.Write(buffer, 0, bytesLeftToWrite < buffer.Length ? (int)bytesLeftToWrite : buffer.Length);
                                bytesLeftToWrite -= buffer.Length;
                            }
                            stream.Close();
                            return;
                        }
                    } while (size > 0);

                    stream.Close();
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Walks mediaFolder recursively, files first and then subfolders, and stores each file
        /// under its bare name, so folder structure is not kept in the archive. It stops on abort.
        /// </summary>
        private void ZipMediaFiles(ZipOutputStream archive, string mediaFolder)
        {
            if (Directory.Exists(mediaFolder))
            {
                string[] fileList = Directory.GetFiles(mediaFolder);
                foreach (string fileName in fileList)
                {
                    if (abort)
                    {
                        return;
                    }
                    AddFileToArchive(archive, Path.GetFileName(fileName), fileName);
                }

                string[] dirList = Directory.GetDirectories(mediaFolder);
                foreach (string directory in dirList)
                {
                    if (abort)
                    {
                        break;
                    }
                    ZipMediaFiles(archive, directory);
                }
            }
        }

        /// <summary>
        /// Counts files recursively in folder and all its subfolders; a missing folder counts as 0.
        /// </summary>
        private int CalculateNumberOfMediaFiles(string folder)
        {
            int mediaFilesCount = 0;
            if (Directory.Exists(folder))
            {
                mediaFilesCount = Directory.GetFiles(folder).Length;
                string[] fileList = Directory.GetDirectories(folder);
                foreach (string fileName in fileList)
                {
                    mediaFilesCount += CalculateNumberOfMediaFiles(fileName);
                }
            }
            return mediaFilesCount;
        }

        /// <summary>
        /// Takes the first two characters as the drive ID, such as "C:", and reads FreeSpace from
        /// the WMI Win32_LogicalDisk for that drive. A path starting with "\\" returns 0 without a
        /// query.
        /// </summary>
        public static ulong AvailableDiskSpace(string directory)
        {
            string driveString = directory.Substring(0, 2);
            if (driveString == @"\\")
            {
                return 0;
            }

            ManagementObject driveInfo = new ManagementObject(string.Format("Win32_LogicalDisk.DeviceID='{0}'", driveString));
            driveInfo.Get();
            return Convert.ToUInt64(Convert.ToDouble(driveInfo["FreeSpace"]));
        }
    }
}
