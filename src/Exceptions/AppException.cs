/*
 * Application error with either an explicit HTTP status, or a numeric code under status 400 Bad
 * Request.
 */
using System.Net;

namespace BuildingBlocks.Exceptions;

public class AppException : CustomException
{
    public AppException(string message, HttpStatusCode statusCode) : base(message, statusCode)
    {
    }

    public AppException(string message, int? code) : base(message, HttpStatusCode.BadRequest, code)
    {
    }
}
