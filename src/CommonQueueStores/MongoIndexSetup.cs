/*
 * Creates and checks the MongoDB indexes used by the CommonQueueItem collection. Every named index
 * embeds the collection name after the shared regex has turned it into a safe token.
 * EnsureIndexesAsync either returns early, when the collection already looks fully indexed, or
 * issues one CreateOneAsync per index in a fixed sequence, logging most of them.
 * ValidateIndexesAsync rebuilds the same names for the ten idx_ indexes and throws when any are
 * missing, so it is meant to run after EnsureIndexesAsync. Both methods read existing names
 * through the GetIndexNamesAsync extension.
 */
using BuildingBlocks.CommonQueueStores.Models;

using Microsoft.Extensions.Logging;

using MongoDB.Bson;
using MongoDB.Driver;

using System.Text.RegularExpressions;

using static BuildingBlocks.CommonQueueStores.Models.CommonQueueItemState;

namespace BuildingBlocks.CommonQueueStores;

/// <summary>
/// Ensures optimal MongoDB indexes for CommonQueue lifecycle.
/// Includes startup index validation with fail-fast on missing indexes.
/// </summary>
internal static class MongoIndexSetup
{
    /// <summary>
    /// Replaces each run of characters outside the class [^A-z0-9] with a single underscore, so
    /// "my-queue.items" becomes "my_queue_items". The result is spliced into every index name, so
    /// changing this pattern renames all indexes and breaks the match with names already on the
    /// server.
    /// </summary>
    private static readonly Regex regex = new Regex("[^A-z0-9]+");

    // Helper method to safely get index names
    static async Task<List<string>> GetIndexNamesAsync<TDocument>(
      this IMongoCollection<TDocument> collection,
      CancellationToken cancellationToken = default)
    {
        // Builds the list from the server's listIndexes result and adds only entries that carry a
        // "name" field; an empty list comes back if the cursor yields nothing.
        var indexNames = new List<string>();

        // The using declaration disposes the cursor when the method exits, including when
        // cancellation or a server error throws mid-iteration.
        using var cursor = await collection.Indexes.ListAsync(cancellationToken);

        // Each MoveNextAsync fetches the next batch from the server, and Current holds only that
        // batch, so the inner loop must run once per batch.
        while (await cursor.MoveNextAsync(cancellationToken))
        {
            foreach (BsonDocument doc in cursor.Current)
            {
                // Use standard method to get element value
                if (doc.TryGetValue("name", out var nameElement))
                {
                    // AsString throws if the stored value is not a BSON string.
                    indexNames.Add(nameElement.AsString);
                }
            }
        }

        return indexNames;
    }

