/*
 * Builds HttpClient instances whose HTTPS requests are retried over a second TLS profile when the
 * secure connection fails. By default the two transports are one that lets the OS negotiate the
 * protocol and one pinned to TLS 1.2, both without automatic redirects. TlsCompatibilityHandler
 * remembers per origin which profile last worked, tries that one first, and on a secure-connection
 * error retries once with a copy of the request on the other. The remembered origins live in a
 * shared concurrent dictionary, so they carry across requests and threads for the handler's
 * lifetime.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Authentication;

namespace Garvibex.Converter.Core.Networking;

public static class ConverterHttpClient
{
    /// <summary>
    /// A caller-supplied handler replaces the whole TLS fallback chain, and the outer
    /// secure-connection handler always wraps it.
    /// </summary>
    public static HttpClient Create(TimeSpan timeout, HttpMessageHandler? handler = null)
        => new(new Api.SecureConnectionMessageHandler(handler ?? new TlsCompatibilityHandler(Transport(SslProtocols.None), Transport(SslProtocols.Tls12)))) { Timeout = timeout };

    /// <summary>
    /// SslProtocols.None leaves the protocol choice to the operating system; redirects are turned
    /// off for both transports.
    /// </summary>
    internal static HttpClientHandler Transport(SslProtocols protocols)
        => new() { AllowAutoRedirect = false, SslProtocols = protocols };
}

internal sealed class TlsCompatibilityHandler : DelegatingHandler
{
    private readonly HttpMessageInvoker fallback;
    /// <summary>
    /// Keys are scheme, host and port, compared case-insensitively; a key's presence means "try TLS
    /// 1.2 first".
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> compatibleOrigins;
    public TlsCompatibilityHandler(HttpMessageHandler normal, HttpMessageHandler compatible) : base(normal)
    {
        fallback = new HttpMessageInvoker(compatible);
        compatibleOrigins = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Non-HTTPS requests skip the fallback logic entirely.
        if (request.RequestUri?.Scheme != Uri.UriSchemeHttps) return await base.SendAsync(request, ct);
        // The body is buffered up front so it can still be read when Copy builds the retry after
        // the first attempt.
        if (request.Content != null) await request.Content.LoadIntoBufferAsync(ct);
        var origin = request.RequestUri!.GetLeftPart(UriPartial.Authority);
        var preferCompatible = compatibleOrigins.ContainsKey(origin);
        try { return await Send(preferCompatible, request, ct); }
        catch (HttpRequestException first) when (first.HttpRequestError == HttpRequestError.SecureConnectionError && !ct.IsCancellationRequested)
        {
            ct.ThrowIfCancellationRequested();
            // A fresh request is sent because HttpClient does not allow a request message to be
            // sent twice.
            using var retry = await Copy(request, ct);
            try
            {
                var response = await Send(!preferCompatible, retry, ct);
                // The profile that just succeeded becomes the preference: a failing TLS 1.2 origin
                // is dropped from the map, and a failing automatic one is added.
                if (preferCompatible) compatibleOrigins.TryRemove(origin, out _); else compatibleOrigins[origin] = true;
                Trace.TraceInformation("Conexão HTTPS restabelecida para {0}; perfil {1}.", request.RequestUri!.DnsSafeHost, preferCompatible ? "automático" : "TLS 1.2");
                return response;
            }
            catch (HttpRequestException second) when (!ct.IsCancellationRequested)
            {
                // Both failures are passed on, together with the order in which the profiles were
                // tried.
                throw new Api.SecureConnectionException(first, second, preferCompatible ? "TLS 1.2; negociação automática" : "Negociação automática; TLS 1.2");
            }
        }
    }

    private static async Task<HttpRequestMessage> Copy(HttpRequestMessage source, CancellationToken ct)
    {
        var copy = new HttpRequestMessage(source.Method, source.RequestUri) { Version = source.Version, VersionPolicy = source.VersionPolicy };
        try
        {
            foreach (var header in source.Headers) copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
            foreach (var option in source.Options) copy.Options.Set(new HttpRequestOptionsKey<object?>(option.Key), option.Value);
            if (source.Content != null)
            {
                // The content is copied as raw bytes, and its headers (such as Content-Type) are
                // re-added separately.
                copy.Content = new ByteArrayContent(await source.Content.ReadAsByteArrayAsync(ct));
                foreach (var header in source.Content.Headers) copy.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return copy;
        }
        catch
        {
            copy.Dispose();
            throw;
        }
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) fallback.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// True sends through the TLS 1.2 invoker, false through the inner handler.
    /// </summary>
    private Task<HttpResponseMessage> Send(bool compatibility, HttpRequestMessage message, CancellationToken ct)
        => compatibility ? fallback.SendAsync(message, ct) : base.SendAsync(message, ct);
}
