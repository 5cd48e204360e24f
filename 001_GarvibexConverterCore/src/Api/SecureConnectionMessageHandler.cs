using System.Net;
using System.Net.Security;
using System.Net.Http;
using System.Security.Authentication;

namespace Garvibex.Converter.Core.Api;

/// <summary>
/// Wraps the inner handler so a TLS handshake/identity failure becomes a distinct
/// <see cref="SecureConnectionException"/>: a genuine security failure must NOT be retried nor be
/// reported as "cannot reach the license server".
/// </summary>
internal sealed class SecureConnectionMessageHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    /// <summary>
    /// Any other exception, including cancellation and non-TLS request failures, passes through
    /// unchanged; only a secure-connection failure is converted.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            return await base.SendAsync(request, ct).ConfigureAwait(false);
        }
        // Only outside a SecureConnectionException: re-wrapping (which keeps the root
        // AuthenticationException in its chain) would wrap the same failure again.
        catch (HttpRequestException e) when (e is not SecureConnectionException && IsSecureConnectionFailure(e))
        {
            throw new SecureConnectionException(e);
        }
    }

    /// <summary>
    /// .NET reports the TLS alert kind as a typed <see cref="HttpRequestError"/> on 8.0+, the root cause
    /// stays an <see cref="AuthenticationException"/> in the inner chain; any other chain is a plain
    /// "cannot reach the server".
    /// </summary>
    internal static bool IsSecureConnectionFailure(HttpRequestException error)
    {
        if (error.HttpRequestError == HttpRequestError.SecureConnectionError)
            return true;

        // A typed error other than Unknown (name resolution, connection refused, timeout) is an
        // ordinary connectivity problem, so the inner chain is not searched.
        if (error.HttpRequestError != HttpRequestError.Unknown)
            return false;

        // Walks the whole inner chain because the AuthenticationException can sit several levels
        // below the HttpRequestException.
        for (Exception? inner = error.InnerException; inner is not null; inner = inner.InnerException)
            if (inner is AuthenticationException)
                return true;

        return false;
    }
}

/// <summary>
/// The TLS connection to the license server is refused by a security check. <see cref="TechnicalDetails"/>
/// keeps the underlying error for the support audit.
/// </summary>
public sealed class SecureConnectionException(Exception cause)
    : HttpRequestException("Secure connection to the Garvibex license server failed.", cause, HttpStatusCode.ServiceUnavailable)
{
    /// <summary>
    /// Combines the cause with one level of its inner error, e.g. "The SSL connection could not be
    /// established: &lt;inner message&gt;"; deeper causes are dropped.
    /// </summary>
    public string TechnicalDetails { get; } = Describe(cause);

    /// <summary>
    /// Both TLS profiles failed: the two failures are kept as the inner AggregateException, and the
    /// details name the attempts in the order they were made with each failure's message.
    /// </summary>
    public SecureConnectionException(Exception first, Exception second, string attempts) : this(new AggregateException(first, second))
        => TechnicalDetails = "Tentativas: " + attempts + Environment.NewLine + "1) " + Describe(first) + Environment.NewLine + "2) " + Describe(second);

    private static string Describe(Exception error) => error.Message + (error.InnerException is { } inner ? ": " + inner.Message : "");
}
