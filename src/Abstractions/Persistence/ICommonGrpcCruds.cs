/*
 * Splits generic operations for a gRPC-exposed entity into five separate contracts: add, read,
 * update, delete and lookup. An implementation can therefore take on only the ones it needs. Add,
 * read and update return response messages typed over one response-data type. The new()
 * constraints on the message types let implementations create empty messages to fill in. Read
 * covers lookup by one id, by many ids, fetching everything, and paging. Lookup returns
 * lightweight lookup DTOs, either as async streams or as single, list or page messages.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Grpcs;

namespace BuildingBlocks.Abstractions.Persistence;

/// <summary>
/// TAddEntityReqMessage is unconstrained, so any request shape is accepted. The result is always
/// the entity response message.
/// </summary>
public interface ICommonAddStoreService<TAddEntityReqMessage, TEntityResData, TEntityResMessage>
    where TEntityResData : ICustomGrpcResponseData
    where TEntityResMessage : ICustomGrpcResponseMessageWithDataGeneric<TEntityResData>, new()
{
    Task<TEntityResMessage> AddAsync(TAddEntityReqMessage req, CancellationToken cancellationToken = default);
}

/// <summary>
/// The six type parameters must line up. The list and page data types must wrap TEntityResData, and
/// the list and page messages must wrap those data types. A mismatched set of types fails to
/// compile.
/// </summary>
public interface ICommonReadStoreService<
    TEntityResData,
    TEntityResMessage,
    TListEntityResData,
    TListEntityResMessage,
    TPageEntityResData,
    TPageEntityResMessage>
    where TEntityResData : ICustomGrpcResponseData
    where TEntityResMessage : ICustomGrpcResponseMessageWithDataGeneric<TEntityResData>, new()
    where TListEntityResData : ICustomGrpcResponseListDto<TEntityResData>, new()
    where TListEntityResMessage : ICustomGrpcResponseMessageList<TListEntityResData, TEntityResData>, new()
    where TPageEntityResData : ICustomGrpcResponsePageDto<TEntityResData>, new()
    where TPageEntityResMessage : ICustomGrpcResponseMessagePage<TPageEntityResData, TEntityResData>, new()
{
    Task<TEntityResMessage> GetByIdAsync(CommonActionByIdReqDto req,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetching by many ids and fetching all both return the same list message type. Only paging
    /// uses the page message.
    /// </summary>
    Task<TListEntityResMessage> GetAllByIdsAsync(CommonActionByIdsReqDto req,
        CancellationToken cancellationToken = default);

    Task<TListEntityResMessage> GetAllAsync(CommonGetAllReqDto req,
        CancellationToken cancellationToken = default);

    Task<TPageEntityResMessage> GetPageAsync(CommonGetPageReqDto req,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Mirrors the add contract. The request type is free, and the same entity response message comes
/// back.
/// </summary>
public interface ICommonUpdateStoreService<TUpdateEntityReqMessage, TEntityResData, TEntityResMessage>
    where TEntityResData : ICustomGrpcResponseData
    where TEntityResMessage : ICustomGrpcResponseMessageWithDataGeneric<TEntityResData>, new()
{
    Task<TEntityResMessage> UpdateAsync(TUpdateEntityReqMessage req, CancellationToken cancellationToken = default);
}

/// <summary>
/// Delete returns a shared empty response message instead of entity data, so it needs no type
/// parameters.
/// </summary>
public interface ICommonDeleteStoreService
{
    Task<CommondEmptyResDtoMessage> DeleteAsync(CommonActionByIdReqDto req, CancellationToken cancellationToken = default);
}

public interface ICommonLookupStoreService
{
    /// <summary>
    /// The streaming variants yield lookups one by one as IAsyncEnumerable. The Lookup* methods
    /// below instead return complete messages.
    /// </summary>
    IAsyncEnumerable<CommonLookupResDto> StreamLookupsAsync(CommonGetAllReqDto req,
        [EnumeratorCancellation] CancellationToken cancellationToken = default);

    IAsyncEnumerable<CommonLookupResDto> StreamLookupsPageAsync(CommonGetPageReqDto req,
        [EnumeratorCancellation] CancellationToken cancellationToken = default);

    Task<CommonLookupResDtoMessage> LookupGetByIdAsync(CommonActionByIdReqDto req,
        CancellationToken cancellationToken = default);

    Task<CommonLookupListResDtoMessage> LookupGetAllByIdsAsync(CommonActionByIdsReqDto req,
        CancellationToken cancellationToken = default);

    Task<CommonLookupListResDtoMessage> LookupGetAllAsync(CommonGetAllReqDto req,
        CancellationToken cancellationToken = default);

    Task<CommonLookupPageResDtoMessage> LookupGetPageAsync(CommonGetPageReqDto req,
        CancellationToken cancellationToken = default);
}
