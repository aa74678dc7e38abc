/*
 * Sort order of a SelectConstructor.OrderBy entry, written as DESC or ASC.
 */
namespace RenvoVio.DataEngine.Queries;

public enum Direction
{
    Ascending,
    Descending
}
