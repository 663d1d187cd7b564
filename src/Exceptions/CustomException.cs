/*
 * Base exception carrying an HTTP status, 400 unless given, an optional numeric code and per-field
 * error messages.
 */
using System.Net;

namespace BuildingBlocks.Exceptions;

public class CustomException : Exception
{
    public CustomException(string message, HttpStatusCode statusCode = HttpStatusCode.BadRequest, int? code = null)
        : this(message, null, statusCode, code)
    {
    }

    public CustomException(string message, Exception? innerException, HttpStatusCode statusCode = HttpStatusCode.BadRequest, int? code = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        Code = code;
    }

    public HttpStatusCode StatusCode { get; }

    public int? Code { get; }

    public Dictionary<string, string[]> Errors { get; set; } = new();

    /// <summary>
    /// Only status, message and Errors reach the details; the numeric Code is not carried over.
    /// </summary>
    public CustomExceptionDetails GetExceptionDetails() => new((int)StatusCode, Message, Errors);
}
