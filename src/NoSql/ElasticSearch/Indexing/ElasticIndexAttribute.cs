/*
 * Gives a class an explicit index name that ElasticIndex uses instead of one derived from the type
 * name; a null, empty or whitespace name throws when the attribute is constructed.
 */
namespace BuildingBlocks.NoSql.ElasticSearch.Indexing;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public sealed class ElasticIndexAttribute : Attribute
{
    public ElasticIndexAttribute(string indexName)
    {
        IndexName = string.IsNullOrWhiteSpace(indexName)
            ? throw new ArgumentException("Index name cannot be null or empty.", nameof(indexName))
            : indexName;
    }

    public string IndexName { get; }
}
