/*
 * Exception fixed to status 403 Forbidden, with no numeric code.
 */
using System.Net;

namespace BuildingBlocks.Exceptions;

public class CustomForbiddenException(string message) : CustomException(message, HttpStatusCode.Forbidden);
