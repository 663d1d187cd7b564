/*
 * Names one sort field and its direction, ascending unless stated; Asc and Desc are shorthands.
 */
namespace BuildingBlocks.NoSql.ElasticSearch.Search;

public sealed record ElasticSort(string Field, bool Ascending = true)
{
    public static ElasticSort Asc(string field) => new(field, true);

    public static ElasticSort Desc(string field) => new(field, false);
}
