/*
 * Assembles a query pipeline definition through chained calls, each returning the same builder.
 * Datasets are keyed by id and created on first mention by any call, and transforms are appended
 * to a dataset in call order. Parameters and constants live in name-keyed dictionaries, and Output
 * picks the result dataset. Build snapshots the dataset list but passes along the same dataset
 * objects and dictionaries, so Clone is the way to branch a builder into independent variants.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using System.Linq.Expressions;
using System.Text.Json.Nodes;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

public sealed class CommonLinqQueryPipelineBuilder
{
    /// <summary>
    /// Kept in order of first mention; ids are unique because every dataset is created through
    /// GetOrCreate.
    /// </summary>
    private readonly List<QueryDatasetDefinition> _datasets = [];
    private readonly Dictionary<string, ParameterExpression> _parameters = new();
    private readonly Dictionary<string, object?> _constants = new();
    private string? _name;
    /// <summary>
    /// Stays null until Output is called, and it is never checked against the ids in _datasets.
    /// </summary>
    private string? _outputDatasetId;

    /// <summary>
    /// Datasets and their Dimensions and Transforms lists are copied, and each transform is
    /// shallow-copied with a with expression. A sort's Fields list is copied too, because Sort adds
    /// to it; other nested lists stay shared with the source builder, and parameter and constant
    /// values are shared too.
    /// </summary>
    public CommonLinqQueryPipelineBuilder Clone()
    {
        var clone = new CommonLinqQueryPipelineBuilder();
        // The with expression makes new dataset records, so later Source or Dataset calls on the
        // clone change only the clone's copies.
        foreach (var dataset in _datasets)
            clone._datasets.Add(dataset with { Dimensions = dataset.Dimensions is not null ? [.. dataset.Dimensions] : null, Transforms = [.. dataset.Transforms.Select(f => f is SortTransform sort ? sort with { Fields = [.. sort.Fields] } : f with { })] });
        foreach (var kvp in _parameters)
            clone._parameters.Add(kvp.Key, kvp.Value);
        foreach (var kvp in _constants)
            clone._constants.Add(kvp.Key, kvp.Value);
        clone._name = _name;
        clone._outputDatasetId = _outputDatasetId;
        return clone;
    }
    public CommonLinqQueryPipelineBuilder Named(string name)
    {
        _name = name;
        return this;
    }

    public CommonLinqQueryPipelineBuilder Source(string id, string? fromSource = null)
    {
        // Without a source name, the dataset id is used, so Source("orders") sets FromSource to
        // "orders". A repeat call overwrites the earlier value.
        GetOrCreate(id).FromSource = fromSource ?? id;
        return this;
    }

    public CommonLinqQueryPipelineBuilder Dataset(string id, string fromDatasetId)
    {
        // Only FromDatasetId is set; any FromSource set earlier on the same dataset is kept.
        GetOrCreate(id).FromDatasetId = fromDatasetId;
        return this;
    }

    public CommonLinqQueryPipelineBuilder Filter(string datasetId, FilterRuleSet filter)
        => Add(datasetId, new FilterTransform { Filter = filter });
    /// <summary>Row filter as an expression, same role as <see cref="FilterTransform" /> with <see cref="FilterRuleSet" />.</summary>
    public CommonLinqQueryPipelineBuilder FilterPredicate(string datasetId, Expression filter)
        => Add(datasetId, new FilterPredicateTransform { Predicate = filter });

    public CommonLinqQueryPipelineBuilder Sort(string datasetId, string field, bool descending = false)
    {
        var dataset = GetOrCreate(datasetId);
        var sortField = new QuerySortField { Field = field, Descending = descending };
        // Consecutive Sort calls merge into one transform. For example, Sort(d, "a") then Sort(d,
        // "b", true) gives a single SortTransform with fields [a ascending, b descending]. A
        // transform added in between starts a new SortTransform.
        if (dataset.Transforms.LastOrDefault() is SortTransform sort)
            sort.Fields.Add(sortField);
        else
            dataset.Transforms.Add(new SortTransform { Fields = [sortField] });
        return this;
    }

    public CommonLinqQueryPipelineBuilder Project(
        string datasetId,
        string? projectType,
        params QueryProjectionField[] fields)
        => Add(datasetId, new ProjectTransform { ProjectType = projectType, Fields = [.. fields] });

    public CommonLinqQueryPipelineBuilder Group(
        string datasetId,
        IEnumerable<string> keys,
        IEnumerable<QueryAggregateField>? aggregates = null,
        FilterRuleSet? having = null,
        string? groupProjectType = null,
        string? groupKeysType = null)
        => Add(datasetId, new GroupTransform
        {
            Keys = [.. keys],
            Aggregates = aggregates is null ? [] : [.. aggregates],
            Having = having,
            GroupProjectType = groupProjectType,
            GroupKeysType = groupKeysType,
        });

    public CommonLinqQueryPipelineBuilder Join(
        string datasetId,
        string joinedDatasetId,
        string leftKey,
        string rightKey,
        QueryJoinKind kind = QueryJoinKind.Inner,
        string? @as = null)
        => Add(datasetId, new JoinTransform
        {
            DatasetId = joinedDatasetId,
            LeftKey = leftKey,
            RightKey = rightKey,
            Kind = kind,
            As = @as,
        });

    public CommonLinqQueryPipelineBuilder Page(string datasetId, int? skip = null, int? take = null)
        => Add(datasetId, new PageTransform { Skip = skip, Take = take });

    /// <summary>
    /// No fields gives null rather than an empty list.
    /// </summary>
    public CommonLinqQueryPipelineBuilder Distinct(string datasetId, params string[] fields)
        => Add(datasetId, new DistinctTransform { Fields = fields.Length == 0 ? null : [.. fields] });

    public CommonLinqQueryPipelineBuilder Union(string datasetId, string otherDatasetId, bool distinct = false)
        => Add(datasetId, new UnionTransform { DatasetId = otherDatasetId, Distinct = distinct });

    public CommonLinqQueryPipelineBuilder Unwind(string datasetId, string path)
        => Add(datasetId, new UnwindTransform { Path = path });

    /// <summary>
    /// orDefault is true unless passed; Last uses the same default.
    /// </summary>
    public CommonLinqQueryPipelineBuilder First(string datasetId, bool orDefault = true)
        => Add(datasetId, new FirstTransform { OrDefault = orDefault });

    public CommonLinqQueryPipelineBuilder Last(string datasetId, bool orDefault = true)
        => Add(datasetId, new LastTransform { OrDefault = orDefault });

    public CommonLinqQueryPipelineBuilder Custom(string datasetId, string kind, JsonNode? config = null)
        => Add(datasetId, new CustomTransform { Kind = kind, Config = config });

    public CommonLinqQueryPipelineBuilder Parameter(string name, ParameterExpression value)
    {
        // The indexer overwrites an existing name instead of throwing on duplicates; Constant
        // behaves the same.
        _parameters[name] = value;
        return this;
    }

    public CommonLinqQueryPipelineBuilder Constant(string name, object? value)
    {
        _constants[name] = value;
        return this;
    }

    public CommonLinqQueryPipelineBuilder Output(string datasetId)
    {
        _outputDatasetId = datasetId;
        return this;
    }

    /// <summary>
    /// Only the dataset list is copied here. The dataset objects, their Transforms lists and both
    /// dictionaries are the builder's own, so calls after Build still change what the built
    /// definition sees.
    /// </summary>
    public CommonLinqQueryPipelineDefinition Build() => new()
    {
        Name = _name,
        Datasets = [.. _datasets],
        OutputDatasetId = _outputDatasetId,
        Parameters = _parameters,
        Constants = _constants,
    };

    private CommonLinqQueryPipelineBuilder Add(string datasetId, QueryTransformDefinition transform)
    {
        // A transform for an id not yet mentioned creates that dataset with no source or parent
        // dataset set.
        GetOrCreate(datasetId).Transforms.Add(transform);
        return this;
    }

    private QueryDatasetDefinition GetOrCreate(string id)
    {
        // Linear search by Id with ordinal, case-sensitive string equality, so "Orders" and
        // "orders" are different datasets.
        var dataset = _datasets.FirstOrDefault(d => d.Id == id);
        if (dataset is null)
        {
            dataset = new QueryDatasetDefinition { Id = id };
            _datasets.Add(dataset);
        }
        return dataset;
    }
}
