/*
 * Defines an exception that records which worker failed on which queue item and in what state, and
 * passes the message, inner exception and status details on to CustomException.
 */
using System.Net;
using BuildingBlocks.CommonQueueStores.Models;
using BuildingBlocks.Exceptions;

namespace BuildingBlocks.CommonQueueStores;

public class CommonQueueItemProcessingException : CustomException
{
    /// <summary>
    /// Status defaults to BadRequest with code 400 unless the caller supplies others, and
    /// innerException may stay null.
    /// </summary>
    public CommonQueueItemProcessingException(string workerId,
        string queueItemId, CommonQueueItemState queueItemState,
        string message,
        Exception? innerException = null,
        HttpStatusCode statusCode = HttpStatusCode.BadRequest,
        int? code = 400) : base(message, innerException, statusCode, code)
    {
        WorkerId = workerId;
        QueueItemId = queueItemId;
        QueueItemState = queueItemState;
    }

    public CommonQueueItemState QueueItemState { get; }
    public string WorkerId { get; }
    public string QueueItemId { get; }
}
