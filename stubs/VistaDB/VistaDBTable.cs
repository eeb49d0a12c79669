// Stand-in for the VistaDB 3 engine's table cursor (see VistaDBEngine.cs): a walk over a snapshot of the
// rows under the current filter, in the active index's key order.
using System;
using System.Data;
using VistaDB.Diagnostic;

namespace VistaDB.DDA
{
    public interface IVistaDBTable : IDisposable
    {
        long RowCount { get; }

        bool EndOfTable { get; }

        string ActiveIndex { get; set; }

        void SetFilter(string expression, bool optimize);

        void ResetFilter();

        void First();

        void Last();

        void Next();

        object Get(int columnIndex);

        void Put(int columnIndex, object value);

        void PutInt32(int columnIndex, int value);

        void PutString(int columnIndex, string value);

        void Insert();

        void Post();

        bool Find(string keyEvaluationExpression, string indexName, bool partialMatching, bool softPosition);

        void CreateIndex(string indexName, string keyExpression, bool primary, bool unique);

        void DropIndex(string indexName);

        void Close();
    }

    internal class Table : IVistaDBTable
    {
        internal const string IndexPrefix = "Index.";

        private Database db;
        private DataTable table;
        private string filter;
        private string activeIndex;
        private string sort;
        private DataRow[] rows;
        private int position;
        private DataRow current;
        private bool inserting;

        internal Table(Database db, DataTable table)
        {
            this.db = db;
            this.table = table;
            ResetFilter();
            First();
        }

        public long RowCount
        {
            get { return rows.Length; }
        }

        public bool EndOfTable
        {
            get { return position < 0 || position >= rows.Length; }
        }

        public string ActiveIndex
        {
            get { return activeIndex; }
            set
            {
                string definition = table.ExtendedProperties[IndexPrefix + value] as string;
                if (definition == null)
                    throw new VistaDBException("Index " + value + " does not exist");
                activeIndex = value;
                sort = definition.Substring(definition.IndexOf(':') + 1).Replace(';', ',');
                Select();
            }
        }

        /// <summary>
        /// Takes the rows under the filter; the current row stays what it was
        /// </summary>
        private void Select()
        {
            rows = table.Select(filter, sort);
            position = Array.IndexOf(rows, current);
        }

        public void SetFilter(string expression, bool optimize)
        {
            filter = expression;
            Select();
        }

        public void ResetFilter()
        {
            SetFilter(null, false);
        }

        private void MoveTo(int newPosition)
        {
            position = newPosition;
            if (!EndOfTable)
                current = rows[position];
        }

        public void First()
        {
            MoveTo(0);
        }

        public void Last()
        {
            MoveTo(rows.Length - 1);
        }

        public void Next()
        {
            MoveTo(position + 1);
        }

        public object Get(int columnIndex)
        {
            return current[columnIndex];
        }

        public void Put(int columnIndex, object value)
        {
            // The value reaches the row at once, whereas VistaDB holds it until Post.
            current[columnIndex] = value;
            db.Changed = true;
        }

        public void PutInt32(int columnIndex, int value)
        {
            Put(columnIndex, value);
        }

        public void PutString(int columnIndex, string value)
        {
            Put(columnIndex, value);
        }

        public void Insert()
        {
            current = table.NewRow();
            inserting = true;
        }

        public void Post()
        {
            if (inserting)
            {
                table.Rows.Add(current);
                inserting = false;
                Select();
            }
        }

        /// <summary>
        /// Finds the row whose column has the value, as "Column:value"
        /// </summary>
        public bool Find(string keyEvaluationExpression, string indexName, bool partialMatching, bool softPosition)
        {
            // The index name, partial matching and soft positioning are ignored; VistaDB searches
            // the named index.
            string[] key = keyEvaluationExpression.Split(new char[] { ':' }, 2);
            for (int i = 0; i < rows.Length; i++)
            {
                if (rows[i][key[0]].ToString() == key[1])
                {
                    MoveTo(i);
                    return true;
                }
            }
            return false;
        }

        public void CreateIndex(string indexName, string keyExpression, bool primary, bool unique)
        {
            table.ExtendedProperties[IndexPrefix + indexName] = (primary ? "P" : "") + (unique ? "U" : "") + ":" + keyExpression;
            db.Changed = true;
        }

        public void DropIndex(string indexName)
        {
            table.ExtendedProperties.Remove(IndexPrefix + indexName);
            db.Changed = true;
        }

        public void Close()
        {
        }

        public void Dispose()
        {
            Close();
        }
    }
}
