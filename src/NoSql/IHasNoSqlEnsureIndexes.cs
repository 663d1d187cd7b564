/*
 * Lets a NoSQL store ensure its indexes exist, asynchronously and cancellably.
 */
using System.Threading.Tasks;

namespace BuildingBlocks.NoSql
{
    public interface IHasNoSqlEnsureIndexes
    {
        Task EnsureIndexesAsync(CancellationToken cancellationToken = default);
    }
}
