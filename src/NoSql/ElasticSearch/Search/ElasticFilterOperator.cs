/*
 * Enumerates comparison, membership and text-containment operators for search filters.
 */
namespace BuildingBlocks.NoSql.ElasticSearch.Search;

public enum ElasticFilterOperator
{
    Equals, NotEquals, In,
    GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual,
    Contains
}
