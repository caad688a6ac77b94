using System.Net;

namespace GalsaVan.Core.Phpvms;

/// <summary>
/// Centralised classification of what went wrong so the UI can show something
/// actionable instead of “HttpRequestException”.
/// </summary>
public sealed class PhpvmsApiException : Exception {
    public ApiErrorKind Kind { get; }
    public HttpStatusCode? StatusCode { get; }
    public string? ErrorType { get; }
    public string? Body { get; }
    public string? Detail { get; }

    /// <summary>
    /// Only kind and message are mandatory. The message and inner exception go to the base
    /// Exception.
    /// </summary>
    public PhpvmsApiException(
        ApiErrorKind kind,
        string message,
        HttpStatusCode? status = null,
        string? errorType = null,
        string? body = null,
        Exception? inner = null,
        string? detail = null)
        : base(message, inner) {
        Kind = kind;
        StatusCode = status;
        ErrorType = errorType;
        Body = body;
        Detail = detail;
    }

    /// <summary>
    /// Casting to int? prints the numeric status code. A missing status or error type prints as an
    /// empty gap, so the output still reads when no HTTP response arrived.
    /// </summary>
    public override string ToString() => $"{Kind} {(int?)StatusCode} {ErrorType}: {Message}";
}
