/*
 * Pairs an enum column with a sort direction, ascending by default. ToString renders the enum
 * member name and the upper-cased direction, such as "Name ASC", without any dialect column
 * quoting.
 */
using System;
using System.Linq.Expressions;
using RenvoVio.WorkflowServer.Data.QueryBuilder.Glossaries;

namespace RenvoVio.WorkflowServer.Data.QueryBuilder
{
    internal class Sort<TColumn>
        where TColumn: Enum
    {
        public Sort(TColumn column, Direction direction = Direction.Asc)
        {
            Column = column;
            Direction = direction;
        }

        public TColumn Column { get; }
        public Direction Direction { get; }
        
        // ReSharper disable once RedundantToStringCall
        public override string ToString() => $"{Column.ToString()} {Direction.ToString().ToUpperInvariant()}";
    }
}
