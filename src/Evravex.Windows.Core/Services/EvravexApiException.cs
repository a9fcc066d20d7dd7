/*
 * Keeps the HTTP status beside the message, so callers can branch on 404 or 401.
 */
using System.Net;

namespace Evravex.Windows.Core.Services;

public sealed class EvravexApiException(string message, HttpStatusCode statusCode) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}
