/*
 * Takes any status code; the int is cast directly to HttpStatusCode.
 */
using System.Net;

namespace BuildingBlocks.Exceptions;

public class BadRequestException(string message, int statusCode, Exception? innerException = null)
    : CustomException(message, innerException, (HttpStatusCode)statusCode);