    /// <summary>
    /// Creates up to seventeen indexes: one unnamed TTL index, ten idx_ indexes and six idx_pt_
    /// indexes that add PayloadTypeName to their keys. MongoDB treats a request for an index
    /// identical to an existing one as a no-op, so a rerun past the early check recreates only what
    /// is absent. The order has no dependency between steps, but a failure in any CreateOneAsync
    /// stops the sequence and leaves later indexes uncreated.
    /// </summary>
    public static async Task EnsureIndexesAsync(
        IMongoCollection<CommonQueueItem> collection,
        ILogger logger,
        CancellationToken cancellationToken = default)
        {

            // Seventeen indexes are created below, plus the _id index MongoDB keeps on every
            // collection, giving the threshold of eighteen.
            var IndexesCount = 18;
            // For a collection named "queue.items" this yields "idx_pt_queue_items_queue", one of
            // the idx_pt_ names created near the end of this method.
            var checkIndex = "idx_pt_"+regex.Replace(collection.CollectionNamespace.CollectionName, "_")+"_queue";
            var indexNames = await collection.GetIndexNamesAsync(cancellationToken);

            // Both the count and this one name must match to skip creation. A fresh collection has
            // only _id, so the count is 1 and everything is created. Because only one name is
            // checked, a different missing index can still be skipped here and is then reported by
            // ValidateIndexesAsync.
            if (indexNames.Count >= IndexesCount
                && indexNames.Contains(checkIndex))
            {
                return;
            }

            // Collects names for the summary log only. The TTL index created next has no Name, so
            // it gets a default key-based name that is in neither this list nor
            // ValidateIndexesAsync. With ExpireAfter zero, a document becomes eligible for
            // deletion once its ExpiresAt time passes and is removed on the server's periodic TTL
            // pass. Documents without a date in that field are never expired.
            var indexNamesDefault = new List<string>();

            // TTL index — MongoDB natively deletes expired documents
            await collection.Indexes.CreateOneAsync(
                new CreateIndexModel<CommonQueueItem>(
                    Builders<CommonQueueItem>.IndexKeys.Ascending(x => x.ExpiresAt),
                    new CreateIndexOptions
                    {
                        Background = true,
                        ExpireAfter = TimeSpan.Zero  // Expire at expires_at time
                    }),
                cancellationToken: cancellationToken);

            // Composite index for atomic claim — the most critical index
            // Covers: QueueId + State + EnqueuedAt (FIFO order)
            var claimNextIndex = Builders<CommonQueueItem>.IndexKeys
                .Ascending(x => x.QueueId)
                .Ascending(x => x.State)
                .Ascending(x => x.EnqueuedAt);

            // Equality on QueueId and State followed by EnqueuedAt lets a query filtering those
            // two fields and sorting by EnqueuedAt read entries already in FIFO order, without an
            // in-memory sort.
            await collection.Indexes.CreateOneAsync(
                new CreateIndexModel<CommonQueueItem>(claimNextIndex, new CreateIndexOptions
                {
                    Name = $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_claim_next",
                    Background = true
                }),
                cancellationToken: cancellationToken);
        
            // The string added here must stay identical to the Name above and to the matching
            // entry in ValidateIndexesAsync, or validation fails for an index that does exist.
            indexNamesDefault.Add($"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_claim_next");
            logger.LogInformation("Created index: idx_claim_next (QueueId, State, EnqueuedAt) — Primary claim path");

            // Index for root queue lifecycle management (ROOT QUEUE SUPPORT)
            var rootQueueIndex = Builders<CommonQueueItem>.IndexKeys
                .Ascending(x => x.RootQueueId);

            // Single-key index on RootQueueId, so lookups of every item under one root avoid a
            // collection scan.
            await collection.Indexes.CreateOneAsync(
                new CreateIndexModel<CommonQueueItem>(rootQueueIndex,
                    new CreateIndexOptions
                    {
                        Name = $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_root_queue_id",
                        Background = true
                    }),
                cancellationToken: cancellationToken);
            indexNamesDefault.Add($"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_root_queue_id");
            logger.LogInformation("Created index: idx_root_queue_id (RootQueueId) — Cancellation and root aggregation");

            // Index for hierarchical queue navigation
            var parentQueueIndex = Builders<CommonQueueItem>.IndexKeys
                .Ascending(x => x.ParentQueueId);

            // Sparse leaves out documents where ParentQueueId is absent. If the serializer writes
            // it as an explicit null, those documents are still indexed.
            await collection.Indexes.CreateOneAsync(
                new CreateIndexModel<CommonQueueItem>(parentQueueIndex,
                    new CreateIndexOptions
                    {
                        Name = $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_parent_queue_id",
                        Background = true,
                        Sparse = true  // Only index documents with parent_queue_id
                    }),
                cancellationToken: cancellationToken);
            indexNamesDefault.Add($"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_parent_queue_id");
            logger.LogInformation("Created index: idx_parent_queue_id (ParentQueueId) — Dependency resolution");

            // Index for stale lock recovery
            var staleLockIndex = Builders<CommonQueueItem>.IndexKeys
                .Ascending(x => x.State)
                .Ascending(x => x.ProcessingStartedAt);

            // Because of the partial filter, only documents whose State is Processing are indexed.
            // A query must itself filter on State equal to Processing for the planner to pick this
            // index; then ProcessingStartedAt supports range scans for old locks.
            await collection.Indexes.CreateOneAsync(
                new CreateIndexModel<CommonQueueItem>(staleLockIndex,
                    new CreateIndexOptions<CommonQueueItem>
                    {
                        Name = $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_stale_lock_recovery",
                        Background = true,
                        PartialFilterExpression = Builders<CommonQueueItem>.Filter.Eq(x => x.State, Processing)
                    }),
                cancellationToken: cancellationToken);
            indexNamesDefault.Add($"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_stale_lock_recovery");
            logger.LogInformation("Created index: idx_stale_lock_recovery (State, ProcessingStartedAt) — Expired lock recovery");

            // Index for root queue progress aggregation
            var rootQueueProgressIndex = Builders<CommonQueueItem>.IndexKeys
                .Ascending(x => x.RootQueueId)
                .Ascending(x => x.State);

            // RootQueueId then State serves per-root counts grouped or filtered by state. It also
            // covers queries on RootQueueId alone through its prefix.
            await collection.Indexes.CreateOneAsync(
                new CreateIndexModel<CommonQueueItem>(rootQueueProgressIndex,
                    new CreateIndexOptions
                    {
                        Name = $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_root_state",
                        Background = true
                    }),
                cancellationToken: cancellationToken);
            indexNamesDefault.Add($"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_root_state");
            logger.LogInformation("Created index: idx_root_state (RootQueueId, State) — Import progress tracking");

            // Index for queue hierarchy navigation
            var queueHierarchyIndex = Builders<CommonQueueItem>.IndexKeys
                .Ascending(x => x.QueueId)
                .Ascending(x => x.ParentQueueId);

            // A sparse compound index still includes any document that has at least one of its
            // keyed fields, so documents holding a QueueId are indexed even without a
            // ParentQueueId.
            await collection.Indexes.CreateOneAsync(
                new CreateIndexModel<CommonQueueItem>(queueHierarchyIndex,
                    new CreateIndexOptions
                    {
                        Name = $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_queue_parent",
                        Background = true,
                        Sparse = true
                    }),
                cancellationToken: cancellationToken);
            indexNamesDefault.Add($"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_queue_parent");
            logger.LogInformation("Created index: idx_queue_parent (QueueId, ParentQueueId) — Hierarchical navigation");

            // Index for dependency-based scheduling
            var queueDependencyIndex = Builders<CommonQueueItem>.IndexKeys
                .Ascending(x => x.QueueId)
                .Ascending(x => x.WaitingForParentDependency);

            // Only documents with WaitingForParentDependency equal to true are indexed. Queries
            // must include that same condition to use it, which keeps the index limited to waiting
            // items.
            await collection.Indexes.CreateOneAsync(
                new CreateIndexModel<CommonQueueItem>(queueDependencyIndex,
                    new CreateIndexOptions<CommonQueueItem>
                    {
                        Name = $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_queue_dependency",
                        Background = true,
                        PartialFilterExpression = Builders<CommonQueueItem>.Filter.Eq(x => x.WaitingForParentDependency, true)
                    }),
                cancellationToken: cancellationToken);
            indexNamesDefault.Add($"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_queue_dependency");
            logger.LogInformation("Created index: idx_queue_dependency (QueueId, WaitingForParentDependency) — Dependency scheduling");

            // Index for queue statistics by step type
            var stepStatisticsIndex = Builders<CommonQueueItem>.IndexKeys
                .Ascending(x => x.RootQueueId)
                .Ascending(x => x.QueueId)
                .Ascending(x => x.State);

            // Three-field key RootQueueId, QueueId, State. Its RootQueueId prefix overlaps the two
            // root indexes above, but the added QueueId lets per-step state counts within one root
            // be answered from the index.
            await collection.Indexes.CreateOneAsync(
                new CreateIndexModel<CommonQueueItem>(stepStatisticsIndex,
                    new CreateIndexOptions
                    {
                        Name = $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_root_queue_state",
                        Background = true
                    }),
                cancellationToken: cancellationToken);
            indexNamesDefault.Add($"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_root_queue_state");
            logger.LogInformation("Created index: idx_root_queue_state (RootQueueId, QueueId, State) — Step statistics");

            // Index for lock ID lookups (optional, for debugging/auditing)
            var lockIdIndex = Builders<CommonQueueItem>.IndexKeys.Ascending(x => x.LockId);

            // Sparse skips only documents where LockId is absent, not ones where it is stored as
            // null.
            await collection.Indexes.CreateOneAsync(
                new CreateIndexModel<CommonQueueItem>(lockIdIndex,
                    new CreateIndexOptions
                    {
                        Name = $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_lock_id",
                        Background = true,
                        Sparse = true  // Only index documents that have a lock
                    }),
                cancellationToken: cancellationToken);
            indexNamesDefault.Add($"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_lock_id");
            logger.LogInformation("Created index: idx_lock_id (LockId) — Lock verification");

            // Index for EnqueuedAt (useful for archiving old items)
            var enqueuedAtIndex = Builders<CommonQueueItem>.IndexKeys.Ascending(x => x.EnqueuedAt);

            // Plain ascending index on EnqueuedAt for range queries by enqueue time. It is
            // separate from the TTL index, which is keyed on ExpiresAt.
            await collection.Indexes.CreateOneAsync(
                new CreateIndexModel<CommonQueueItem>(enqueuedAtIndex,
                    new CreateIndexOptions
                    {
                        Name = $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_enqueued_at",
                        Background = true
                    }),
                cancellationToken: cancellationToken);
            indexNamesDefault.Add($"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_enqueued_at");
            logger.LogInformation("Created index: idx_enqueued_at (EnqueuedAt) — Archival and TTL support");

            // Runs before the idx_pt_ indexes are created, so the count and names logged here
            // cover only the ten idx_ indexes added so far; the TTL index is not included.
            logger.LogInformation(
               "Index setup complete. Total indexes created/verified: {Count}. Names: {Names}",
               indexNamesDefault.Count,
               string.Join(", ", indexNamesDefault));

            // Index for root queue lifecycle management (ROOT QUEUE SUPPORT)
            var rootQueueIndex_pt = Builders<CommonQueueItem>.IndexKeys
                .Ascending(x => x.RootQueueId)
                .Ascending(x => x.PayloadTypeName);

            // From here the idx_pt_ indexes repeat the earlier root and queue shapes with
            // PayloadTypeName added to the key. ValidateIndexesAsync does not check any of them.
            await collection.Indexes.CreateOneAsync(
                new CreateIndexModel<CommonQueueItem>(rootQueueIndex_pt,
                    new CreateIndexOptions
                    {
                        Name = $"idx_pt_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_root_queue_id",
                        Background = true
                    }),
                cancellationToken: cancellationToken);
            indexNamesDefault.Add($"idx_pt_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_root_queue_id");
            logger.LogInformation("Created index: idx_root_queue_id (RootQueueId) — Cancellation and root aggregation");

            // Index for root queue progress aggregation
            var rootQueueProgressIndex_pt = Builders<CommonQueueItem>.IndexKeys
                .Ascending(x => x.RootQueueId)
                .Ascending(x => x.PayloadTypeName)
                .Ascending(x => x.State);

            // RootQueueId, PayloadTypeName, State serves per-root progress split by payload type.
            // Its first two fields also cover the index just above.
            await collection.Indexes.CreateOneAsync(
                new CreateIndexModel<CommonQueueItem>(rootQueueProgressIndex_pt,
                    new CreateIndexOptions
                    {
                        Name = $"idx_pt_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_root_state",
                        Background = true
                    }),
                cancellationToken: cancellationToken);
            indexNamesDefault.Add($"idx_pt_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_root_state");
            logger.LogInformation("Created index: idx_root_state (RootQueueId, State) — Import progress tracking");

            // Index for hierarchical queue navigation
            var parentQueueIndex_pt = Builders<CommonQueueItem>.IndexKeys
                .Ascending(x => x.RootQueueId)
                .Ascending(x => x.ParentQueueId)
                .Ascending(x => x.PayloadTypeName);

            // Sparse here applies to the whole compound key, so a document is skipped only when
            // RootQueueId, ParentQueueId and PayloadTypeName are all absent.
            await collection.Indexes.CreateOneAsync(
                new CreateIndexModel<CommonQueueItem>(parentQueueIndex_pt,
                    new CreateIndexOptions
                    {
                        Name = $"idx_pt_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_parent_queue_id",
                        Background = true,
                        Sparse = true  // Only index documents with parent_queue_id
                    }),
                cancellationToken: cancellationToken);
            indexNamesDefault.Add($"idx_pt_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_parent_queue_id");
            logger.LogInformation("Created index: idx_parent_queue_id (ParentQueueId) — Dependency resolution");

            // Index for root queue progress aggregation
            var rootQueueProgressHierarchyIndex_pt = Builders<CommonQueueItem>.IndexKeys
                .Ascending(x => x.RootQueueId)
                .Ascending(x => x.ParentQueueId)
                .Ascending(x => x.PayloadTypeName)
                .Ascending(x => x.State);

            // Same leading fields as the previous index with State appended; like that one, it is
            // sparse over all four keys.
            await collection.Indexes.CreateOneAsync(
                new CreateIndexModel<CommonQueueItem>(rootQueueProgressHierarchyIndex_pt,
                    new CreateIndexOptions
                    {
                        Name = $"idx_pt_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_queue_parent",
                        Background = true,
                        Sparse = true
                    }),
                cancellationToken: cancellationToken);
            indexNamesDefault.Add($"idx_pt_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_queue_parent");
            logger.LogInformation("Created index: idx_queue_parent (QueueId, ParentQueueId) — Hierarchical navigation");

            // Index for queue hierarchy navigation
            var queueHierarchyIndex_pt = Builders<CommonQueueItem>.IndexKeys
                .Ascending(x => x.QueueId)
                .Ascending(x => x.PayloadTypeName);

            // The name built here is the one the early-return check at the top looks for. Renaming
            // it means changing checkIndex as well, or every call goes through the full creation
            // sequence.
            await collection.Indexes.CreateOneAsync(
                new CreateIndexModel<CommonQueueItem>(queueHierarchyIndex_pt,
                    new CreateIndexOptions
                    {
                        Name = $"idx_pt_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_queue",
                        Background = true,
                    }),
                cancellationToken: cancellationToken);
            indexNamesDefault.Add($"idx_pt_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_queue");

            // Index for queue hierarchy navigation
            var queueHierarchyIndex_pt_stats = Builders<CommonQueueItem>.IndexKeys
                .Ascending(x => x.QueueId)
                .Ascending(x => x.PayloadTypeName)
                .Ascending(x => x.State);

            // QueueId, PayloadTypeName, State supports per-queue state statistics split by payload
            // type. Its first two fields duplicate the previous index as a prefix.
            await collection.Indexes.CreateOneAsync(
                new CreateIndexModel<CommonQueueItem>(queueHierarchyIndex_pt_stats,
                    new CreateIndexOptions
                    {
                        Name = $"idx_pt_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_queue_state",
                        Background = true,
                    }),
                cancellationToken: cancellationToken);

            // Nothing reads the list after the summary log, so additions from here on do not reach
            // any output.
            indexNamesDefault.Add($"idx_pt_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_queue_state");
        }

