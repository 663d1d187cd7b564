/*
 * Mirrors a gRPC tenants-store client that fetches all tenants, one tenant, or one tenant by
 * identifier, each returned as an AsyncUnaryCall. Every operation has two overloads with the shape
 * Grpc.Core generated clients expose: one takes headers, deadline and token separately, the other
 * bundles them in CallOptions.
 */
using App.Grpc.Protobuf.LordezoTenantsStore.v0101;
using App.Grpc.Protobuf.LordezoTenantsStore.v0101.DTO;
using Grpc.Core;
using System;

namespace BuildingBlocks.LordezoTenants
{
    public interface IAppTenantsStoreGrpcClient
    {
         /// <summary>
         /// Headers default to null and the deadline to none, so a bare call sends no extra
         /// metadata and has no time limit.
         /// </summary>
         AsyncUnaryCall<LordezoTenantsInfoListResDtoMessage> GetAllAsync(GetAllRequest request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
         AsyncUnaryCall<LordezoTenantsInfoListResDtoMessage> GetAllAsync(GetAllRequest request, CallOptions options);
         AsyncUnaryCall<LordezoTenantInfoResDtoMessage> TryGetAsync(TryGetRequest request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
         AsyncUnaryCall<LordezoTenantInfoResDtoMessage> TryGetAsync(TryGetRequest request, CallOptions options);
         AsyncUnaryCall<LordezoTenantInfoResDtoMessage> TryGetByIdentifierAsync(TryGetByIdentifierRequest request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
         AsyncUnaryCall<LordezoTenantInfoResDtoMessage> TryGetByIdentifierAsync(TryGetByIdentifierRequest request, CallOptions options);

    }
}
