/*
 * HTTP client for the data-migration backend: login, MFA, company switch, migration sessions,
 * table batch uploads and comparisons, archive paging and long-running jobs. Every call ends in
 * Read, which turns a non-success response into HttpRequestException with a message from
 * BackendErrorMessage. Authenticate puts the bearer token on the shared client, so the calls made
 * after it carry the token. Preview, Apply and the rollback calls start a backend job and poll it
 * every two seconds, raising JobUpdated on each snapshot. StartSessionEvents runs a background
 * loop on a server event stream that raises SessionInvalidated when the session is replaced.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Garvibex.Converter.Core.Contracts;
using Garvibex.Converter.Core.Networking;

namespace Garvibex.Converter.Core.Api;

public sealed class ConverterApi : IDisposable
{
    /// <summary>
    /// The one client whose BaseAddress and default headers (user agent, bearer token) apply to
    /// every call, including the session-event loop; it is disposed with this instance.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// Token source of the running ObserveSession loop, or null when none runs; StartSessionEvents
    /// replaces it and StopSessionEvents clears it.
    /// </summary>
    private CancellationTokenSource? sessionEvents;
    public event Action<MigrationJobDto>? JobUpdated;
    public Uri Endpoint => http.BaseAddress!;

    public ConverterApi(Uri endpoint, HttpMessageHandler? handler = null)
    {
        // Plain HTTP is accepted only for a loopback host such as localhost; HTTP to any other
        // host throws before a client is made.
        if (endpoint.Scheme != Uri.UriSchemeHttps && !endpoint.IsLoopback) throw new InvalidOperationException("Use HTTPS para acessar o backend.");
        http = ConverterHttpClient.Create(TimeSpan.FromMinutes(3), handler);
        http.BaseAddress = endpoint;
        http.DefaultRequestHeaders.UserAgent.ParseAdd("GarvibexConverter/" + typeof(ConverterApi).Assembly.GetName().Version!.ToString(3));
    }

    public async Task<LoginResult> Login(string email, string password, CancellationToken ct) => await Post<LoginResult>("api/v1/auth/login", new { Email = email, Password = password }, ct);
    public async Task<LoginResult> Mfa(string challenge, string code, CancellationToken ct) => await Post<LoginResult>("api/v1/auth/login/mfa", new { ChallengeToken = challenge, Codigo = code, TrustDevice = false }, ct);
    /// <summary>
    /// Sets a default header on the shared client, so every later request from this instance sends
    /// the token.
    /// </summary>
    public void Authenticate(string token) => http.DefaultRequestHeaders.Authorization = new("Bearer", token);
    public Task<LoginResult> SwitchCompany(int id, CancellationToken ct) => Post<LoginResult>("api/v1/auth/switchCompany", new { CompanyId = id }, ct);
    public async Task<MigrationContextDto> Context(CancellationToken ct) { using var r = await http.GetAsync("api/v1/data-migrations/context", ct); return await Read<MigrationContextDto>(r, ct); }
    public async Task<List<MappingEntryDto>> Catalog(CancellationToken ct) { using var r = await http.GetAsync("api/v1/data-migrations/catalog", ct); return await Read<List<MappingEntryDto>>(r, ct); }
    public async Task<List<ReconciliationTableDto>> Plan(Guid id, CancellationToken ct) { using var r = await http.GetAsync($"api/v1/data-migrations/{id}/plan", ct); return await Read<List<ReconciliationTableDto>>(r, ct); }
    public Task<MigrationStatusDto> Start(StartMigrationDto input, CancellationToken ct) => Post<MigrationStatusDto>("api/v1/data-migrations", input, ct);
    public async Task<MigrationStatusDto> Status(Guid id, CancellationToken ct) { using var r = await http.GetAsync($"api/v1/data-migrations/{id}", ct); return await Read<MigrationStatusDto>(r, ct); }
    /// <summary>
    /// The table name is URL-escaped so that spaces or slashes stay inside one path segment.
    /// Because the body is an UploadBatchDto, Post sends it gzip-compressed.
    /// </summary>
    public Task<BatchReceiptDto> Upload(Guid id, string table, UploadBatchDto input, CancellationToken ct) => Post<BatchReceiptDto>($"api/v1/data-migrations/{id}/tables/{Uri.EscapeDataString(table)}/batches", input, ct);
    public Task<List<string>> Compare(Guid id, string table, List<SourceFingerprintDto> input, CancellationToken ct) => Post<List<string>>($"api/v1/data-migrations/{id}/tables/{Uri.EscapeDataString(table)}/compare", input, ct);
    public Task<MigrationStatusDto> Archive(Guid id, CancellationToken ct) => Post<MigrationStatusDto>($"api/v1/data-migrations/{id}/archive", new { }, ct);
    public async Task<List<MigrationHistoryDto>> History(CancellationToken ct) { using var r = await http.GetAsync("api/v1/data-migrations", ct); return await Read<List<MigrationHistoryDto>>(r, ct); }
    public async Task<StartMigrationDto> SourceSchema(Guid id, CancellationToken ct) { using var r = await http.GetAsync($"api/v1/data-migrations/{id}/source-schema", ct); return await Read<StartMigrationDto>(r, ct); }
    /// <summary>
    /// When cursor is null it is left out of the query; both the table and the cursor are escaped.
    /// </summary>
    public async Task<ArchivePageDto> ArchivePage(Guid id, string table, string? cursor, CancellationToken ct) { using var r = await http.GetAsync($"api/v1/data-migrations/{id}/records?table={Uri.EscapeDataString(table)}{(cursor == null ? "" : "&cursor=" + Uri.EscapeDataString(cursor))}", ct); return await Read<ArchivePageDto>(r, ct); }
    public Task<ConversionResultDto> Preview(Guid id, CancellationToken ct) => RunJob<ConversionResultDto>(id, "preview", ct);
    public Task<ConversionResultDto> Apply(Guid id, CancellationToken ct) => RunJob<ConversionResultDto>(id, "apply", ct);
    public async Task<ConversionResultDto?> Conversion(Guid id, CancellationToken ct) { using var r = await http.GetAsync($"api/v1/data-migrations/{id}/conversion", ct); return await Read<ConversionResultDto?>(r, ct); }
    public Task<RollbackResultDto> RollbackPreview(Guid id, CancellationToken ct) => RunJob<RollbackResultDto>(id, "rollback-preview", ct);
    public Task<RollbackResultDto> Rollback(Guid id, CancellationToken ct) => RunJob<RollbackResultDto>(id, "rollback", ct);
    public async Task<MigrationJobDto> Job(Guid id, CancellationToken ct) { using var r = await http.GetAsync($"api/v1/data-migrations/jobs/{id}", ct); return await Read<MigrationJobDto>(r, ct); }
    public Task<MigrationJobDto> CancelJob(Guid id, CancellationToken ct) => Post<MigrationJobDto>($"api/v1/data-migrations/jobs/{id}/cancel", new { }, ct);

    /// <summary>
    /// Polls an existing job until it is Completed, Failed or Cancelled, raising JobUpdated each
    /// time and returning the last snapshot. Unlike RunJob it does not throw on failure. Cancelling
    /// ct ends the wait inside Job or Task.Delay.
    /// </summary>
    public async Task<MigrationJobDto> WatchJob(Guid id, CancellationToken ct)
    {
        while (true)
        {
            var status = await Job(id, ct);
            JobUpdated?.Invoke(status);
            if (status.State is "Completed" or "Failed" or "Cancelled") return status;
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
    }

    /// <summary>
    /// Starts a job for the operation, then reports and polls it. Completed deserializes job.Result
    /// into T with web defaults. Failed throws with the backend error and the job id appended, and
    /// Cancelled throws OperationCanceledException. The start response is reported before the first
    /// two-second wait.
    /// </summary>
    private async Task<T> RunJob<T>(Guid sessionId, string operation, CancellationToken ct) where T : class
    {
        try
        {
            var job = await Post<MigrationJobDto>($"api/v1/data-migrations/{sessionId}/jobs", new StartMigrationJobDto { Operation = operation }, ct);
            while (true)
            {
                JobUpdated?.Invoke(job);
                // A completed job without a Result, or one that deserializes to null, throws
                // InvalidDataException.
                if (job.State == "Completed") return job.Result?.Deserialize<T>(new JsonSerializerOptions(JsonSerializerDefaults.Web))
                    ?? throw new InvalidDataException("Processamento terminou sem resultado.");
                if (job.State == "Failed") throw new InvalidOperationException((job.Error ?? "Falha no processamento. Consulte o histórico.") + " Processamento: " + job.Id);
                // A cancel made on the backend surfaces as OperationCanceledException even when ct
                // itself was never cancelled.
                if (job.State == "Cancelled") throw new OperationCanceledException("Cancelamento confirmado pelo backend.", ct);
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                job = await Job(job.Id, ct);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw;
        }
    }

    /// <summary>
    /// Most bodies go out as ordinary JSON through PostAsJsonAsync. Only an UploadBatchDto is
    /// serialized with web defaults into a gzip stream and sent with Content-Encoding gzip.
    /// </summary>
    private async Task<T> Post<T>(string path, object body, CancellationToken ct)
    {
        if (body is not UploadBatchDto)
        {
            using var response = await http.PostAsJsonAsync(path, body, ct);
            return await Read<T>(response, ct);
        }
        await using var compressed = new MemoryStream();
        // The gzip stream is disposed before ToArray so that its last block is written into
        // compressed; leaveOpen keeps the MemoryStream usable afterwards.
        await using (var gzip = new GZipStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
        {
            // Serializes by runtime type, because body is typed as object.
            await JsonSerializer.SerializeAsync(gzip, body, body.GetType(), new JsonSerializerOptions(JsonSerializerDefaults.Web), ct);
        }
        using var content = new ByteArrayContent(compressed.ToArray());
        content.Headers.ContentType = new("application/json");
        content.Headers.ContentEncoding.Add("gzip");
        using var result = await http.PostAsync(path, content, ct);
        return await Read<T>(result, ct);
    }

    /// <summary>
    /// The error body is read before throwing so BackendErrorMessage can pull messages from it. A
    /// success body is deserialized as T, and a null result throws InvalidDataException.
    /// </summary>
    private async Task<T> Read<T>(HttpResponseMessage r, CancellationToken ct)
    {
        if (!r.IsSuccessStatusCode)
        {
            var error = await r.Content.ReadAsStringAsync(ct);
            // Raised only for a 401 after Authenticate has set a token, so a failed login with no
            // token is not reported as an expired session.
            if (r.StatusCode == HttpStatusCode.Unauthorized && http.DefaultRequestHeaders.Authorization != null)
                SessionInvalidated?.Invoke("Sua sessão expirou ou foi substituída por outro acesso. Entre novamente. O processamento iniciado continua no backend.");
            throw new HttpRequestException(BackendErrorMessage.Parse(r.StatusCode, error), null, r.StatusCode);
        }
        return await r.Content.ReadFromJsonAsync<T>(ct) ?? throw new InvalidDataException("Backend respondeu sem conteúdo.");
    }

    /// <summary>
    /// Stops the event loop before the client it uses is disposed.
    /// </summary>
    public void Dispose()
    {
        StopSessionEvents();
        http.Dispose();
    }

    public event Action<string>? SessionInvalidated;
    private sealed record RealtimeTicket(string Ticket);
    /// <summary>
    /// With no loop running this does nothing; afterwards sessionEvents is null.
    /// </summary>
    public void StopSessionEvents() { sessionEvents?.Cancel(); sessionEvents?.Dispose(); sessionEvents = null; }
    /// <summary>
    /// The previous loop is cancelled first, so only the newest loop holds a live token. The task
    /// is discarded, so its exceptions are not observed here.
    /// </summary>
    public void StartSessionEvents() { StopSessionEvents(); sessionEvents = new(); _ = ObserveSession(sessionEvents.Token); }
    /// <summary>
    /// Each round posts for a realtime ticket, then opens session-events and reads it line by line.
    /// A 429 waits one second and retries. Any other failed ticket response, or a null ticket, ends
    /// the loop. A failed event request or an HttpRequestException waits two seconds and retries,
    /// and a stream that ends starts a new round.
    /// </summary>
    private async Task ObserveSession(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var ticketResponse = await http.PostAsync("api/v1/auth/realtime-ticket", new ByteArrayContent([]), ct);
                if (ticketResponse.StatusCode == HttpStatusCode.TooManyRequests) { await Task.Delay(TimeSpan.FromSeconds(1), ct); continue; }
                if (!ticketResponse.IsSuccessStatusCode) return;
                var ticket = await ticketResponse.Content.ReadFromJsonAsync<RealtimeTicket>(cancellationToken: ct);
                if (ticket is null) return;
                using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/auth/session-events");
                // ResponseHeadersRead returns once the headers arrive, so the event body is read
                // as it streams rather than after it ends.
                using var events = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!events.IsSuccessStatusCode) { await Task.Delay(TimeSpan.FromSeconds(2), ct); continue; }
                await using var stream = await events.Content.ReadAsStreamAsync(ct); using var reader = new StreamReader(stream);
                // Lines are trimmed before the comparison, so a trailing carriage return or
                // surrounding spaces still match. The first match raises the event and ends the
                // loop.
                while (!ct.IsCancellationRequested) { var line = await reader.ReadLineAsync(ct); if (line is null) break; if (line.Trim() == "event: session_invalidated") { SessionInvalidated?.Invoke("Sua sessão expirou ou foi substituída em outro dispositivo. Entre novamente para continuar."); return; } }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (HttpRequestException) { await Task.Delay(TimeSpan.FromSeconds(2), ct); }
        }
    }
}