    /// <summary>
    /// Fails fast by logging and throwing when any of the ten idx_ indexes is absent, and logs
    /// success otherwise. The TTL and idx_pt_ indexes are not checked, so it passes even when those
    /// are missing.
    /// </summary>
    public static async Task ValidateIndexesAsync(
        IMongoCollection<CommonQueueItem> collection,
        ILogger logger,
        CancellationToken cancellationToken = default)
    {
        // Each name must be built exactly as in EnsureIndexesAsync, with the same regex and
        // suffix. A collection named "queue.items" expects, for example,
        // "idx_queue_items_claim_next".
        var requiredIndexes = new[]
        {
            $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_claim_next",
            $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_root_queue_id",
            $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_parent_queue_id",
            $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_stale_lock_recovery",
            $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_root_state",
            $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_queue_parent",
            $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_queue_dependency",
            $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_root_queue_state",
            $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_lock_id",
            $"idx_{regex.Replace(collection.CollectionNamespace.CollectionName, "_")}_enqueued_at"
        };

        // A HashSet makes each of the ten membership checks a constant-time lookup instead of a
        // list scan.
        var existingNames = (await collection.GetIndexNamesAsync(cancellationToken)).ToHashSet();
        // Keeps the declared order, so the error text lists missing names in the same sequence as
        // requiredIndexes.
        var missingIndexes = requiredIndexes.Where(r => !existingNames.Contains(r)).ToList();
        // An empty missing list means every required name exists. Only the names are compared, not
        // the keys or options behind them.
        if (missingIndexes.Count > 0)
        {
            logger.LogError("Missing required indexes: {Missing}. CommonQueue performance will degrade.",
                string.Join(", ", missingIndexes));
            // The exception carries the same name list as the log entry, so callers that catch it
            // without the logger still see which indexes are absent.
            throw new InvalidOperationException(
                "Missing required indexes: " + string.Join(", ", missingIndexes));
        }

        // Count is always ten, the length of requiredIndexes, not the number of indexes actually
        // on the collection.
        logger.LogInformation("All {Count} required indexes are present and healthy.", requiredIndexes.Length);
    }
}
