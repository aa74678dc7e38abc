/*
 * ComparisonFilter with >, also produced from a mirrored value < property.
 */
namespace RenvoVio.DataEngine.Queries.Filters;

public class GreaterFilter(IFilter left, IFilter right) : ComparisonFilter(left, right, ">");
