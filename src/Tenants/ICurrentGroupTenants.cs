/*
 * Declares part of a partial contract returning the current group's identifier as a string.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.LordezoTenants.Models;

namespace BuildingBlocks.Tenants;

public partial interface ICurrentGroupTenants
{
    string GetCurrentGroupId();
}
