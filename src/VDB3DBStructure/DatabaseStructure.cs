/*
 * Plain holders for a database schema: the tables with their columns, foreign keys and check
 * constraints, the views, and the database's LCID, case rule, description and page size.
 * IMigrationDatabaseReader returns one of these, and Convert gives the destination's version of
 * it. All values are set in the constructors and the objects expose no setters; arrays are kept by
 * reference, not copied.
 */
namespace VDB3DBStructure
{
    /// <summary>
    /// The structure of a database: its tables and views, culture and settings
    /// </summary>
    public class DatabaseStructure
    {
        #region Privates
        private TableStructure[] tables;
        private ViewStructure[] views;
        /// <summary>
        /// The culture identifier; Convert replaces only this value.
        /// </summary>
        private int lcid;
        private bool caseSensitive;
        private string description;
        private int pageSize;
        #endregion

        public DatabaseStructure(TableStructure[] tables, ViewStructure[] views, int lcid, bool caseSensitive, string description, int pageSize)
        {
            this.tables = tables;
            this.views = views;
            this.lcid = lcid;
            this.caseSensitive = caseSensitive;
            this.description = description;
            this.pageSize = pageSize;
        }

        #region Properties
        /// <summary>
        /// Throws if the structure was built with a null table array.
        /// </summary>
        public int TableCount
        {
            get { return tables.Length; }
        }

        /// <summary>
        /// Zero-based, in the order the array was passed, from 0 to TableCount - 1; other indexes
        /// throw.
        /// </summary>
        public TableStructure this[int index]
        {
            get { return tables[index]; }
        }
        #endregion

        /// <summary>
        /// The structure of the destination database: the same tables, in the same order, under the destination's LCID.
        /// Both sides use one engine, so no column changes type.
        /// </summary>
        public DatabaseStructure Convert(int migrationType, int lcid)
        {
            // The result holds the same table and view arrays as this object, so both structures
            // share them and only the LCID differs.
            return new DatabaseStructure(tables, views, lcid, caseSensitive, description, pageSize);
        }
    }

    /// <summary>
    /// The structure of a table
    /// </summary>
    public class TableStructure
    {
        /// <summary>
        /// In the order of the table's columns; IMigrationTableReader.GetRecord returns values in
        /// this order and WriteRecord expects them in it.
        /// </summary>
        public readonly ColumnStructure[] Columns;
        public readonly IndexStructure[] Indexes;
        public readonly ForeignKeyStructure[] ForeignKeys;
        public readonly ConstraintStructure[] Constraints;
        /// <summary>
        /// The name passed to IMigrationDatabaseReader.OpenTable and GetTableRowCount.
        /// </summary>
        public readonly string TableName;
        public readonly string Description;

        public TableStructure(ColumnStructure[] columns, IndexStructure[] indexes, ForeignKeyStructure[] foreignKeys, ConstraintStructure[] constraints, string tableName, string description)
        {
            Columns = columns;
            Indexes = indexes;
            ForeignKeys = foreignKeys;
            Constraints = constraints;
            TableName = tableName;
            Description = description;
        }
    }

    /// <summary>
    /// The structure of a column
    /// </summary>
    public class ColumnStructure
    {
        public readonly string Name;
        public readonly string Caption;
        public readonly int Type;
        public readonly int MaxLength;
        public readonly int CodePage;
        public readonly bool IsIdentity;
        /// <summary>
        /// Kept as text, like DefaultValue, rather than as a number.
        /// </summary>
        public readonly string SeedValue;
        public readonly string StepValue;
        public readonly string DefaultValue;
        public readonly string DefaultDescription;
        public readonly bool UseDefaultInUpdate;
        public readonly bool AllowNull;
        public readonly string Description;
        public readonly bool ReadOnly;
        public readonly bool IsPrimaryKey;
        public readonly bool Encrypted;
        public readonly bool Packed;

        /// <summary>
        /// Seventeen positional arguments, several of them adjacent booleans, so a swapped pair
        /// still compiles; callers must follow this order exactly.
        /// </summary>
        public ColumnStructure(string name, string caption, int type, int maxLength, int codePage,
                               bool isIdentity, string seedValue, string stepValue, string defaultValue, string defaultDescription,
                               bool useDefaultInUpdate, bool allowNull, string description,
                               bool readOnly, bool isPrimaryKey, bool encrypted, bool packed)
        {
            Name = name;
            Caption = caption;
            Type = type;
            MaxLength = maxLength;
            CodePage = codePage;
            IsIdentity = isIdentity;
            SeedValue = seedValue;
            StepValue = stepValue;
            DefaultValue = defaultValue;
            DefaultDescription = defaultDescription;
            UseDefaultInUpdate = useDefaultInUpdate;
            AllowNull = allowNull;
            Description = description;
            ReadOnly = readOnly;
            IsPrimaryKey = isPrimaryKey;
            Encrypted = encrypted;
            Packed = packed;
        }
    }

    /// <summary>
    /// The structure of an index
    /// </summary>
    public class IndexStructure
    {
    }

    /// <summary>
    /// The structure of a foreign key
    /// </summary>
    public class ForeignKeyStructure
    {
        public readonly string Name;
        public readonly string PrimaryTable;
        public readonly string ForeignTable;
        /// <summary>
        /// Column names kept as one string each, not as arrays.
        /// </summary>
        public readonly string PrimaryKeyColumns;
        public readonly string ForeignKeyColumns;
        public readonly string Description;
        public readonly int UpdateIntegrity;
        public readonly int DeleteIntegrity;

        public ForeignKeyStructure(string name, string primaryTable, string foreignTable, string primaryKeyColumns, string foreignKeyColumns,
                                   string description, int updateIntegrity, int deleteIntegrity)
        {
            Name = name;
            PrimaryTable = primaryTable;
            ForeignTable = foreignTable;
            PrimaryKeyColumns = primaryKeyColumns;
            ForeignKeyColumns = foreignKeyColumns;
            Description = description;
            UpdateIntegrity = updateIntegrity;
            DeleteIntegrity = deleteIntegrity;
        }
    }

    /// <summary>
    /// The structure of a check constraint
    /// </summary>
    public class ConstraintStructure
    {
        public readonly string Name;
        public readonly string Expression;
        public readonly string Description;
        /// <summary>
        /// Three separate flags tell which of update, delete and insertion the constraint is
        /// checked on.
        /// </summary>
        public readonly bool AffectsUpdate;
        public readonly bool AffectsDelete;
        public readonly bool AffectsInsertion;

        public ConstraintStructure(string name, string expression, string description, bool affectsUpdate, bool affectsDelete, bool affectsInsertion)
        {
            Name = name;
            Expression = expression;
            Description = description;
            AffectsUpdate = affectsUpdate;
            AffectsDelete = affectsDelete;
            AffectsInsertion = affectsInsertion;
        }
    }

    /// <summary>
    /// The structure of a view
    /// </summary>
    public class ViewStructure
    {
        public readonly string Name;
        /// <summary>
        /// The view's defining expression, kept as text.
        /// </summary>
        public readonly string Expression;
        public readonly string Description;

        public ViewStructure(string name, string expression, string description)
        {
            Name = name;
            Expression = expression;
            Description = description;
        }
    }
}
