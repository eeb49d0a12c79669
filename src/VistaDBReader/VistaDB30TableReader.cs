/*
 * Wraps one opened table as a forward-only row source and sink: GetRecord reads the current row
 * and advances, returning null at the end, while WriteRecord appends a row.
 */
using VistaDB.DDA;
using VDB3DBStructure;

namespace VistaDBReader
{
    /// <summary>
    /// Reads and writes the rows of a table of an open database
    /// </summary>
    public class VistaDB30TableReader : IMigrationTableReader
    {
        private IVistaDBTable _table;

        public VistaDB30TableReader(IVistaDBDatabase db, string tableName)
        {
            _table = db.OpenTable(tableName, true, false);
        }

        #region IMigrationTableReader members

        public object[] GetRecord(TableStructure tableStructure)
        {
            if (_table.EndOfTable)
                return null;

            // Row width comes from the structure's column count, so fields are read by position 0
            // to n-1, not by name.
            object[] values = new object[tableStructure.Columns.Length];
            for (int i = 0; i < values.Length; i++)
                values[i] = _table.Get(i);

            _table.Next();
            return values;
        }

        public void WriteRecord(object[] values)
        {
            _table.Insert();
            // Values are put by position, so their order must match the table's columns.
            for (int i = 0; i < values.Length; i++)
                _table.Put(i, values[i]);
            _table.Post();
        }

        public void Close()
        {
            _table.Close();
        }

        #endregion
    }
}
