// Stand-in for the VistaDB 3 ADO.NET provider (see VistaDBEngine.cs): the one statement the project sends,
// SELECT * FROM GetViews(), lists the database's views (name, expression).
using System;
using System.Collections;
using System.Data;
using VistaDB.DDA;
using VistaDB.Diagnostic;

namespace VistaDB.Provider
{
    public class VistaDBConnection : IDisposable
    {
        internal readonly Database Database;

        public VistaDBConnection(IVistaDBDatabase db)
        {
            Database = (Database)db;
        }

        public void Dispose()
        {
        }
    }

    public class VistaDBDataAdapter : IDisposable
    {
        internal const string ViewPrefix = "View.";

        private string commandText;
        private VistaDBConnection connection;

        public VistaDBDataAdapter(string commandText, VistaDBConnection connection)
        {
            this.commandText = commandText;
            this.connection = connection;
        }

        public int Fill(DataTable table)
        {
            // Any other statement throws here, unlike VistaDB, which runs general SQL.
            if (commandText != "SELECT * FROM GetViews()")
                throw new VistaDBException("Statement not supported: " + commandText);

            table.Columns.Add("Name");
            table.Columns.Add("Expression");
            foreach (DictionaryEntry entry in connection.Database.Data.ExtendedProperties)
            {
                string name = entry.Key.ToString();
                if (name.StartsWith(ViewPrefix))
                    table.Rows.Add(name.Substring(ViewPrefix.Length), entry.Value);
            }
            return table.Rows.Count;
        }

        public void Dispose()
        {
        }
    }
}
