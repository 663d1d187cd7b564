/*
 * Defaults to 404, but any int passed is cast to HttpStatusCode.
 */
using System.Net;

namespace BuildingBlocks.Exceptions;

public class NotFoundException(string message, int statusCode = 404)
    : CustomException(message, (HttpStatusCode)statusCode);
