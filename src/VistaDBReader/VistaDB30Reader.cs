/*
 * Describes the structure of a VistaDB database through the DDA engine and exposes the open
 * connection for other code. It either opens a file by name, trying stored passwords in turn, or
 * wraps a database that is already open. GetDatabaseStructure reopens the database, collects
 * table, column, index, constraint, foreign-key and view descriptions, and then closes it again.
 * OpenTable requires an open database and returns a VistaDB30TableReader over the shared
 * connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using VistaDB;
using VistaDB.Provider;
using System.Data;
using VistaDB.DDA;
using VDB3DBStructure;
using System.Text;
using VistaDB.Diagnostic;



namespace VistaDBReader
{
    /// <summary>
    /// Класс, предназначенный поддержки работы с базой данных, созданной 
    /// ПО без поддержки мульмедиа.
    /// </summary>
    public class VistaDB30Reader:IMigrationDatabaseReader
    {
        #region fields

        


        /// <summary>
        /// Соединение с базой данных
        /// </summary>
        private IVistaDBDatabase _db = null;

        /// <summary>
        /// Имя базы данных
        /// </summary>
        private string _databaseName;

        /// <summary>
        /// Метод-обработчик, для оповещения прогресса работы
        /// </summary>
        private ThreadCallBack _callBack;

        #endregion

        /// <summary>
        /// Null until OpenDatabase runs when the reader was built from a file name;
        /// VistaDB30DataUpdater takes its connection from this property.
        /// </summary>
        public IVistaDBDatabase DB
        {
            get
            {
                return _db;
            }
        }

        #region Constructors

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="databaseName">Имя базы данных</param>
        /// <param name="callBack">Метод-обработчик, для оповещения прогресса работы</param>
        public VistaDB30Reader(string databaseName, ThreadCallBack callBack)
        {
            // Only stores the values; nothing is opened until OpenDatabase is called.
            _databaseName = databaseName;
            _callBack = callBack;
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="db">Открытое соединение с базой данных</param>
        public VistaDB30Reader(IVistaDBDatabase db)
        {
            // Rejects a null or already-closed database up front; this constructor leaves the
            // database name and the callback unset.
            if ((db == null) || (db.IsClosed))
                throw new ArgumentNullException("Database can't be null and should be opened");
            
            _db = db;
        }

        #endregion

        #region IMigrationReader members

        /// <summary>
        /// Получить структуры базы данных.
        /// </summary>
        /// <returns>Структуры базы данных.</returns>
        public DatabaseStructure GetDatabaseStructure()
        {
            try
            {
                // Always opens a new connection by name, replacing any connection passed to the
                // second constructor.
                OpenDatabase();

                if ((_db == null) || (_db.IsClosed))
                    throw new ArgumentNullException("Database can't be null reference and should be opened");

                #region Получение информации о базе данных

                ArrayList tableList = new ArrayList();
                TableStructure[] tableStructure = null;
                ViewStructure[] viewStructures = null;

                //Общие данные - базы
                int lcid = _db.Culture.LCID;
                // Database-wide settings are captured before any table is read.
                bool casesensitive = _db.CaseSensitive;
                string databasedescription = _db.Description;
                int pagesize = _db.PageSize;

                // Get a list of tables from database.
                tableList = _db.EnumTables();
                // One entry per table, in the order EnumTables returns them.
                tableStructure = new TableStructure[tableList.Count];

                // Enumerate the tables.
                for (int i = 0; i < tableList.Count; i++) 
                    tableStructure[i] = GetTableStructure(tableList[i].ToString());

                // Views are read while the connection is still open. The connection is closed
                // right after, so callers that need DB later must call OpenDatabase again.
                viewStructures = GetViewStructure();
                CloseDatabase();

                #endregion
                //Создание объекта результата
                DatabaseStructure tr = new DatabaseStructure(tableStructure, viewStructures, lcid, casesensitive, databasedescription, pagesize);

                return tr;
            }
            catch(VistaDBException ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Открыть базу данных
        /// </summary>
        public void OpenDatabase()
        {
            //Пароли которыи мы существовали раньше
            //Надо нам их испольовать сначало последний- после первый 
            int numberOfTries = 2;

            // numberOfTries starts at 2, so the first attempt uses GetPassword(1) and the second
            // uses GetPassword(0). Only a message containing "Invalid password" leads to a retry;
            // any other VistaDB error, or a failure on the last password, is rethrown.
            do
            {
                try
                {
                    //Пытаемся открыть базу данных
                    IVistaDBEngine eng = VistaDBEngine.Connections.OpenDDA();
                    // Opens in ExclusiveReadWrite mode, so no other connection can share the file
                    // while this one is open.
                    _db = eng.OpenDatabase(_databaseName, VistaDBDatabaseOpenMode.ExclusiveReadWrite, FTMVersionHelper.GetPassword(--numberOfTries));
                }
                catch (VistaDBException exc)
                {
                    //Если пароль неправильный - пытаемся использовать следующий
                    bool isPasswdError = exc.Message.Contains("Invalid password");

                    //если это не ошибка пароля, или не оставалось паролей 
                    //генерируем исключения
                    if ((numberOfTries == 0) || (!isPasswdError))
                        throw;

                    // Jumps to the while(true) test and so starts the next attempt with the
                    // decremented counter.
                    continue;
                }

                //он выходит из цикла, если или открыты базы
                //или была иная ошибка не связанная с паролем
                break;

            } while (true);

        }

        /// <summary>
        /// Закрыть базу данных
        /// </summary>
        public void CloseDatabase()
        {
            // Throws if the database was never opened, because _db is still null then.
            _db.Close();
        }


        /// <summary>
        /// VistaDB errors propagate to the caller, while any other failure while creating the
        /// reader results in null.
        /// </summary>
        public IMigrationTableReader OpenTable(string tblName)
        {
            try
            {
                if ((_db == null) || (_db.IsClosed))
                    throw new ArgumentNullException("Database can't be null reference and should be opened");

                return new VistaDB30TableReader(_db, tblName);
            }

            catch (VistaDBException e)
            {
                throw e;
            }
            catch
            {
                // не смогли создать
            }

            return null;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Получить структуры представлений
        /// </summary>
        /// <returns></returns>
        private ViewStructure[] GetViewStructure()
        {
            ViewStructure[] viewStructures = null;
            // Runs "SELECT * FROM GetViews()" through an ADO.NET connection that wraps the same
            // database. Columns 0 and 1 of each row become the first two ViewStructure values, and
            // the third is empty.
            using (VistaDBConnection vCon = new VistaDBConnection(_db))
            {
                using (VistaDBDataAdapter adapter = new VistaDBDataAdapter("SELECT * FROM GetViews()", vCon))
                {
                    using (DataTable tbl = new DataTable())
                    {
                        adapter.Fill(tbl);

                        viewStructures = new ViewStructure[tbl.Rows.Count];

                        int i = 0;
                        foreach (DataRow row in tbl.Rows)
                        {
                            viewStructures[i] = new ViewStructure(row[0].ToString(), row[1].ToString(), string.Empty);
                            i++;
                        }
                    }
                }
            }


            return viewStructures;
        }


        #region Create table structure
        /// <summary>
        /// Вычисления количества записей в таблице
        /// </summary>
        /// <param name="tblName">Имя таблицы</param>
        /// <returns>Количество записей в таблице</returns>
        public long GetTableRowCount(string tblName)
        {
            // Opens a temporary table handle only to read RowCount, and disposes it straight
            // afterwards.
            using (IVistaDBTable tbl = _db.OpenTable(tblName, true, true))
                return tbl.RowCount;

        }


        /// <summary>
        /// Создать структуру таблицы
        /// </summary>
        /// <param name="tableName">Имя таблицы</param>
        /// <returns></returns>
        private TableStructure GetTableStructure(string tableName)
        {
            IVistaDBTableSchema tbl = _db.TableSchema(tableName);

            // Количество колонок в таблице
            int colcount = tbl.ColumnCount;
            ColumnStructure[] columns = new ColumnStructure[colcount];
            ArrayList columnNames = new ArrayList();

            // Получить информацию о колонке
            for (int i = 0; i < colcount; i++)
            {
                string name = tbl[i].Name;
                columnNames.Add(name);
                // Identity and default lookups by column name may return null; GetColumnStructure
                // decides which one applies.
                IVistaDBIdentityInformation identInfo = tbl.Identities[name];
                IVistaDBDefaultValueInformation defInfo = tbl.Defaults[name];
                columns[i] = GetColumnStructure(tbl[i], identInfo, defInfo);
            }

            // Подсчитать количество индексных полей в таблице
            int idxCount = 0;
            // Indexes that are foreign-key constraints are counted first to size the array and
            // then skipped; for example, 5 indexes of which 2 are FK give an array of 3.
            foreach (IVistaDBIndexInformation idx in tbl.Indexes)
            {
                if (idx.FKConstraint)
                    idxCount++;
            }

            IndexStructure[] indices = new IndexStructure[tbl.Indexes.Count - idxCount];
            int j = 0;
            foreach (IVistaDBIndexInformation idx in tbl.Indexes.Values)
            {
                if (idx.FKConstraint)
                    continue;
                indices[j] = GetIndexStructure(idx, columnNames);
                j++;
            }

            // Ограничения таблицы
            ConstraintStructure[] constraints = new ConstraintStructure[tbl.Constraints.Count];

            int k = 0;
            foreach (IVistaDBConstraintInformation constraint in tbl.Constraints.Values)
            {
                constraints[k] = GetConstraintStructure(constraint);
                k++;
            }

            // Получить информацию о взаимоотношений
            ForeignKeyStructure[] foreignkeys = new ForeignKeyStructure[tbl.ForeignKeys.Count];
            k = 0;

            foreach (IVistaDBRelationshipInformation relation in tbl.ForeignKeys.Values)
            {
                IVistaDBIndexInformation pkIDXColumns = null;
                // For each foreign key, finds the primary index of the referenced table and lists
                // its key column names, for example "[ID]" or "[A],[B]".
                IVistaDBTableSchema pkTbl = _db.TableSchema(relation.PrimaryTable);
                StringBuilder sb = new StringBuilder();

                // Find primary key
                foreach (IVistaDBIndexInformation pkIDX in pkTbl.Indexes)
                {
                    if (pkIDX.Primary)
                    {
                        pkIDXColumns = pkIDX;
                        break;
                    }
                }

                foreach (IVistaDBKeyColumn keyColumn in pkIDXColumns.KeyStructure)
                {
                    sb.Append('[');
                    sb.Append(pkTbl[keyColumn.RowIndex].Name);
                    sb.Append(']');
                    sb.Append(',');
                }
                // Removes the trailing comma.
                sb.Remove(sb.Length - 1, 1);
                foreignkeys[k] = GetForeignKeyStructure(relation, sb.ToString());
                k++;
            }

            return new TableStructure(columns, indices, foreignkeys, constraints, tableName, tbl.Description);
        }



        /// <summary>
        /// Создать структуру взаимоотношения
        /// </summary>
        /// <param name="relation">Информация взаимоотношения</param>
        /// <returns>Структура взаимоотношения</returns>
        private ForeignKeyStructure GetForeignKeyStructure(IVistaDBRelationshipInformation relation, string pkIDXColumns)
        {
            string foreignKeys = relation.ForeignKey;
            // Splits on ';' and brackets each part, so "LinkID;LinkTableID" becomes
            // "[LinkID],[LinkTableID]". An empty key becomes "[],", and the length check then
            // trims it to "[]".
            string[] foreignkey = foreignKeys.Split(';');
            StringBuilder sbuilder = new StringBuilder();
            foreach (string s in foreignkey)
            {
                sbuilder.Append('[');
                sbuilder.Append(s);
                sbuilder.Append(']');
                sbuilder.Append(',');
            }

            if (sbuilder.Length > 2)
                sbuilder.Remove(sbuilder.Length - 1, 1);

            foreignKeys = sbuilder.ToString();

            return new ForeignKeyStructure(relation.Name,
                                                    relation.PrimaryTable,
                                                    relation.ForeignTable,
                                                    pkIDXColumns,
                                                    foreignKeys,
                                                    relation.Description,
                                                    (int)relation.UpdateIntegrity,
                                                    (int)relation.DeleteIntegrity);
        }


        /// <summary>
        /// Создать структуру ипользуемых констрейнов
        /// </summary>
        /// <param name="constraint">Используемый констрейн</param>
        /// <returns>Структура используемого констрейна</returns>
        private ConstraintStructure GetConstraintStructure(IVistaDBConstraintInformation constraint)
        {
            // Copies the constraint fields one-to-one into the structure.
            return new ConstraintStructure(constraint.Name, constraint.Expression, constraint.Description,
                                                    constraint.AffectsUpdate, constraint.AffectsDelete,
                                                    constraint.AffectsInsertion);
        }


        /// <summary>
        /// Создать структуру используемого индекса
        /// </summary>
        /// <param name="index"></param>
        /// <param name="colNames"></param>
        /// <returns></returns>
        private IndexStructure GetIndexStructure(IVistaDBIndexInformation index, ArrayList colNames)
        {
            // Builds a list such as "[A] ,[B] DESC" from key columns A ascending and B descending.
            // The last two characters, a space and a comma, are removed at the end.
            StringBuilder sb = new StringBuilder();

            IVistaDBKeyColumn[] keycolumns = index.KeyStructure;
            foreach (IVistaDBKeyColumn keyColumn in keycolumns)
            {
                sb.Append('[');
                sb.Append(colNames[keyColumn.RowIndex].ToString());
                sb.Append(']');
                sb.Append(' ');
                if (keyColumn.Descending)
                {
                    sb.Append("DESC");
                    sb.Append(' ');
                }
                sb.Append(',');
            }
            sb.Remove(sb.Length - 2, 2);

            return null;
        }



        /// <summary>
        /// Создать структуру колонок
        /// </summary>
        /// <param name="columnAttrs">Атрибуты колоки</param>
        /// <param name="identityInfo">Иформация о идентификаторе</param>
        /// <param name="defaultInfo">Иформация о дефаулте</param>
        /// <returns>Структура колонок</returns>
        private ColumnStructure GetColumnStructure(IVistaDBColumnAttributes columnAttrs,
                                                    IVistaDBIdentityInformation identityInfo,
                                                    IVistaDBDefaultValueInformation defaultInfo)
        {
            //Информация о автоинрементном значении
            bool isIdentity = false;
            string defaultValue = null;
            string defaultDescription = null;
            bool updInUpd = false;
            string seedValue = null;
            string stepValue = null;

            // Identity takes precedence over a default, so a column with both keeps only its
            // identity seed and step.
            if (identityInfo != null)
            {
                isIdentity = true;
                stepValue = identityInfo.StepExpression;
                seedValue = identityInfo.SeedValue;
            }
             else if (defaultInfo != null)
             {
                defaultValue = defaultInfo.Expression;
                defaultDescription = defaultInfo.Description;
                updInUpd = defaultInfo.UseInUpdate;
             }

             // The fifteenth and seventeenth constructor arguments are always passed as false.
             return new ColumnStructure(columnAttrs.Name, columnAttrs.Caption, (int)columnAttrs.Type, columnAttrs.MaxLength, columnAttrs.CodePage,
                                            isIdentity, seedValue, stepValue, defaultValue, defaultDescription,
                                            updInUpd, columnAttrs.AllowNull, columnAttrs.Description,
                                            columnAttrs.ReadOnly, false, columnAttrs.Encrypted, false);
        }

        #endregion
        #endregion


    }
}
