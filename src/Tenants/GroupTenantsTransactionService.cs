/*
 * Tracks, per asynchronous flow, whether a group-tenants transaction scope is open. BeginScope
 * stores a new Scope in an AsyncLocal and refuses to nest, and disposing that Scope clears it
 * again.
 */
namespace BuildingBlocks.Tenants;

public sealed class GroupTenantsTransactionService : IGroupTenantsTransactionService
{
    private readonly System.Threading.AsyncLocal<Scope?> _current = new();

    public bool IsInGroupTenantsScopeTransaction()
    {
        var scope = _current.Value;
        // IsActive is checked because flows that captured the value earlier still hold the
        // reference after disposal.
        return scope is not null && scope.IsActive;
    }

    public IDisposable BeginScope()
    {
        if (IsInGroupTenantsScopeTransaction())
            throw new InvalidOperationException(
                "A group-tenants transaction scope is already active in the current execution context.");

        var scope = new Scope(this);
        _current.Value = scope;
        return scope;
    }

    private void EndScope(Scope scope)
    {
        if (ReferenceEquals(_current.Value, scope)) _current.Value = null;
    }

    private sealed class Scope : IDisposable
    {
        private readonly GroupTenantsTransactionService _service;
        private int _active = 1;

        public Scope(GroupTenantsTransactionService service)
        {
            _service = service;
        }

        public bool IsActive => Volatile.Read(ref _active) == 1;

        public void Dispose()
        {
            // Exchange makes Dispose idempotent; only the first call clears the flow's value.
            if (Interlocked.Exchange(ref _active, 0) == 1) _service.EndScope(this);
        }
    }
}
