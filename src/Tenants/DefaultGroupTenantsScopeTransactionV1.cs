/*
 * Saves pending changes across several tenant scopes as one unit. It opens a transaction in each
 * scope, saves every one, then commits them in turn, recording commit failures instead of
 * stopping. If any commit fails, it throws an error listing the committed and failed tenant names.
 * Any exception rolls back every opened transaction, and all transactions are disposed at the end.
 */
using BuildingBlocks.Abstractions.Persistence;
using BuildingBlocks.Exceptions;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using System.Net;

namespace BuildingBlocks.Tenants;

public class DefaultGroupTenantsScopeTransactionV1
{
    public static async Task ExecuteTransactionalAsync(
        IReadOnlyDictionary<string, AsyncServiceScope> tenants,
        CancellationToken cancellationToken)
    {
        List<(string Name, IDbFacadeResolver Db, IDbContextTransaction Tx)> participants = [];

        try {
            // only managed about ServiceProvider instead every context
            foreach ((string name, AsyncServiceScope tenantScope) in tenants) 
            {
                var db = tenantScope.ServiceProvider.GetRequiredService<IDbFacadeResolver>();
                // Every transaction is opened before any save, so a failure in a later begin or
                // save reaches the catch and rolls back the earlier ones.
                var tx = await db.Database.BeginTransactionAsync(cancellationToken);
                participants.Add((name, db, tx));
            }

            foreach ((string name, IDbFacadeResolver db, IDbContextTransaction tx) in participants)
            {
                await db.SaveChangesAsync(cancellationToken);
            }


            List<string> committed = [];
            List<(string Name, Exception ex)> failures = [];

            foreach ((string name, IDbFacadeResolver db, IDbContextTransaction tx) in participants)
            {
                try
                {
                    // Using CancellationToken.None means cancellation cannot halt commits midway.
                    // A failed commit is recorded and the loop moves on to the next tenant.
                    await tx.CommitAsync(CancellationToken.None);
                    committed.Add(name);
                }
                catch (Exception ex)
                {
                    failures.Add((name, ex));
                }
            }

            // fail if exists ex on commit
            if (failures.Count > 0)
            {
                // For tenants A and B where only B's commit throws, committed is ["A"] and
                // failures holds one entry for B.
                throw new CustomException("PartialCommitException", HttpStatusCode.InternalServerError) { Errors = new() {
                    {"committed",committed.ToArray()},
                    {"failures",failures.Select(f=>$"error on [{f.Name}]: [{f.ex.GetType().Name}]{f.ex.Message}").ToArray()},
                }};
            }
        }
        catch
        {
            foreach ((string _, IDbFacadeResolver _, IDbContextTransaction tx) in participants)
            {
                try { await tx.RollbackAsync(CancellationToken.None); } catch { /* ignore rollback errors */ }
            }
            // Rethrows the original exception once the rollbacks are attempted.
            throw;
        }
        finally
        {
            foreach (var (_, _, tx) in participants)
                await tx.DisposeAsync();
        }
    }
}   
