/*
 * Wraps storage operations in gRPC reply messages. Each public method builds a reply with status
 * 200 and title "Success", awaits a protected abstract Internal method that a subclass supplies,
 * and stores its result in Data. A CustomException thrown there is turned into the reply's status,
 * title and field errors through GetExceptionDetails. Any other exception replaces the reply with
 * a fresh one holding status 500 and the exception message, so failures from the Internal methods
 * come back as replies rather than being rethrown. The ById list variants rewrite their request
 * into a GetAll request and reuse that path, while the streaming lookups are left wholly to
 * subclasses.
 */
using System.Runtime.CompilerServices;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Exceptions;
using BuildingBlocks.Grpcs;
using BuildingBlocks.Web;
using MapsterMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.Abstractions.Persistence;

/// <summary>
/// The new() constraints on the reply and data types let the base class create replies and empty
/// list DTOs itself. The constraints on the reply interfaces give it the Status, Title, Data and
/// Errors members it fills in.
/// </summary>
public abstract class AbstractCommonStoreService<TEntity, TKey, TEntityResData, TEntityResMessage, TListEntityResData,
    TListEntityResMessage, TPageEntityResData, TPageEntityResMessage, TAddEntityReqMessage, TUpdateEntityReqMessage>(
    ILogger logger, IServiceProvider serviceProvider)
    : ICommonAddStoreService<TAddEntityReqMessage, TEntityResData, TEntityResMessage>,
        ICommonDeleteStoreService,
        ICommonUpdateStoreService<TUpdateEntityReqMessage, TEntityResData, TEntityResMessage>,
        ICommonReadStoreService<TEntityResData, TEntityResMessage,
            TListEntityResData, TListEntityResMessage, TPageEntityResData, TPageEntityResMessage>,
        ICommonLookupStoreService
    where TEntity : class, IHasIdProp<TKey>, ICustomGrpcResponseData
    where TEntityResData : ICustomGrpcResponseData
    where TEntityResMessage : ICustomGrpcResponseMessageWithDataGeneric<TEntityResData>, new()
    where TListEntityResData : ICustomGrpcResponseListDto<TEntityResData>, new()
    where TListEntityResMessage : ICustomGrpcResponseMessageList<TListEntityResData, TEntityResData>, new()
    where TPageEntityResData : ICustomGrpcResponsePageDto<TEntityResData>, new()
    where TPageEntityResMessage : ICustomGrpcResponseMessagePage<TPageEntityResData, TEntityResData>, new()
{
    protected readonly ILogger _logger = logger;
    protected readonly IServiceProvider _sp = serviceProvider;
    /// <summary>
    /// Resolved from the service provider only when Value is first read, so building the service
    /// does not need IMapper; GetRequiredService throws at that first read if no mapper is
    /// registered.
    /// </summary>
    protected readonly Lazy<IMapper> _mapper = new(() => serviceProvider.GetRequiredService<IMapper>());

    /// <summary>
    /// Contract for every Internal method: return the payload, or throw. A CustomException becomes
    /// the reply's status and errors, and anything else becomes status 500.
    /// </summary>
    protected abstract Task<TEntityResData> InternalAddAsync(TAddEntityReqMessage req,
        CancellationToken cancellationToken = default);

    protected abstract Task InternalDeleteAsync(CommonActionByIdReqDto req,
        CancellationToken cancellationToken = default);

    protected abstract Task<TEntityResData> InternalUpdateAsync(TUpdateEntityReqMessage req,
        CancellationToken cancellationToken = default);

    protected abstract Task<TListEntityResData> InternalGetAllAsync(CommonGetAllReqDto req,
        CancellationToken cancellationToken = default);

    protected abstract Task<TEntityResData> InternalGetByIdAsync(CommonActionByIdReqDto req,
        CancellationToken cancellationToken = default);

    protected abstract Task<TPageEntityResData> InternalGetPageAsync(CommonGetPageReqDto req,
        CancellationToken cancellationToken = default);

    protected abstract Task<CommonLookupListResDto> InternalLookupGetAllAsync(CommonGetAllReqDto req,
        CancellationToken cancellationToken = default);

    protected abstract Task<CommonLookupResDto> InternalLookupGetByIdAsync(CommonActionByIdReqDto req,
        CancellationToken cancellationToken = default);

    protected abstract Task<CommonLookupPageResDto> InternalLookupGetPageAsync(CommonGetPageReqDto req,
        CancellationToken cancellationToken = default);

    public async Task<TEntityResMessage> AddAsync(TAddEntityReqMessage req, CancellationToken cancellationToken = default)
    {
        // Starts as the success reply, so the try block only has to fill in Data when
        // InternalAddAsync returns normally.
        var res = new TEntityResMessage()
        {
            Status = 200,
            Title = "Success"
        };

        try
        {
            res.Data = await InternalAddAsync(req, cancellationToken);

        }
        catch (CustomException e)
        {
            // The details carry the status code, title and field errors that replace the success
            // values set above.
            var customExceptionDetails = e.GetExceptionDetails();
            res.Status = customExceptionDetails.StatusCode;
            res.Title = customExceptionDetails.Title;
            // The field errors are added to the reply's existing map.
            customExceptionDetails.AddErrorsToMapField(res.Errors);
        }
        catch (Exception e)
        {
            // A new reply is built instead of reusing res, so it has no Data and no errors. An
            // OperationCanceledException from a cancelled token also lands here and is reported as
            // 500 with its message as the title.
            res = new TEntityResMessage()
            {
                Status = 500,
                Title = e.Message
            };
        }

        return res;
    }

    public async Task<CommondEmptyResDtoMessage> DeleteAsync(CommonActionByIdReqDto req, CancellationToken cancellationToken = default)
    {
        var res = new CommondEmptyResDtoMessage
        {
            Status = 200,
            Title = "Success"
        };

        try
        {
            await InternalDeleteAsync(req, cancellationToken);

            // Returning inside the try gives the same result as the final return; the catch blocks
            // only change res before reaching it.
            return res;

        }
        catch (CustomException e)
        {
            var customExceptionDetails = e.GetExceptionDetails();
            res.Status = customExceptionDetails.StatusCode;
            res.Title = customExceptionDetails.Title;
            customExceptionDetails.AddErrorsToMapField(res.Errors);
        }
        catch (Exception e)
        {
            // Same fallback as AddAsync: a fresh empty reply with status 500 and the raw exception
            // message.
            res = new CommondEmptyResDtoMessage
            {
                Status = 500,
                Title = e.Message
            };
        }

        return res;
    }

    public async Task<TEntityResMessage> UpdateAsync(TUpdateEntityReqMessage req,
        CancellationToken cancellationToken = default)
    {
        var res = new TEntityResMessage()
        {
            Status = 200,
            Title = "Success"
        };

        try
        {
            // Data is assigned only if InternalUpdateAsync completes, so a failed update never
            // carries a partial payload.
            res.Data = await InternalUpdateAsync(req, cancellationToken);

        }
        catch (CustomException e)
        {
            var customExceptionDetails = e.GetExceptionDetails();
            res.Status = customExceptionDetails.StatusCode;
            res.Title = customExceptionDetails.Title;
            customExceptionDetails.AddErrorsToMapField(res.Errors);
        }
        catch (Exception e)
        {
            res = new TEntityResMessage()
            {
                Status = 500,
                Title = e.Message
            };
        }

        return res;
    }

    public virtual async Task<TListEntityResMessage> GetAllAsync(CommonGetAllReqDto req, CancellationToken cancellationToken = default)
    {
        // Data is preset to an empty list so a CustomException reply still has a non-null Data.
        // The 500 path below builds its reply without this preset.
        var res = new TListEntityResMessage()
        {
            Status = 200,
            Data = new TListEntityResData(),
            Title = "Success"
        };

        try
        {
            // Virtual, so a subclass override of GetAllAsync also serves GetAllByIdsAsync, which
            // calls it.
            res.Data = await InternalGetAllAsync(req, cancellationToken);
        }
        catch (CustomException e)
        {
            var customExceptionDetails = e.GetExceptionDetails();
            res.Status = customExceptionDetails.StatusCode;
            res.Title = customExceptionDetails.Title;
            customExceptionDetails.AddErrorsToMapField(res.Errors);
        }
        catch (Exception e)
        {
            res = new TListEntityResMessage()
            {
                Status = 500,
                Title = e.Message
            };
        }

        return res;
    }

    public Task<TListEntityResMessage> GetAllByIdsAsync(CommonActionByIdsReqDto req, CancellationToken cancellationToken = default)
    {
        // The ids become one "id" filter with the In operator over a comma-joined string. For
        // example, Ids "a", "b", "c" give Value "a,b,c".
        var filters = new Dictionary<string, CommonPropFilterItemDto>
        {
            {
                "id", new CommonPropFilterItemDto
                {
                    ConOp = CommonCondOpValue.In,
                    Level = 0,
                    LogOp = CommonLogicOpValue.And,
                    Value = string.Join(',', req.Ids.ToList())
                }
            }
        };

        // The collection initializers add the caller's context entries and the single filter entry
        // to the new request's own collections rather than replacing them.
        CommonGetAllReqDto reqDto = new()
        {
            Context =
            {
                req.Context
            },
            Filters =
            {
                filters
            }
        };

        // The task is returned without awaiting, so all error handling happens in GetAllAsync, and
        // its reply is what the caller receives.
        return GetAllAsync(reqDto, cancellationToken);
    }

    public async Task<TEntityResMessage> GetByIdAsync(CommonActionByIdReqDto req,
        CancellationToken cancellationToken = default)
    {
        var res = new TEntityResMessage
        {
            Status = 200,
            Title = "Success"
        };

        try
        {
            var data = await InternalGetByIdAsync(req, cancellationToken);

            // A null payload is thrown inside the try, so the catch blocks below turn it into the
            // reply. The "Id" error entry names the missing id, e.g. "Not found record with id 42"
            // for Id 42.
            if (data is null)
            {
                throw new NotFoundException($"Not found record with id {req.Id}", StatusCodes.Status404NotFound)
                {
                    Errors = { { "Id", [$"Not found record with id {req.Id}"] } }
                };
            }

            res.Data = data;

            return res;
        }
        catch (CustomException e)
        {
            var customExceptionDetails = e.GetExceptionDetails();
            res.Status = customExceptionDetails.StatusCode;
            res.Title = customExceptionDetails.Title;
            customExceptionDetails.AddErrorsToMapField(res.Errors);
        }
        catch (Exception e)
        {
            res = new TEntityResMessage
            {
                Status = 500,
                Title = e.Message
            };
        }

        return res;
    }

    public async Task<TPageEntityResMessage> GetPageAsync(CommonGetPageReqDto req,
        CancellationToken cancellationToken = default)
    {
        // Unlike GetAllAsync, Data is not preset here, so a CustomException reply keeps whatever
        // Data a new page message has by default.
        var res = new TPageEntityResMessage
        {
            Status = 200,
            Title = "Success"
        };

        try
        {
            res.Data = await InternalGetPageAsync(req, cancellationToken);

            return res;
        }
        catch (CustomException e)
        {
            var customExceptionDetails = e.GetExceptionDetails();
            res.Status = customExceptionDetails.StatusCode;
            res.Title = customExceptionDetails.Title;
            customExceptionDetails.AddErrorsToMapField(res.Errors);
        }
        catch (Exception e)
        {
            res = new TPageEntityResMessage
            {
                Status = 500,
                Title = e.Message
            };
        }

        return res;
    }

    public virtual async Task<CommonLookupListResDtoMessage> LookupGetAllAsync(CommonGetAllReqDto req, CancellationToken cancellationToken = default)
    {
        // Same preset as GetAllAsync: an empty lookup list, so a CustomException reply still
        // carries an empty Data.
        var res = new CommonLookupListResDtoMessage()
        {
            Status = 200,
            Data = new CommonLookupListResDto(),
            Title = "Success"
        };

        try
        {
            res.Data = await InternalLookupGetAllAsync(req, cancellationToken);
        }
        catch (CustomException e)
        {
            var customExceptionDetails = e.GetExceptionDetails();
            res.Status = customExceptionDetails.StatusCode;
            res.Title = customExceptionDetails.Title;
            customExceptionDetails.AddErrorsToMapField(res.Errors);
        }
        catch (Exception e)
        {
            // As in the other methods, the replacement reply has no Data, not even the empty list
            // preset above.
            res = new CommonLookupListResDtoMessage()
            {
                Status = 500,
                Title = e.Message
            };
        }

        return res;
    }

    /// <summary>
    /// Same rewrite as GetAllByIdsAsync: one "id" In filter over the comma-joined ids, sent to
    /// LookupGetAllAsync.
    /// </summary>
    public virtual Task<CommonLookupListResDtoMessage> LookupGetAllByIdsAsync(CommonActionByIdsReqDto req, CancellationToken cancellationToken = default)
    {
        var filters = new Dictionary<string, CommonPropFilterItemDto>
        {
            {
                "id", new CommonPropFilterItemDto
                {
                    ConOp = CommonCondOpValue.In,
                    Level = 0,
                    LogOp = CommonLogicOpValue.And,
                    Value = string.Join(',', req.Ids.ToList())
                }
            }
        };

        CommonGetAllReqDto reqDto = new()
        {
            Context =
            {
                req.Context
            },
            Filters =
            {
                filters
            }
        };

        return LookupGetAllAsync(reqDto, cancellationToken);
    }

    public virtual async Task<CommonLookupResDtoMessage> LookupGetByIdAsync(CommonActionByIdReqDto req,
        CancellationToken cancellationToken = default)
    {
        var res = new CommonLookupResDtoMessage
        {
            Status = 200,
            Title = "Success"
        };

        try
        {
            var data = await InternalLookupGetByIdAsync(req, cancellationToken);

            if (data is null)
            {
                // Here Errors is assigned a new dictionary, while GetByIdAsync adds to the
                // existing one. Either way, the "Id" entry reaches the catch block through the
                // exception.
                throw new NotFoundException($"Not found record with id {req.Id}", StatusCodes.Status404NotFound)
                {
                    Errors = new Dictionary<string, string[]> { { "Id", [$"Not found record with id {req.Id}"] } }
                };
            }

            res.Data = data;

            return res;
        }
        catch (CustomException e)
        {
            var customExceptionDetails = e.GetExceptionDetails();
            res.Status = customExceptionDetails.StatusCode;
            res.Title = customExceptionDetails.Title;
            customExceptionDetails.AddErrorsToMapField(res.Errors);
        }
        catch (Exception e)
        {
            res = new CommonLookupResDtoMessage
            {
                Status = 500,
                Title = e.Message
            };
        }

        return res;
    }

    public virtual async Task<CommonLookupPageResDtoMessage> LookupGetPageAsync(CommonGetPageReqDto req,
        CancellationToken cancellationToken = default)
    {
        // No Data preset, the same as GetPageAsync.
        var res = new CommonLookupPageResDtoMessage
        {
            Status = 200,
            Title = "Success"
        };

        try
        {
            res.Data = await InternalLookupGetPageAsync(req, cancellationToken);

            return res;
        }
        catch (CustomException e)
        {
            var customExceptionDetails = e.GetExceptionDetails();
            res.Status = customExceptionDetails.StatusCode;
            res.Title = customExceptionDetails.Title;
            customExceptionDetails.AddErrorsToMapField(res.Errors);
        }
        catch (Exception e)
        {
            res = new CommonLookupPageResDtoMessage
            {
                Status = 500,
                Title = e.Message
            };
        }

        return res;
    }

    /// <summary>
    /// These are not wrapped in a status reply. Any exception surfaces to the caller while it
    /// enumerates, and cancellation depends on the overriding iterator honouring the token.
    /// </summary>
    public abstract IAsyncEnumerable<CommonLookupResDto> StreamLookupsAsync(CommonGetAllReqDto req, [EnumeratorCancellation] CancellationToken cancellationToken = default);
    public abstract IAsyncEnumerable<CommonLookupResDto> StreamLookupsPageAsync(CommonGetPageReqDto req, [EnumeratorCancellation] CancellationToken cancellationToken = default);
}
