// Stand-in for the VistaDB 3 database engine, written for this project from its callers (VistaDB30Reader,
// VistaDB30DataUpdater): a database file is a System.Data.DataSet, written as XML with its schema. What a
// DataSet has no place for (phrase, description, page size, views, named indexes, VistaDB column types)
// is kept in ExtendedProperties. Only the members the project calls are here.
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;
using VistaDB.Diagnostic;

namespace VistaDB
{
    public enum VistaDBType
    {
        Bit,
        Int,
        NText,
        NVarChar
    }

    public enum VistaDBDatabaseOpenMode
    {
        ExclusiveReadWrite
    }
}

namespace VistaDB.Diagnostic
{
    public class VistaDBException : Exception
    {
        public VistaDBException(string message)
            : base(message)
        {
        }
    }
}

namespace VistaDB.DDA
{
    public delegate void OperationCallbackDelegate(int percent);

    public static class VistaDBEngine
    {
        public static class Connections
        {
            public static IVistaDBEngine OpenDDA()
            {
                return new Engine();
            }
        }
    }

    public interface IVistaDBEngine
    {
        IVistaDBDatabase OpenDatabase(string fileName, VistaDBDatabaseOpenMode mode, string password);

        void PackDatabase(string fileName, string password, bool backup, OperationCallbackDelegate callback);
    }

    public interface IVistaDBDatabase
    {
        bool IsClosed { get; }

        CultureInfo Culture { get; }

        bool CaseSensitive { get; }

        string Description { get; }

        int PageSize { get; }

        ArrayList EnumTables();

        IVistaDBTableSchema TableSchema(string tableName);

        IVistaDBTable OpenTable(string tableName, bool exclusive, bool readOnly);

        void AlterTable(string tableName, IVistaDBTableSchema schema);

        void DropTable(string tableName);

        void CreateTable(IVistaDBTableSchema schema, bool temporary, bool inMemory);

        void Close();
    }

    internal class Engine : IVistaDBEngine
    {
        public IVistaDBDatabase OpenDatabase(string fileName, VistaDBDatabaseOpenMode mode, string password)
        {
            // The open mode is ignored, so the file is not held exclusively as VistaDB's exclusive
            // mode holds it.
            Database db = new Database(fileName);
            if (!Equals(db.Data.ExtendedProperties["Phrase"], password))
                throw new VistaDBException("Invalid password for database " + fileName);
            return db;
        }

        /// <summary>
        /// Rewrites the closed file, keyed with the given phrase
        /// </summary>
        public void PackDatabase(string fileName, string password, bool backup, OperationCallbackDelegate callback)
        {
            // Nothing is compacted, no backup copy is kept and the callback is never called,
            // unlike VistaDB's pack.
            Database db = new Database(fileName);
            db.Data.ExtendedProperties["Phrase"] = password;
            db.Changed = true;
            db.Close();
        }
    }

    internal class Database : IVistaDBDatabase
    {
        private string fileName;
        internal DataSet Data;
        internal bool Changed;

        internal Database(string fileName)
        {
            this.fileName = fileName;
            Data = new DataSet();
            using (FileStream stream = File.OpenRead(fileName))
                Data.ReadXml(stream, XmlReadMode.ReadSchema);
        }

        public bool IsClosed
        {
            get { return Data == null; }
        }

        public CultureInfo Culture
        {
            get { return Data.Locale; }
        }

        public bool CaseSensitive
        {
            get { return Data.CaseSensitive; }
        }

        public string Description
        {
            get { return Data.ExtendedProperties["Description"] as string; }
        }

        public int PageSize
        {
            get { return Convert.ToInt32(Data.ExtendedProperties["PageSize"]); }
        }

        public ArrayList EnumTables()
        {
            ArrayList names = new ArrayList();
            foreach (DataTable table in Data.Tables)
                names.Add(table.TableName);
            return names;
        }

        internal DataTable GetTable(string tableName)
        {
            DataTable table = Data.Tables[tableName];
            if (table == null)
                throw new VistaDBException("Table " + tableName + " does not exist");
            return table;
        }

        public IVistaDBTableSchema TableSchema(string tableName)
        {
            return new TableSchema(GetTable(tableName));
        }

        public IVistaDBTable OpenTable(string tableName, bool exclusive, bool readOnly)
        {
            // The exclusive and readOnly flags are ignored, so writes go through on a table
            // VistaDB would open read-only.
            return new Table(this, GetTable(tableName));
        }

        /// <summary>
        /// Drops the columns that the schema no longer has and adds its new ones; the rows keep their values
        /// </summary>
        public void AlterTable(string tableName, IVistaDBTableSchema schema)
        {
            DataTable table = GetTable(tableName);
            DataTable columns = ((TableSchema)schema).Table.Clone();
            foreach (DataColumn column in new ArrayList(table.Columns))
            {
                if (!columns.Columns.Contains(column.ColumnName))
                    table.Columns.Remove(column);
            }
            foreach (DataColumn column in new ArrayList(columns.Columns))
            {
                if (!table.Columns.Contains(column.ColumnName))
                {
                    columns.Columns.Remove(column);
                    table.Columns.Add(column);
                }
            }
            Changed = true;
        }

        public void DropTable(string tableName)
        {
            Data.Tables.Remove(GetTable(tableName));
            Changed = true;
        }

        public void CreateTable(IVistaDBTableSchema schema, bool temporary, bool inMemory)
        {
            Data.Tables.Add(((TableSchema)schema).Table.Clone());
            Changed = true;
        }

        /// <summary>
        /// Writes the file back when anything changed; a closed database stays closed
        /// </summary>
        public void Close()
        {
            if (Data != null && Changed)
                Data.WriteXml(fileName, XmlWriteMode.WriteSchema);
            Data = null;
        }
    }
}
