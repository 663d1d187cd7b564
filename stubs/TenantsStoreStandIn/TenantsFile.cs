// Stand-in for the remote tenants-store gRPC service: the tenants it serves, read once from a
// JSON file in the protobuf JSON form of TenantInfoListResDto ({"items": [...]}).
using App.Grpc.Protobuf.LordezoTenantsStore.v0101.DTO;
using Google.Protobuf;

namespace TenantsStoreStandIn;

public sealed class TenantsFile(IReadOnlyList<LordezoTenantInfoResDto> tenants)
{
    public IReadOnlyList<LordezoTenantInfoResDto> Tenants { get; } = tenants;

    public static TenantsFile Load(string path)
        => new(new JsonParser(JsonParser.Settings.Default.WithIgnoreUnknownFields(true))
            .Parse<TenantInfoListResDto>(File.ReadAllText(path)).Items.ToList());
}
