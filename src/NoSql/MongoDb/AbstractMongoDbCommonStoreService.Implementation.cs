/*
 * Implements the create, read, update and delete operations of the common store service on a
 * MongoDB collection. The collection handle is resolved lazily from the client, database name and
 * collection name given to the constructor, and GetQuery exposes it as LINQ to the queryable base
 * class. Adds map the request to the entity, stamp audit fields when the entity has them, and
 * insert it; deletes remove by the mapped id. Updates reflect over the request's non-null public
 * properties to build a partial set, first checking whether anything besides audit fields changed,
 * then use find-one-and-update so the response shows the stored values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Abstractions.Persistence;
using BuildingBlocks.Core.Model;
using BuildingBlocks.Exceptions;
using BuildingBlocks.Grpcs;
using BuildingBlocks.NoSql.Services;
using BuildingBlocks.Web;
using MongoDB.Driver;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.NoSql.MongoDb;

/// <summary>
/// The new() constraints let list, page and single response messages be created generically, and
/// IHasIdProp on the update request supplies the id that every update filters on.
/// </summary>
public abstract class AbstractMongoDbCommonStoreService<
    TEntity, TKey,
    TEntityResData, TEntityResMessage,
    TListEntityResData, TListEntityResMessage,
    TPageEntityResData, TPageEntityResMessage,
    TAddEntityReqMessage, TUpdateEntityReqMessage
> : AbstractQueryableCommonStoreService<
        TEntity, TKey,
        TEntityResData, TEntityResMessage,
        TListEntityResData, TListEntityResMessage,
        TPageEntityResData, TPageEntityResMessage,
        TAddEntityReqMessage, TUpdateEntityReqMessage
    >, IMongoDbCommonStoreService<
        TEntity, TKey,
        TEntityResData, TEntityResMessage,
        TListEntityResData, TListEntityResMessage,
        TPageEntityResData, TPageEntityResMessage,
        TAddEntityReqMessage, TUpdateEntityReqMessage
    >
    where TEntity : class, IHasIdProp<TKey>, ICustomGrpcResponseData
    where TEntityResData : ICustomGrpcResponseData
    where TEntityResMessage : ICustomGrpcResponseMessageWithDataGeneric<TEntityResData>, new()
    where TListEntityResData : ICustomGrpcResponseListDto<TEntityResData>, new()
    where TListEntityResMessage : ICustomGrpcResponseMessageList<TListEntityResData, TEntityResData>, new()
    where TPageEntityResData : ICustomGrpcResponsePageDto<TEntityResData>, new()
    where TPageEntityResMessage : ICustomGrpcResponseMessagePage<TPageEntityResData, TEntityResData>, new()
    where TUpdateEntityReqMessage : IHasIdProp<TKey>
{
    /// <summary>
    /// The client the collection is opened from; the settings-based constructor creates a new
    /// MongoClient for each service instance from the connection string.
    /// </summary>
    protected readonly IMongoClient _mongoClient;
    /// <summary>
    /// Lazy defers the database and collection lookup to first use rather than construction; its
    /// default mode is thread-safe, so concurrent first calls share one handle.
    /// </summary>
    protected readonly Lazy<IMongoCollection<TEntity>> _collection;

    protected AbstractMongoDbCommonStoreService(
        ILogger logger,
        IServiceProvider serviceProvider,
        IMongoClient mongoClient,
        string dbName,
        string collectionName)
        : base(logger, serviceProvider)
    {
        _mongoClient = mongoClient;
        _collection = new Lazy<IMongoCollection<TEntity>>(() =>
            mongoClient.GetDatabase(dbName).GetCollection<TEntity>(collectionName));
    }

    /// <summary>
    /// Builds the client from the settings' connection string; the database defaults to the
    /// settings' one and the collection to the entity type name.
    /// </summary>
    protected AbstractMongoDbCommonStoreService(
        ILogger logger,
        IServiceProvider serviceProvider,
        ObroLixNoSqlSettings noSqlSettings,
        ICurrentTenantAndUserProvider currentTenant,
        int sharedLevel,
        string? dbName = null,
        string? collectionName = null)
        : this(logger, serviceProvider, new MongoClient(noSqlSettings.ConnectionString),
            dbName ?? noSqlSettings.DatabaseName, collectionName ?? typeof(TEntity).Name)
    {
    }

    /// <summary>
    /// Each call returns a new LINQ queryable over the collection, and operators applied to it are
    /// translated by the driver into server-side queries.
    /// </summary>
    public override IQueryable<TEntity> GetQuery() => _collection.Value.AsQueryable();

    /// <summary>
    /// Both Id and Text carry the id's string form, so an id of 42 gives Id "42" and Text "42"; the
    /// null-forgiving operator assumes every stored document has an id.
    /// </summary>
    protected override IQueryable<CommonLookupResDto> QueryProjectToLookup(IQueryable<TEntity> query)
        => query.Select(e => new CommonLookupResDto { Id = e.Id!.ToString(), Text = e.Id!.ToString() });

    protected override async Task<TEntityResData> InternalAddAsync(TAddEntityReqMessage req, CancellationToken cancellationToken = default)
    {
        // When the add request already is the entity type it is used as is, so no mapping happens
        // and the same object is inserted and then mapped to the response.
        TEntity entity = req as TEntity ?? _mapper.Value.Map<TEntity>(req);
        BuildingBlocks.Core.Model.IAudit? audit = entity as BuildingBlocks.Core.Model.IAudit;
        if (audit is not null)
        {
            audit.CreatedAt = DateTime.UtcNow;
            // CreatedBy and LastModifiedBy get the same user id, or an empty string when no user
            // is known; CreatedAt and LastModified come from two separate UtcNow reads and may
            // differ slightly.
            audit.CreatedBy = audit.LastModifiedBy = _sp.GetRequiredService<ICurrentTenantAndUserProvider>().GetCurrentUserId() ?? string.Empty;
            audit.LastModified = DateTime.UtcNow;
        }

        await _collection.Value.InsertOneAsync(entity, cancellationToken: cancellationToken);
        // The response is mapped from the entity object after the insert, so it carries the audit
        // values stamped above.
        return _mapper.Value.Map<TEntityResData>(entity);
    }

    protected override async Task InternalDeleteAsync(CommonActionByIdReqDto req, CancellationToken cancellationToken = default)
    {
        // The request id is converted to TKey by the mapper before filtering; the delete result is
        // not checked, so an id that matches nothing completes without error.
        var id = _mapper.Value.Map<TKey>(req.Id);
        var filter = Builders<TEntity>.Filter.Eq(e => e.Id, id);
        await _collection.Value.DeleteOneAsync(filter, cancellationToken);
    }

    /// <summary>
    /// Names excluded when deciding whether the request changes anything: all four audit fields,
    /// which the update stamps itself and which would otherwise always count as changes.
    /// </summary>
    protected virtual string[] UpdateCheckIgnoredProperties()
    {
        return new[]
        {
            nameof(BuildingBlocks.Core.Model.IAudit.CreatedAt),
            nameof(BuildingBlocks.Core.Model.IAudit.CreatedBy),
            nameof(BuildingBlocks.Core.Model.IAudit.LastModified),
            nameof(BuildingBlocks.Core.Model.IAudit.LastModifiedBy)
        };
    }
    
    /// <summary>
    /// Names excluded from the written update: only the creation fields, so the stamped
    /// LastModified and LastModifiedBy are stored while CreatedAt and CreatedBy stay as inserted.
    /// </summary>
    protected virtual string[] UpdateIgnoredProperties()
    {
        return new[]
        {
            nameof(BuildingBlocks.Core.Model.IAudit.CreatedAt),
            nameof(BuildingBlocks.Core.Model.IAudit.CreatedBy)
        };
    }

    protected override async Task<TEntityResData> InternalUpdateAsync(TUpdateEntityReqMessage req, CancellationToken cancellationToken = default)
    {
        var filter = Builders<TEntity>.Filter.Eq(e => e.Id, req.Id);

        // Update audit fields on the request before building update definitions
        if (req is BuildingBlocks.Core.Model.IAudit auditReq)
        {
            auditReq.LastModified = DateTime.UtcNow;
            auditReq.LastModifiedBy = _sp.GetRequiredService<ICurrentTenantAndUserProvider>().GetCurrentUserId() ?? string.Empty;
        }

        // Build list of update definitions using reflection over the request message properties
        var updateDefs = BuildUpdateDefinition<TEntity, TUpdateEntityReqMessage>(req,
                UpdateCheckIgnoredProperties());
        // Example: a request whose only non-null properties are Id and the audit fields yields no
        // definitions here, so the stored document is returned and LastModified is not written.
        if (!updateDefs.Any())
        {
            // fallback: return current entity without modifications; an unknown id is a 404
            var existing = await _collection.Value.Find(filter).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new NotFoundException($"Entity with Id '{req.Id}' was not found.");
            return _mapper.Value.Map<TEntityResData>(existing);
        }

        // Rebuilt with the narrower ignore list so the stamped LastModified and LastModifiedBy are
        // written together with the changed fields.
        updateDefs = BuildUpdateDefinition<TEntity, TUpdateEntityReqMessage>(req,
            UpdateIgnoredProperties());
        
        // Combine merges the per-field Set definitions into one update, applied atomically to the
        // single matched document.
        var combined = Builders<TEntity>.Update.Combine(updateDefs);

        // After makes the response show the new values. With upsert off, an unknown id matches
        // nothing and leads to the NotFoundException (404) below.
        var options = new FindOneAndUpdateOptions<TEntity>
        {
            ReturnDocument = ReturnDocument.After,
            IsUpsert = false
        };

        var updated = await _collection.Value.FindOneAndUpdateAsync(filter, combined, options, cancellationToken).ConfigureAwait(false);
        if (updated is null)
            throw new NotFoundException($"Entity with Id '{req.Id}' was not found.");

        return _mapper.Value.Map<TEntityResData>(updated);
    }

    // Builds a list of MongoDB UpdateDefinitions for all non-null properties on the request message
    private static List<UpdateDefinition<T>> BuildUpdateDefinition<T, TReq>(TReq req, params string[] ignoredProperties)
    {
        var updateDefs = new List<UpdateDefinition<T>>();
        // The ignored names, Id included, are compared case-insensitively, so a request property
        // named "id" or "ID" is skipped as well.
        var ignoredSet = new HashSet<string>(ignoredProperties, StringComparer.OrdinalIgnoreCase) { nameof(IHasIdProp<object>.Id) }; // never update Id from request

        var reqProps = typeof(TReq).GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var p in reqProps)
        {
            if (ignoredSet.Contains(p.Name)) continue;
            if (!p.CanRead) continue;
            var val = p.GetValue(req);
            // Only null skips a property, so value-type properties are always written; an int left
            // at 0 on the request sets the stored field to 0.
            if (val is null) continue;

            // try to get corresponding property on entity
            var entityProp = typeof(T).GetProperty(p.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            // The entity property is matched by name ignoring case; request properties with no
            // writable entity counterpart are dropped without error.
            if (entityProp is null || !entityProp.CanWrite) continue;

            // build typed lambda: e => (object)e.Prop
            var param = System.Linq.Expressions.Expression.Parameter(typeof(T), "e");
            var propAccess = System.Linq.Expressions.Expression.Property(param, entityProp);
            var convert = System.Linq.Expressions.Expression.Convert(propAccess, typeof(object));
            // Converting to object lets one Func<T, object> selector type serve properties of any
            // type, and the value is passed as object alongside it.
            var lambda = System.Linq.Expressions.Expression.Lambda<Func<T, object>>(convert, param);

            updateDefs.Add(Builders<T>.Update.Set(lambda, val));
        }

        return updateDefs;
    }
}
