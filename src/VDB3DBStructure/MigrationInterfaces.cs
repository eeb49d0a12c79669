using System.Collections.Generic;

namespace VDB3DBStructure
{
    /// <summary>
    /// Progress of a database packing, in percents
    /// </summary>
    public delegate void PackingCallBack(int percent);

    /// <summary>
    /// Reads the structure and the tables of a database
    /// </summary>
    public interface IMigrationDatabaseReader
    {
        DatabaseStructure GetDatabaseStructure();

        void OpenDatabase();

        void CloseDatabase();

        IMigrationTableReader OpenTable(string tableName);

        long GetTableRowCount(string tableName);
    }

    /// <summary>
    /// Reads and writes the rows of a table
    /// </summary>
    public interface IMigrationTableReader
    {
        /// <summary>
        /// The current row's values for the columns of the table structure, then on to the next row; null after the last
        /// </summary>
        object[] GetRecord(TableStructure tableStructure);

        /// <summary>
        /// Adds a row with the values in column order
        /// </summary>
        void WriteRecord(object[] values);

        void Close();
    }

    /// <summary>
    /// Converts the data of a migrated database
    /// </summary>
    public interface IMigrationDataUpdater
    {
        string FileVersion { get; }

        int FileRevision { get; }

        void PackDatabase(string fileName, string password, PackingCallBack callback);

        void Mac1ToWin2008();

        void Mac1ToWin2010();

        void Mac1ToWin2011();

        void Mac2ToWin2012();

        void Win2012ToMac2();

        void Win2011ToMac1();

        void Win2010ToMac1();

        void Win2008ToMac1();

        Dictionary<string, string> UpdateMediaLinks(string destDataFile, string sourceDataFile);

        void UpdateIndexes();
    }
}
