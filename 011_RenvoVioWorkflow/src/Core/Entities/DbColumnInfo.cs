namespace RenvoVio.Workflow.Core.Entities
{
    /// <summary>
    /// A column of a table object. Each database's ColumnInfo adds the type of its driver.
    /// </summary>
    public class DbColumnInfo
    {
        /// <summary>
        /// Column name as stored, also the key passed to IEntity.GetValue and SetValue.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Length of a string column; -1 means unlimited, 0 leaves it to the driver.
        /// </summary>
        public int Size { get; set; }

        /// <summary>
        /// Primary key column, used by SelectByKeyAsync, UpdateAsync and DeleteAsync.
        /// </summary>
        public bool IsKey { get; set; }

        /// <summary>
        /// Column filled by the database (identity, computed): read but never inserted or updated.
        /// </summary>
        public bool IsVirtual { get; set; }
    }
}
