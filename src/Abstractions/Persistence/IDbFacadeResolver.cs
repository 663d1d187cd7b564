/*
 * Exposes an EF Core DatabaseFacade together with SaveChangesAsync. Callers can reach
 * database-level operations and save changes without depending on a concrete DbContext type.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace BuildingBlocks.Abstractions.Persistence;

public interface IDbFacadeResolver
{
    DatabaseFacade Database { get; }
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
