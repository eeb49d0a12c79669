/*
 * Converts an opened VistaDB database in place between product file formats, using the connection
 * borrowed from a VistaDB30Reader. Each Win…ToMac… method stamps a new FileVersion in the Setting
 * table where needed and ends in UpdateTaskData. Win2008ToMac1 also restructures the MasterSource,
 * Place, Fact, Assertion and SourceLink tables. The cached version and revision are filled only
 * when FileVersion is first read, and UpdateMasterSourceTable depends on that revision, so
 * FileVersion should be read before Win2008ToMac1. UpdateMediaLinks rewrites MediaFile paths and
 * returns a target-to-source map, and UpdateIndexes swaps single-column indexes for composite
 * ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VistaDB;
using VistaDB.Diagnostic;
using VistaDB.DDA;
using VistaDBReader;



namespace FTMFileMigrationUtility
{
    /// <summary>
    /// Класс, предназначенный поддержки работы с базой данных, созданной 
    /// всех версиях ПО без поддержки мульмедиа.
    /// </summary>
    public class VistaDB30DataUpdater : VDB3DBStructure.IMigrationDataUpdater
    {
        /// <summary>
        /// Borrowed from the reader and never opened or closed here, so the reader has to keep the
        /// database open for every call on this object.
        /// </summary>
        private IVistaDBDatabase _db;
        /// <summary>
        /// Null means the Setting table has not been read yet, which is what makes FileVersion call
        /// ReadFileVersion only once.
        /// </summary>
        private string _fileVersion = null;
        /// <summary>
        /// Stays 0 until ReadFileVersion runs; it becomes -1 when the FileRevision row holds
        /// exactly the same text as the FileVersion row.
        /// </summary>
        private int _fileRevision = 0;



        ///<summary>
        ///Конструктор, Создает экземпляр класса. С использованием существующего
        ///подключения к БД
        ///</summary>
        public VistaDB30DataUpdater(VistaDB30Reader reader)
        {
            // Takes whatever connection the reader holds right now, so the reader must already
            // have opened its database; a reader built from a file name and not yet opened gives
            // null here.
            _db = reader.DB;
        }

        /// <summary>
        /// Only drops the reference; the database itself stays open and remains owned by the
        /// reader.
        /// </summary>
        ~VistaDB30DataUpdater()
        {
            _db = null;
        }
        /// <summary>
        /// Получить версию файла
        /// </summary>
        public string FileVersion
        {
            get
            {
                // The first read queries the Setting table and, as a side effect, also fills
                // _fileRevision.
                if (_fileVersion == null)
                {
                    ReadFileVersion();
                }

                return _fileVersion;
            }
        }
        /// <summary>
        /// Returns the cached field only and loads nothing, so it reads 0 unless FileVersion has
        /// been read before it.
        /// </summary>
        public int FileRevision
        {
            get
            {
                return _fileRevision;
            }
        }


        /// <summary>
        /// Оптимизировать базу без проверки целостности
        /// </summary>
        /// <param name="fileName">Имя файла</param>
        /// <param name="password">Пароль</param>
        /// <param name="callback">Обработчик процесса оптимизации (прогрессбар)</param>
        public void PackDatabase(string fileName, string password, VDB3DBStructure.PackingCallBack callback)
        {
            // Packs the file by name through a separate DDA engine, independent of the _db
            // connection this object holds.
            IVistaDBEngine eng = VistaDBEngine.Connections.OpenDDA();

            eng.PackDatabase(fileName, password, false, null);
            eng = null;
        }


        private void ReadFileVersion()
        {
            // Reads column 2, the value column, of the last row whose Name is FileVersion, so when
            // several rows share that name the last one in table order wins.
            IVistaDBTable tbl = _db.OpenTable("Setting", true, false);
            tbl.SetFilter("Name = 'FileVersion'", true);
            tbl.Last();

            _fileVersion = tbl.Get(2).ToString();

            tbl.ResetFilter();

            //Получить версию файла
            tbl.SetFilter("Name = 'FileRevision'", true);
            tbl.Last();

            // Reads the value of the FileRevision row in the same way, from the last matching row.
            String fileRevString = tbl.Get(2).ToString();

            // Identical text in both rows is taken as "no real revision" and stored as -1.
            if (fileRevString == _fileVersion)
            {
                _fileRevision = -1;
            }
            else
            {
                // TryParse writes 0 when the text is not an integer, so "2" gives 2 while a
                // non-numeric value gives 0.
                Int32.TryParse(fileRevString, out _fileRevision);
            }

            tbl.ResetFilter();
            tbl.Close();
            tbl = null;
        }


        #region IMigrationDataUpdater Members


        /// <summary>
        /// Mac-to-Windows conversion is not supported by this updater; this method and the next
        /// three all throw NotSupportedException.
        /// </summary>
        public void Mac1ToWin2008()
        {
            throw new NotSupportedException();
        }

        public void Mac1ToWin2010()
        {
            throw new NotSupportedException();
        }

        public void Mac1ToWin2011()
        {
            throw new NotSupportedException();
        }

        public void Mac2ToWin2012()
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Поменять статус задач и задать новый идентификатор проекта
        /// </summary>
        protected void UpdateTaskData()
        {
            // Swaps task status 0 and 2 on every row of Task and leaves all other status values
            // untouched; int.Parse throws if column 4 holds text that is not an integer.
            IVistaDBTable tbl = _db.OpenTable("Task", true, false);
            tbl.ResetFilter();
            tbl.First();

            int taskStatus = -1;
            while (!tbl.EndOfTable)
            {
                taskStatus = int.Parse(tbl.Get(4).ToString());
                if (taskStatus == 0 || taskStatus == 2)
                {
                    // Example: status 0 is written as 2, status 2 is written as 0, and status 1 is
                    // skipped.
                    tbl.PutInt32(4, taskStatus == 0 ? 2 : 0);
                    tbl.Post();
                }

                tbl.Next();
            }

            tbl.Close();

            // Then gives the project a fresh Guid in the last ProjectID row, if one exists. Errors
            // in this step are swallowed, so task changes already posted are kept, and the table
            // is closed in every case.
            IVistaDBTable tblSetting = _db.OpenTable("Setting", true, false);
            try
            {
                try
                {
                    tblSetting.SetFilter("Name = 'ProjectID'", true);
                    if (tblSetting.RowCount > 0)
                    {
                        tblSetting.Last();
                        tblSetting.Put(2, Guid.NewGuid().ToString());
                        tblSetting.Post();
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                tblSetting.Close();
            }
        }


        /// <summary>
        /// This conversion step changes only task data and writes no version stamp.
        /// </summary>
        public void Win2012ToMac2()
        {
            UpdateTaskData();
        }

        /// <summary>
        /// Runs in this order: version stamp, task data, then moving FactType 88 to a new ID above
        /// every existing one and repointing the facts that use it.
        /// </summary>
        public void Win2011ToMac1()
        {
            IVistaDBTable tbl;

            //Поменять версию
            tbl = _db.OpenTable("Setting", true, false);
            tbl.SetFilter("Name = 'FileVersion'", true);
            tbl.Last();
            // Overwrites the value in the last FileVersion row with the text that GetVersionString
            // returns for Mac1.
            tbl.Put(2, VDB3DBStructure.FTMVersionHelper.GetVersionString(VDB3DBStructure.FTMVersion.Mac1));
            tbl.Post();
            tbl.Close();

            //Поменять данные Task
            UpdateTaskData();

            //Установить new Fact Type ID
            int newFactTypeID = 1000;
            // Scans every FactType row for the highest ID, starting from a floor of 1000. Example:
            // IDs 1, 88 and 1203 give 1203, and type 88 then becomes 1204; if all IDs are below
            // 1000, it becomes 1001.
            tbl = _db.OpenTable("FactType", true, false);
            tbl.ResetFilter();
            tbl.First();
            int curID;
            while (!tbl.EndOfTable)
            {
                // Convert.ToInt32 throws if an ID is not numeric.
                curID = System.Convert.ToInt32(tbl.Get(0).ToString());
                if (curID > newFactTypeID)
                    newFactTypeID = curID;

                tbl.Next();
            }

            // The ID is changed only when a row with ID 88 exists, as judged by EndOfTable after
            // Last().
            tbl.SetFilter("ID = 88", true);
            tbl.Last();
            if (!tbl.EndOfTable)
            {
                tbl.Put(0, ++newFactTypeID);
                tbl.Post();
            }
            tbl.ResetFilter();
            tbl.Close();



            tbl = _db.OpenTable("Fact", true, false);
            // Writes the new type ID into column 3 of every Fact row that still has FactTypeID 88.
            tbl.SetFilter("FactTypeID = 88", true);
            tbl.First();
            while (!tbl.EndOfTable)
            {
                tbl.PutInt32(3, newFactTypeID);
                tbl.Post();

                tbl.Next();
            }

            tbl.Close();
        }

        /// <summary>
        /// For this source version, only the task data changes.
        /// </summary>
        public void Win2010ToMac1()
        {
            UpdateTaskData();
        }

        public void Win2008ToMac1()
        {
            IVistaDBTable tbl;
            IVistaDBTableSchema schema;
            IVistaDBColumnAttributes attrs;


            //Поменять версию
            tbl = _db.OpenTable("Setting", true, false);
            tbl.SetFilter("Name = 'FileVersion'", true);
            tbl.Last();
            tbl.Put(2, VDB3DBStructure.FTMVersionHelper.GetVersionString(VDB3DBStructure.FTMVersion.Mac1));
            tbl.Post();
            tbl.Close();

            //Сделать обновление типовых данных
            //Они должны быть реализованы в классе реализующем интерефейс IDataUpdater
            //но из-за того что мы не можем иметь 2 подключения к одной и той же
            //БД одновременно, то мы размещаем эту функциональность в коде конвертера 
            //Update MasterSource table
            UpdateMasterSourceTable();

            //////////////////////////////////////////////
            //Update Place table
            
            schema = _db.TableSchema("Place");
            // A Geo1 column marks the old Place layout. All eight columns go in a single
            // AlterTable, and files without Geo1 skip the whole step.
            attrs = schema["Geo1"];

            if (attrs != null)
            {
                schema.DropColumn("Geo1");
                schema.DropColumn("Geo2");
                schema.DropColumn("Geo3");
                schema.DropColumn("Geo4");
                schema.DropColumn("Country");
                schema.DropColumn("Code");

                schema.DropColumn("Latitude");
                schema.DropColumn("Longitude");

                _db.AlterTable("Place", schema);
            }

            //////////////////////////////////////////////
            //Update Fact table
            //MASTER SOURCE
            schema = _db.TableSchema("Fact");
            attrs = schema["SourceLinkedCounts"];

            // The column is added only when it is missing, so running this again on a converted
            // file does not fail here.
            if (attrs == null)
            {
                schema.AddColumn("SourceLinkedCounts", VistaDBType.Int);
                schema.DefineColumnAttributes("SourceLinkedCounts", true, false, false, false, null, null);
                
                _db.AlterTable("Fact", schema);
            }

            // Fixed column positions in Fact and in Assertion. They depend on column order as it
            // stands after the AlterTable calls above.
            int iFactAssertionIDIdx = 6;
            int dateRangeFrom = 7;
            int dateRangeTo = 8;
            int place1Ref = 9;
            int note = 10;
            int masterSourceIDIdx = 13;

            int assertionIDIdx = 0;
            int assertionSourceIDIdx = 1;
            int sourceAccuracyIDIdx = 8;


            int sourceID;
            int factMasterSourceID;

            IVistaDBTable tblFact = _db.OpenTable("Fact", true, false);
            IVistaDBTable tblAssertion = _db.OpenTable("Assertion", true, false);
      
            //При совместном обновлении, старый Index был сброшен, 
            //необходимо установить новый, т.к. код ниже ищет по этому индексу
            tblAssertion.ActiveIndex = "Assertion_ID_IDX";

            // For each fact, finds the Assertion whose ID equals the fact's column 6 value and
            // copies that assertion's column 8 into the fact's column 13. Facts with no matching
            // assertion stay unchanged.
            tblFact.First();
            while (!tblFact.EndOfTable)
            {
                //Линковка к предыдущим версиям базы данных
                //Convert 2008 style master source connection
                //To the 2011 style
                sourceID = -1;

                // A non-integer value makes TryParse set sourceID to 0, so the lookup then
                // searches for ID 0.
                int.TryParse(tblFact.Get(iFactAssertionIDIdx).ToString(), out sourceID);

                int dateRangeFromID = -1;
                int.TryParse(tblFact.Get(dateRangeFrom).ToString(), out dateRangeFromID);

                int dateRangeToID = -1;
                int.TryParse(tblFact.Get(dateRangeTo).ToString(), out dateRangeToID);

                int place1RefID = -1;
                int.TryParse(tblFact.Get(place1Ref).ToString(), out place1RefID);

                string note1 = tblFact.Get(note).ToString();

                // Key text is "ID:" plus the number, for example "ID:42" for sourceID 42, looked
                // up on Assertion_ID_IDX.
                if (tblAssertion.Find("ID:" + sourceID.ToString(), "Assertion_ID_IDX", false, true))
                {
                    factMasterSourceID = -1;
                    // An unparseable value writes 0 rather than -1, because TryParse overwrites
                    // the initial -1 when it fails.
                    int.TryParse(tblAssertion.Get(sourceAccuracyIDIdx).ToString(), out factMasterSourceID);

                    tblFact.PutInt32(masterSourceIDIdx, factMasterSourceID);
                    tblFact.Post();
                }
                tblFact.Next();
            }

            //Create the translation table
            Dictionary<int, int> encodeTable = new Dictionary<int, int>((int)tblAssertion.RowCount);

            tblAssertion.First();
            while (!tblAssertion.EndOfTable)
            {
                int src1 = -1;
                int.TryParse(tblAssertion.Get(assertionIDIdx).ToString(), out src1);

                int src2 = -1;
                int.TryParse(tblAssertion.Get(assertionSourceIDIdx).ToString(), out src2);

                encodeTable.Add(src1, src2);

                tblAssertion.Next();
            }

            tblAssertion.Close();
            tblAssertion = null;

            tblFact.Close();
            tblFact = null;

            //recreate assertion table
            schema = _db.TableSchema("Assertion");
            _db.DropTable("Assertion");
            _db.CreateTable(schema, true, false);

            //Update SourceLink tables
            IVistaDBTable tblSourceLink = _db.OpenTable("SourceLink", true, false);
            // Rows with LinkTableID 0 get column 1 remapped from assertion ID to source ID and
            // column 2 set to 2. Example: with a map of {5→17}, a row holding 5 and 0 becomes 17
            // and 2; an ID missing from the map keeps its old value.
            tblSourceLink.SetFilter("LinkTableID = 0", true);
            int iAssertionIDx = 1;
            int iSourceLinkTableIdx = 2;
            tblSourceLink.First();
            while (!tblSourceLink.EndOfTable)
            {
                int sourceLinkTableIDx= -1;
                int.TryParse(tblSourceLink.Get(iSourceLinkTableIdx).ToString(), out sourceLinkTableIDx);
                if (sourceLinkTableIDx == 0)
                {
                    int assertionID = -1;
                    int.TryParse(tblSourceLink.Get(iAssertionIDx).ToString(), out assertionID);
            
                    int newAssertionID = assertionID;
                    // On a miss, TryGetValue sets newAssertionID to 0, which is why the write
                    // happens only inside the if.
                    if (encodeTable.TryGetValue(assertionID, out newAssertionID))
                    {
                        tblSourceLink.PutInt32(iAssertionIDx, newAssertionID);
                    }
                    
                    tblSourceLink.PutInt32(iSourceLinkTableIdx, 2);
                    tblSourceLink.Post();
                }

                tblSourceLink.Next();
            }

            tblSourceLink.Close();
            tblSourceLink = null;

            
            //////////////////////////////////////////////
            //Update Place table
            schema = _db.TableSchema("Place");
            // Adds an NVarChar(512) DisplayName column to Place only if it is absent.
            attrs = schema["DisplayName"];

            if (attrs == null)
            {
                schema.AddColumn("DisplayName", VistaDBType.NVarChar, 512);
                schema.DefineColumnAttributes("DisplayName", true, false, false, false, null, null);
                _db.AlterTable("Place", schema);
            }

            schema = _db.TableSchema("Place");
            attrs = schema["DisplayName"];
            // Task statuses are swapped last, after all schema and row changes.
            UpdateTaskData();
        }

        


        /// <summary>
        /// Установить значения по умолчанию
        /// </summary>
        /// <returns>True если созданы данные (т.е. этот файл создан v3.1.0.1 и выше),
        /// иначе false</returns>
        private bool UpdateMasterSourceTable()
        {
            // Acts only when MasterSource has no SourceType column. It returns true when the
            // SourceType and TemplateData columns were added during this call.
            bool createdData = false;
            //проверить новую таблицу на отсутствие создание нового набора данных 
            IVistaDBTableSchema schema = _db.TableSchema("MasterSource");
            IVistaDBColumnAttributes attrs = schema["SourceType"];
            if (attrs == null)
            {
                schema.AddColumn("SourceType", VistaDBType.Int);
                schema.DefineColumnAttributes("SourceType", true, false, false, false, null, null);
                schema.AddColumn("TemplateData", VistaDBType.NText);
                schema.DefineColumnAttributes("TemplateData", true, false, false, false, null, null);

                _db.AlterTable("MasterSource", schema);

                //создать строку с версией 1, тех или тогда не существовало
                //была версия 1, если эта версия уже есть- то он пропускается
                if (_fileRevision < 1)
                {
                    // Runs when _fileRevision is below 1, which includes -1 and the default 0 when
                    // FileVersion was never read. It appends a FileRevision row with value "1" and
                    // the next free ID: IDs 1 to 7 give 8, and an empty table gives 0.
                    IVistaDBTable tbl = _db.OpenTable("Setting", true, false);

                    int maxID = -1;
                    int curID = -1;
                    tbl.First();
                    while (!tbl.EndOfTable)
                    {
                        curID = int.Parse(tbl.Get(0).ToString());
                        if (curID > maxID)
                            maxID = curID;
                        tbl.Next();
                    }

                    tbl.Insert();

                    tbl.PutInt32(0, ++maxID);
                    tbl.PutString(1, "FileRevision");
                    tbl.PutString(2, "1");
                    tbl.Post();

                    tbl.Close();
                }

                createdData = true;
            }

            return createdData;
        }


        /// <summary>
        /// Обновление связей к медиа файлам, и возвращает список обновленных файлов
        /// </summary>
        /// <param name="destDataFile">Дата файл назначения</param>
        /// <param name="sourceDataFile">Дата файл источника</param>
        /// <returns>Список обновленных путей к файлам, если нет такого - то <b>NULL</b></returns>
        public Dictionary<string, string> UpdateMediaLinks(string destDataFile, string sourceDataFile)
        {
            // директории медиа файлов назначения и источника
            string targetMediaDirectoryName = VDB3DBStructure.FTMVersionHelper.GetMediaDirectory(Path.GetFileName(destDataFile));
            // The source media folder is placed beside the source data file, but the target media
            // directory is not combined with the destination file's folder.
            string sourceRoot = Path.Combine(Path.GetDirectoryName(sourceDataFile),
                VDB3DBStructure.FTMVersionHelper.GetMediaDirectory(Path.GetFileName(sourceDataFile)));

            // создать таблицу перевода
            Dictionary<string, string> encodeTable = new Dictionary<string, string>();

            //Пути к медиа файлам 
            const int mediaFilesMediaFileNameIDx = 1;

            //Обновить ссылки на медиа файлы
            IVistaDBTable tblFiles = _db.OpenTable("MediaFile", true, false);

            tblFiles.ResetFilter();
            tblFiles.First();

            string mediaFileName;
            int trimIndex = -1;

            try
            {
                string targetFile;
                string sourceFile;
                bool isNeedRename = false;
                while (!tblFiles.EndOfTable)
                {
                    // Column 1 of MediaFile holds the stored path.
                    mediaFileName = tblFiles.Get(mediaFilesMediaFileNameIDx).ToString();

                    // если ~\\ - свернуто здесь нет
                    trimIndex = mediaFileName.IndexOf("~\\", 0);                    

                    // -1 means no "~\" marker was found. The row is then rewritten to "~\" plus
                    // the bare file name, and the stored path itself becomes the copy source.
                    // Example: C:\Pics\a.jpg is stored as ~\a.jpg, with the target in the media
                    // directory.
                    if (trimIndex == -1)
                    {
                        #region Файл не начинается с ~$
                        targetFile = Path.Combine(targetMediaDirectoryName, Path.GetFileName(mediaFileName));
                        sourceFile = mediaFileName;
                        tblFiles.PutString(mediaFilesMediaFileNameIDx, "~\\" + Path.GetFileName(mediaFileName));
                        tblFiles.Post();
                        #endregion
                    }
                    else
                    {
                        #region Файл начинается с ~$
                        // Drops the first two characters and resolves the rest against both media
                        // folders, for example ~\a.jpg becomes <target dir>\a.jpg and
                        // <sourceRoot>\a.jpg.
                        targetFile = Path.Combine(targetMediaDirectoryName, mediaFileName.Substring(2));
                        sourceFile = Path.Combine(sourceRoot, mediaFileName.Substring(2));
                        #endregion
                    }


                    #region Перекодировка
                    // The same target with the same source (case-insensitive, current culture) is
                    // a duplicate and is not added again; a different source for the same target
                    // is a collision.
                    isNeedRename = true;
                    string decodedFile = null;
                    if (encodeTable.TryGetValue(targetFile, out decodedFile))
                    {
                        if (decodedFile.Equals(sourceFile, StringComparison.CurrentCultureIgnoreCase))
                        {
                            isNeedRename = false;
                        }
                        else
                        {
                            // столкновение -  слегка меняем имя файла 
                            int number = 0;
                            // On a collision with a.jpg it tries a_1.jpg, a_2.jpg and so on until
                            // the name is not in the map, posting each attempt so that the row
                            // keeps the last one.
                            const string PREFIX = "_";
                            string ext = Path.GetExtension(mediaFileName);
                            do
                            {
                                number++;
                                targetFile = Path.Combine(targetMediaDirectoryName, Path.GetFileNameWithoutExtension(mediaFileName) + PREFIX + number + ext);

                                tblFiles.PutString(mediaFilesMediaFileNameIDx, "~\\" + Path.GetFileName(targetFile));
                                tblFiles.Post();
                            } while (encodeTable.ContainsKey(targetFile));
                        }
                    }

                    // Records target to source for the caller to copy. An exception anywhere in
                    // the loop ends it, but entries gathered so far are kept.
                    if (isNeedRename)
                        encodeTable.Add(targetFile, sourceFile);
                    #endregion

                    tblFiles.Next();
                }
            }
            catch (Exception)
            {
            }

            
            #region Регистрация произведенных изменений
            // Returns null instead of an empty map when nothing was recorded, including when the
            // first row already failed.
            if ((encodeTable != null) && (encodeTable.Count > 0))
            {
                return encodeTable;
            }
            #endregion

            return null;
        }


    #endregion
        #region IMigrationDataUpdater Members

        
        /// <summary>
        /// Each drop or create is checked against the schema read at the start of that table's
        /// block, so the method can run again on a converted file. Fact, SourceLink, MediaLink and
        /// Note swap single-column indexes for composite ones, Person gains one index, and errors
        /// are rethrown unchanged.
        /// </summary>
        public void UpdateIndexes()
        {
            try
            {
                IVistaDBTable tbl;
                IVistaDBTableSchema schema;

                tbl = _db.OpenTable("Fact", true, false);
                schema = _db.TableSchema("Fact");

                if (schema.Indexes.Contains("Fact_FactTypeID_IDX"))
                {
                    tbl.DropIndex("Fact_FactTypeID_IDX");
                }

                if (schema.Indexes.Contains("Fact_LinkID_IDX"))
                {
                    tbl.DropIndex("Fact_LinkID_IDX");
                }

                if (schema.Indexes.Contains("Fact_LinkTableID_IDX"))
                {
                    tbl.DropIndex("Fact_LinkTableID_IDX");
                }

                if (schema.Indexes.Contains("Fact_Preferred_IDX"))
                {
                    tbl.DropIndex("Fact_Preferred_IDX");
                }


                if (!schema.Indexes.Contains("Fact_AssertionPlaceID_IDX"))
                {
                    tbl.CreateIndex("Fact_AssertionPlaceID_IDX", "AssertionPlaceID", false, false);
                }

                if (!schema.Indexes.Contains("Fact_Composite_IDX")) //LinkID,LinkTableID,Preferred,FactTypeID
                {
                    // Key columns are separated by semicolons; the two Fact composites differ only
                    // in the order of Preferred and FactTypeID.
                    tbl.CreateIndex("Fact_Composite_IDX", "LinkID;LinkTableID;Preferred;FactTypeID", false, false);
                }

                if (!schema.Indexes.Contains("Fact_Composite_Type_IDX")) //LinkID,LinkTableID,FactTypeID,Preferred
                {
                    tbl.CreateIndex("Fact_Composite_Type_IDX", "LinkID;LinkTableID;FactTypeID;Preferred", false, false);
                }

                #region PERSON
                tbl = _db.OpenTable("Person", true, false);
                schema = _db.TableSchema("Person");

                if (!schema.Indexes.Contains("Person_NameFactID_IDX"))
                {
                    tbl.CreateIndex("Person_NameFactID_IDX", "NameFactID", false, false);
                }
                #endregion

                #region SOURCELINK
                tbl = _db.OpenTable("SourceLink", true, false);
                schema = _db.TableSchema("SourceLink");

                if (schema.Indexes.Contains("SourceLink_LinkID_IDX")) //LinkID
                {                    
                    tbl.DropIndex("SourceLink_LinkID_IDX");
                }

                if (schema.Indexes.Contains("SourceLink_LinkTableID_IDX")) //LinkTableID
                {                    
                    tbl.DropIndex("SourceLink_LinkTableID_IDX");
                }

                if (!schema.Indexes.Contains("SourceLink_SourceID_IDX"))
                {
                    tbl.CreateIndex("SourceLink_SourceID_IDX", "SourceID", false, false);
                }

                if (!schema.Indexes.Contains("SourceLink_Composite_IDX")) //LinkID,LinkTableID,SourceID
                {
                    tbl.CreateIndex("SourceLink_Composite_IDX", "LinkID;LinkTableID;SourceID", false, false);
                }
                #endregion

                #region MEDIALINK
                tbl = _db.OpenTable("MediaLink", true, false);
                schema = _db.TableSchema("MediaLink");
                if (schema.Indexes.Contains("MediaLink_LinkID_IDX")) //LinkID
                {
                    tbl.DropIndex("MediaLink_LinkID_IDX");
                }

                if (schema.Indexes.Contains("MediaLink_LinkTableID_IDX")) //LinkTableID
                {
                    tbl.DropIndex("MediaLink_LinkTableID_IDX");
                }

                if (schema.Indexes.Contains("MediaLink_SourceID_IDX"))
                {
                    tbl.DropIndex("MediaLink_SourceID_IDX");
                }

                if (!schema.Indexes.Contains("MediaLink_Composite_IDX")) //LinkID,LinkTableID,MediaFileID
                {
                    tbl.CreateIndex("MediaLink_Composite_IDX", "LinkID;LinkTableID;MediaFileID", false, false);
                }
                #endregion

                #region NOTES
                tbl = _db.OpenTable("Note", true, false);
                schema = _db.TableSchema("Note");

                if (schema.Indexes.Contains("Note_LinkID_IDX")) 
                {
                    tbl.DropIndex("Note_LinkID_IDX");
                }

                if (schema.Indexes.Contains("Note_LinkTableID_IDX")) 
                {
                    tbl.DropIndex("Note_LinkTableID_IDX");
                }

                if (!schema.Indexes.Contains("Note_Composite_IDX")) //LinkID,LinkTableID
                {
                    tbl.CreateIndex("Note_Composite_IDX", "LinkID;LinkTableID", false, false);
                }
                #endregion
            }
            catch (Exception)
            {

                throw;
            }
        }


        #endregion
    }
}
