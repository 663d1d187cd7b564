/*
 * Runs one database transaction per tenant scope as a single coordinated unit and records every
 * step. Transactions are opened one tenant at a time. SaveChanges runs for all tenants in parallel
 * only if every open succeeded, and commits run one at a time only if every save succeeded;
 * otherwise that phase is recorded as Skipped for each tenant. Any opened transaction that did not
 * commit is then rolled back, and every opened transaction is disposed in a finally block. Each
 * step yields a TenantPhaseResult, and the returned DistributedTransactionResult derives Success
 * and PartialCommit from the Commit entries alone.
 */
using BuildingBlocks.Abstractions.Persistence;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.Tenants;

public class DefaultGroupTenantsScopeTransactionV2
{
    private sealed class Participant
    {
        public Participant(string tenant, IDbFacadeResolver db)
        {
            Tenant = tenant;
            Db = db;
        }

        public string Tenant { get; }
        public IDbFacadeResolver Db { get; }
        /// <summary>
        /// Stays null when Begin failed for this tenant; later steps use this to decide whether to
        /// save, roll back or dispose.
        /// </summary>
        public IDbContextTransaction? Tx { get; set; }
        /// <summary>
        /// Set only after CommitAsync returns, so a tenant whose commit threw remains a rollback
        /// target.
        /// </summary>
        public bool Committed { get; set; }
    }

    public sealed record TenantPhaseResult(
        string Tenant,
        TransactionPhase Phase,
        PhaseStatus Status,
        string? Details,
        string? Error,
        TimeSpan Duration);

    /// <summary>
    /// With no tenants there are no Commit entries, so the All check alone would be vacuously true;
    /// the Any check makes Success false in that case. Skipped commit entries count as not
    /// succeeded.
    /// </summary>
    public sealed record DistributedTransactionResult(IReadOnlyList<TenantPhaseResult> Results)
    {
        /// <summary>
        /// True only if at least one participant reached the commit phase
        /// AND every recorded commit call succeeded.
        /// </summary>
        public bool Success =>
            Results.Where(r => r.Phase == TransactionPhase.Commit).All(r => r.Status == PhaseStatus.Succeeded)
            && Results.Any(r => r.Phase == TransactionPhase.Commit);

        /// <summary>
        /// True if at least one participant successfully committed, but at least one did not.
        /// </summary>
        public bool PartialCommit =>
            Results.Any(r => r.Phase == TransactionPhase.Commit && r.Status == PhaseStatus.Succeeded)
            && Results.Any(r => r.Phase == TransactionPhase.Commit && r.Status != PhaseStatus.Succeeded);
    }

    public enum TransactionPhase { Begin, SaveChanges, Commit, Rollback }
    public enum PhaseStatus { Succeeded, Failed, Skipped }

    /// <summary>
    /// Any exception, including cancellation, is caught and becomes a Failed entry carrying the
    /// full exception text, so one failing tenant never aborts the caller's loops. Duration covers
    /// the action until it returns or throws.
    /// </summary>
    private static async Task<TenantPhaseResult> RunAsync(
        string tenant,
        TransactionPhase phase,
        Func<Task<string?>> action)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var details = await action();
            return new TenantPhaseResult(tenant, phase, PhaseStatus.Succeeded, details, null, sw.Elapsed);
        }
        catch (Exception ex)
        {
            return new TenantPhaseResult(tenant, phase, PhaseStatus.Failed, null, ex.ToString(), sw.Elapsed);
        }
    }

    private static TenantPhaseResult Skipped(string tenant, TransactionPhase phase, string reason) =>
        new(tenant, phase, PhaseStatus.Skipped, reason, null, TimeSpan.Zero);


    public static async Task<DistributedTransactionResult> ExecuteTransactionalAsync(
        IReadOnlyDictionary<string, AsyncServiceScope> tenants,
        CancellationToken cancellationToken)
    {
        var results = new List<TenantPhaseResult>();

        // Tenant order follows the dictionary's enumeration and fixes the order of begins, commits
        // and rollbacks. A scope without an IDbFacadeResolver throws here, before any transaction
        // is opened.
        var participants = tenants.Select(t => new Participant(
            tenant: t.Key,
            db: t.Value.ServiceProvider.GetRequiredService<IDbFacadeResolver>()
        )).ToList();
        
        try
        {
            // A failed begin does not stop the loop, so later tenants still open transactions,
            // which are rolled back further down.
            foreach (var p in participants)
            {
                results.Add(await RunAsync(p.Tenant, TransactionPhase.Begin, async () =>
                {
                    p.Tx = await p.Db.Database.BeginTransactionAsync(cancellationToken);
                    return "Transaction opened";
                }));
            }

            var allBegun = participants.All(p => p.Tx != null);
            if (allBegun)
            {
                // Saves run concurrently and each outcome is recorded on its own; WhenAll does not
                // fault because RunAsync catches every exception.
                var saveResults = await Task.WhenAll(participants.Select(async p =>
                    await RunAsync(
                        p.Tenant,
                        TransactionPhase.SaveChanges,
                        async () =>
                        {
                            var affected = await p.Db.SaveChangesAsync(cancellationToken);
                            return $"{affected} row(s) affected, uncommitted";
                        })));
                results.AddRange(saveResults);
            }
            else
            {
                // A tenant's transaction failed to even open; don't write for
                // anyone, don't attempt commits. Make the skip explicit so the
                // result accurately reports that this didn't happen.
                results.AddRange(participants.Select(p => Skipped(
                    p.Tenant,
                    TransactionPhase.SaveChanges,
                    "A tenant failed to begin its transaction")));
            }

            var allSaved = allBegun && results
                .Where(r => r.Phase == TransactionPhase.SaveChanges)
                .All(r => r.Status == PhaseStatus.Succeeded);

            if (allSaved)
            {
                // Every tenant successfully wrote uncommitted changes. Now commit them.
                // NOTE: committing is sequential here. If one tenant's commit fails before
                // the others' commits happen, you get a mixed outcome: some committed,
                // some not.
                foreach (var p in participants)
                {
                    // CancellationToken.None keeps cancellation from stopping commits partway. A
                    // failed commit does not stop the loop: with tenants A, B and C where B fails,
                    // A and C still commit and B is rolled back below, so PartialCommit is true.
                    results.Add(await RunAsync(p.Tenant, TransactionPhase.Commit, async () =>
                    {
                        await p.Tx!.CommitAsync(CancellationToken.None);
                        p.Committed = true;
                        return "Committed";
                    }));
                }
            }
            else
            {
                results.AddRange(participants.Select(p => Skipped(
                    p.Tenant,
                    TransactionPhase.Commit,
                    "A tenant failed before the commit phase")));
            }

            // When commits were skipped this covers every opened transaction; otherwise it covers
            // only tenants whose commit failed.
            var rollbackTargets = participants.Where(p => p.Tx is not null && !p.Committed);
            foreach (var p in rollbackTargets)
            {
                results.Add(await RunAsync(p.Tenant, TransactionPhase.Rollback, async () =>
                {
                    await p.Tx!.RollbackAsync(CancellationToken.None);
                    return "Rolled back";
                }));
            }
        }
        finally
        {
            // Runs on every path, disposing each opened transaction whether it committed, rolled
            // back or failed.
            foreach (var p in participants)
            {
                if (p.Tx is not null)
                    await p.Tx.DisposeAsync();
            }
        }

        return new DistributedTransactionResult(results);
    }
}
