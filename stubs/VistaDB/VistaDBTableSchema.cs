// Stand-in for the VistaDB 3 engine's table schema (see VistaDBEngine.cs): a copy of a DataTable's structure,
// which reaches the table through IVistaDBDatabase.AlterTable or CreateTable.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace VistaDB.DDA
{
    public interface IVistaDBTableSchema
    {
        int ColumnCount { get; }

        IVistaDBColumnAttributes this[int index] { get; }

        IVistaDBColumnAttributes this[string name] { get; }

        VistaDBCollection<IVistaDBIdentityInformation> Identities { get; }

        VistaDBCollection<IVistaDBDefaultValueInformation> Defaults { get; }

        VistaDBCollection<IVistaDBIndexInformation> Indexes { get; }

        VistaDBCollection<IVistaDBConstraintInformation> Constraints { get; }

        VistaDBCollection<IVistaDBRelationshipInformation> ForeignKeys { get; }

        string Description { get; }

        void AddColumn(string name, VistaDBType type);

        void AddColumn(string name, VistaDBType type, int maxLength);

        void DropColumn(string name);

        void DefineColumnAttributes(string name, bool allowNull, bool readOnly, bool encrypted, bool packed, string caption, string description);
    }

    public interface IVistaDBColumnAttributes
    {
        string Name { get; }

        string Caption { get; }

        VistaDBType Type { get; }

        int MaxLength { get; }

        int CodePage { get; }

        bool AllowNull { get; }

        string Description { get; }

        bool ReadOnly { get; }

        bool Encrypted { get; }
    }

    public interface IVistaDBIdentityInformation
    {
        string SeedValue { get; }

        string StepExpression { get; }
    }

    public interface IVistaDBDefaultValueInformation
    {
        string Expression { get; }

        string Description { get; }

        bool UseInUpdate { get; }
    }

    public interface IVistaDBIndexInformation
    {
        bool FKConstraint { get; }

        bool Primary { get; }

        IVistaDBKeyColumn[] KeyStructure { get; }
    }

    public interface IVistaDBKeyColumn
    {
        int RowIndex { get; }

        bool Descending { get; }
    }

    public interface IVistaDBConstraintInformation
    {
        string Name { get; }

        string Expression { get; }

        string Description { get; }

        bool AffectsUpdate { get; }

        bool AffectsDelete { get; }

        bool AffectsInsertion { get; }
    }

    public interface IVistaDBRelationshipInformation
    {
        string Name { get; }

        string PrimaryTable { get; }

        string ForeignTable { get; }

        string ForeignKey { get; }

        string Description { get; }

        Rule UpdateIntegrity { get; }

        Rule DeleteIntegrity { get; }
    }

    /// <summary>
    /// Named items: null for a missing name, enumerates the items
    /// </summary>
    public class VistaDBCollection<T> : Dictionary<string, T> where T : class
    {
        public new T this[string name]
        {
            get
            {
                T item;
                TryGetValue(name, out item);
                return item;
            }
        }

        public bool Contains(string name)
        {
            return ContainsKey(name);
        }

        public new ValueCollection.Enumerator GetEnumerator()
        {
            return Values.GetEnumerator();
        }
    }

    internal class TableSchema : IVistaDBTableSchema
    {
        internal readonly DataTable Table;
        private DataTable original;

        internal TableSchema(DataTable table)
        {
            original = table;
            Table = table.Clone();
        }

        public int ColumnCount
        {
            get { return Table.Columns.Count; }
        }

        public IVistaDBColumnAttributes this[int index]
        {
            get { return new ColumnAttributes(Table.Columns[index]); }
        }

        public IVistaDBColumnAttributes this[string name]
        {
            get { return Table.Columns.Contains(name) ? new ColumnAttributes(Table.Columns[name]) : null; }
        }

        public VistaDBCollection<IVistaDBIdentityInformation> Identities
        {
            get
            {
                VistaDBCollection<IVistaDBIdentityInformation> identities = new VistaDBCollection<IVistaDBIdentityInformation>();
                foreach (DataColumn column in Table.Columns)
                {
                    if (column.AutoIncrement)
                        identities.Add(column.ColumnName, new ColumnAttributes(column));
                }
                return identities;
            }
        }

        public VistaDBCollection<IVistaDBDefaultValueInformation> Defaults
        {
            get
            {
                VistaDBCollection<IVistaDBDefaultValueInformation> defaults = new VistaDBCollection<IVistaDBDefaultValueInformation>();
                foreach (DataColumn column in Table.Columns)
                {
                    if (column.DefaultValue != DBNull.Value)
                        defaults.Add(column.ColumnName, new ColumnAttributes(column));
                }
                return defaults;
            }
        }

        public VistaDBCollection<IVistaDBIndexInformation> Indexes
        {
            get
            {
                VistaDBCollection<IVistaDBIndexInformation> indexes = new VistaDBCollection<IVistaDBIndexInformation>();
                foreach (DictionaryEntry entry in Table.ExtendedProperties)
                {
                    string name = entry.Key.ToString();
                    if (name.StartsWith(DDA.Table.IndexPrefix))
                        indexes.Add(name.Substring(DDA.Table.IndexPrefix.Length), new IndexInformation(Table, entry.Value.ToString()));
                }
                return indexes;
            }
        }

        public VistaDBCollection<IVistaDBConstraintInformation> Constraints
        {
            // Always empty here, whereas VistaDB lists the table's constraints.
            get { return new VistaDBCollection<IVistaDBConstraintInformation>(); }
        }

        public VistaDBCollection<IVistaDBRelationshipInformation> ForeignKeys
        {
            get
            {
                VistaDBCollection<IVistaDBRelationshipInformation> foreignKeys = new VistaDBCollection<IVistaDBRelationshipInformation>();
                foreach (DataRelation relation in original.ParentRelations)
                    foreignKeys.Add(relation.RelationName, new RelationshipInformation(relation));
                return foreignKeys;
            }
        }

        public string Description
        {
            get { return Table.ExtendedProperties["Description"] as string; }
        }

        public void AddColumn(string name, VistaDBType type)
        {
            DataColumn column = Table.Columns.Add(name, type == VistaDBType.Int ? typeof(int) : type == VistaDBType.Bit ? typeof(bool) : typeof(string));
            column.ExtendedProperties["Type"] = type.ToString();
        }

        public void AddColumn(string name, VistaDBType type, int maxLength)
        {
            AddColumn(name, type);
            Table.Columns[name].MaxLength = maxLength;
        }

        public void DropColumn(string name)
        {
            Table.Columns.Remove(name);
        }

        public void DefineColumnAttributes(string name, bool allowNull, bool readOnly, bool encrypted, bool packed, string caption, string description)
        {
            DataColumn column = Table.Columns[name];
            column.AllowDBNull = allowNull;
            column.ReadOnly = readOnly;
            column.Caption = caption;
            column.ExtendedProperties["Encrypted"] = encrypted.ToString();
            if (description != null)
                column.ExtendedProperties["Description"] = description;
        }
    }

    internal class ColumnAttributes : IVistaDBColumnAttributes, IVistaDBIdentityInformation, IVistaDBDefaultValueInformation
    {
        private DataColumn column;

        internal ColumnAttributes(DataColumn column)
        {
            this.column = column;
        }

        public string Name
        {
            get { return column.ColumnName; }
        }

        public string Caption
        {
            get { return column.Caption; }
        }

        public VistaDBType Type
        {
            get { return (VistaDBType)Enum.Parse(typeof(VistaDBType), column.ExtendedProperties["Type"].ToString()); }
        }

        public int MaxLength
        {
            get { return column.MaxLength; }
        }

        public int CodePage
        {
            get { return Convert.ToInt32(column.ExtendedProperties["CodePage"]); }
        }

        public bool AllowNull
        {
            get { return column.AllowDBNull; }
        }

        public string Description
        {
            get { return column.ExtendedProperties["Description"] as string; }
        }

        public bool ReadOnly
        {
            get { return column.ReadOnly; }
        }

        public bool Encrypted
        {
            get { return Convert.ToBoolean(column.ExtendedProperties["Encrypted"]); }
        }

        public string SeedValue
        {
            get { return column.AutoIncrementSeed.ToString(); }
        }

        public string StepExpression
        {
            get { return column.AutoIncrementStep.ToString(); }
        }

        public string Expression
        {
            get { return column.DefaultValue.ToString(); }
        }

        /// <summary>
        /// A default's description and its use in updates are fixed here to null and false,
        /// whatever the table defines.
        /// </summary>
        string IVistaDBDefaultValueInformation.Description
        {
            get { return null; }
        }

        public bool UseInUpdate
        {
            get { return false; }
        }
    }

    internal class IndexInformation : IVistaDBIndexInformation
    {
        private string flags;
        private IVistaDBKeyColumn[] keyStructure;

        /// <param name="definition">"PU:ColA;ColB": P for primary, U for unique, then the key columns</param>
        internal IndexInformation(DataTable table, string definition)
        {
            flags = definition.Substring(0, definition.IndexOf(':'));
            string[] columns = definition.Substring(flags.Length + 1).Split(';');
            keyStructure = new IVistaDBKeyColumn[columns.Length];
            for (int i = 0; i < columns.Length; i++)
                keyStructure[i] = new KeyColumn(table.Columns.IndexOf(columns[i]));
        }

        public bool FKConstraint
        {
            // Always false here, even for an index that backs a foreign key in VistaDB.
            get { return false; }
        }

        public bool Primary
        {
            get { return flags.Contains("P"); }
        }

        public IVistaDBKeyColumn[] KeyStructure
        {
            get { return keyStructure; }
        }
    }

    internal class KeyColumn : IVistaDBKeyColumn
    {
        private int rowIndex;

        internal KeyColumn(int rowIndex)
        {
            this.rowIndex = rowIndex;
        }

        public int RowIndex
        {
            get { return rowIndex; }
        }

        public bool Descending
        {
            // Always false here; VistaDB reports true for a descending key column.
            get { return false; }
        }
    }

    internal class RelationshipInformation : IVistaDBRelationshipInformation
    {
        private DataRelation relation;

        internal RelationshipInformation(DataRelation relation)
        {
            this.relation = relation;
        }

        public string Name
        {
            get { return relation.RelationName; }
        }

        public string PrimaryTable
        {
            get { return relation.ParentTable.TableName; }
        }

        public string ForeignTable
        {
            get { return relation.ChildTable.TableName; }
        }

        public string ForeignKey
        {
            get
            {
                List<string> names = new List<string>();
                foreach (DataColumn column in relation.ChildColumns)
                    names.Add(column.ColumnName);
                return string.Join(";", names.ToArray());
            }
        }

        public string Description
        {
            get { return relation.ExtendedProperties["Description"] as string; }
        }

        public Rule UpdateIntegrity
        {
            get { return relation.ChildKeyConstraint.UpdateRule; }
        }

        public Rule DeleteIntegrity
        {
            get { return relation.ChildKeyConstraint.DeleteRule; }
        }
    }
}
