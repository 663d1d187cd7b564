using System.Net;
using BuildingBlocks.Exceptions;

namespace BuildingBlocks.NoSql.ElasticSearch;

/// <summary>
/// Represents errors raised by Elasticsearch repository operations.
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="ElasticSearchException"/> class.
/// </remarks>
/// <param name="message">Human readable error message.</param>
/// <param name="debugInformation">
/// Optional debugging details. This is never used as the client-facing error message.
/// </param>
/// <param name="innerException">Optional original Elasticsearch client exception.</param>
public class ElasticSearchException(string message, string? debugInformation = null, Exception? innerException = null)
    : CustomException(message, innerException, HttpStatusCode.InternalServerError)
{
    /// <summary>
    /// Kept apart from the message so the details can be logged without reaching the client; the
    /// base always maps this exception to HTTP 500.
    /// </summary>
    public string? DebugInformation { get; } = debugInformation;
}
