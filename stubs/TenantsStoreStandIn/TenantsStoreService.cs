// Stand-in for the remote tenants-store gRPC service: GetAll returns every tenant of the file;
// TryGet and TryGetByIdentifier the one whose id or identifier matches (case-insensitive), else
// no data.
using App.Grpc.Protobuf.LordezoTenantsStore.v0101;
using App.Grpc.Protobuf.LordezoTenantsStore.v0101.DTO;
using Grpc.Core;

namespace TenantsStoreStandIn;

public sealed class TenantsStoreService(TenantsFile file) : LordezoTenantsStore.LordezoTenantsStoreBase
{
    public override Task<LordezoTenantsInfoListResDtoMessage> GetAll(GetAllRequest request, ServerCallContext context)
        => Task.FromResult(new LordezoTenantsInfoListResDtoMessage { Data = new TenantInfoListResDto { Items = { file.Tenants } } });

    public override Task<LordezoTenantInfoResDtoMessage> TryGet(TryGetRequest request, ServerCallContext context)
        => Task.FromResult(Find(t => t.Id, request.Id));

    public override Task<LordezoTenantInfoResDtoMessage> TryGetByIdentifier(TryGetByIdentifierRequest request, ServerCallContext context)
        => Task.FromResult(Find(t => t.Identifier, request.Identifier));

    private LordezoTenantInfoResDtoMessage Find(Func<LordezoTenantInfoResDto, string> key, string value)
        => new() { Data = file.Tenants.FirstOrDefault(t => string.Equals(key(t), value, StringComparison.OrdinalIgnoreCase)) };
}
