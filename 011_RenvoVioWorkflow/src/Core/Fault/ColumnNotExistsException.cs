/*
 * Reports a missing column; the column name appears unquoted in the fixed message.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class ColumnNotExistsException: Exception
    {
        public ColumnNotExistsException(string columnName) : base($"Column {columnName} is not exists")
        {

        }
    }
}
