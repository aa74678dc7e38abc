/*
 * ComparisonFilter with <, also produced from a mirrored value > property.
 */
namespace RenvoVio.DataEngine.Queries.Filters;

public class LessFilter(IFilter left, IFilter right) : ComparisonFilter(left, right, "<");
