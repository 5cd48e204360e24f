// Stand-in for the Garvibex Web backend, which cannot be had here: an in-memory ASP.NET Core minimal
// API serving only the routes that ConverterApi and UpdateClient call, with the JSON shapes of the
// Contracts and Api records. Its answers are computed from what it was sent and from its settings
// file. Sign-in is a plain stand-in for the one account that the settings name.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Garvibex.Converter.Core.Api;
using Garvibex.Converter.Core.Contracts;
using Garvibex.Converter.Core.Updates;

namespace Garvibex.Converter.Backend;

public sealed record BackendSettings(AccountSettings Account, List<MappingEntryDto> Catalog, UpdateSettings? Update);

public sealed record AccountSettings(string Email, string Password, string? MfaCode, string Environment, int UserId, List<DestinationCompany> Companies);

/// <summary>Package is a zip file, relative to the settings file; none means no update.</summary>
public sealed record UpdateSettings(string? Version, string? Package);

public static class BackendStandIn
{
    private const int PageSize = 100;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record LoginInput(string Email, string Password);
    private sealed record MfaInput(string ChallengeToken, string Codigo);
    private sealed record SwitchInput(int CompanyId);

    /// <summary>One login of the account; a newer login ends it and every token it gave.</summary>
    private sealed class Login { public CancellationTokenSource Ended { get; } = new(); }

    private sealed record Token(Login Login, int Company);

    private sealed class Session(StartMigrationDto manifest, int company, Guid? baseline)
    {
        public Guid Id { get; } = Guid.NewGuid();
        public StartMigrationDto Manifest { get; } = manifest;
        public int Company { get; } = company;
        public Guid? Baseline { get; } = baseline;
        public DateTime CreatedAt { get; } = DateTime.UtcNow;
        public string State { get; set; } = "Receiving";
        public string ConversionState { get; set; } = "";
        public Dictionary<string, SortedDictionary<int, (BatchReceiptDto Receipt, List<SourceRowDto> Rows)>> Tables { get; } = new();
        public List<Job> Jobs { get; } = [];
        public ConversionResultDto? Conversion { get; set; }
        public List<RollbackItemDto> Records { get; } = [];
        public int Preserved { get; set; }
        public long Expected => Manifest.Tables.Sum(t => t.RowCount);
        public long Received => Tables.Values.Sum(t => t.Values.Sum(b => (long)b.Rows.Count));
        public List<SourceRowDto> Rows(string table) => Tables.TryGetValue(table, out var batches) ? batches.Values.SelectMany(b => b.Rows).ToList() : [];
    }

    private sealed class Job(Session session, string operation)
    {
        public Guid Id { get; } = Guid.NewGuid();
        public Session Session { get; } = session;
        public string Operation { get; } = operation;
        public string State { get; set; } = "Queued";
        public string Progress { get; set; } = "Na fila";
        public bool CancelRequested { get; set; }
        public JsonElement? Result { get; set; }
        public string? Error { get; set; }
        public MigrationProgressDto? Details { get; set; }
        public MigrationJobDto Dto() => new() { Id = Id, SessionId = Session.Id, Operation = Operation, State = State, Progress = Progress, CancelRequested = CancelRequested, Result = Result, Error = Error, Details = Details };
    }

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var file = Path.GetFullPath(builder.Configuration["settings"] ?? Path.Combine(AppContext.BaseDirectory, "backend.json"));
        var settings = JsonSerializer.Deserialize<BackendSettings>(File.ReadAllText(file), Json)!;
        var account = settings.Account;
        var app = builder.Build();

        var gate = new object();
        var tokens = new Dictionary<string, Token>();
        var challenges = new HashSet<string>();
        var sessions = new List<Session>();
        var recordIds = 0;
        Login? current = null;

        static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);
        static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

        string Issue(Login login, int company)
        {
            var token = NewSecret();
            tokens[token] = new(login, company);
            return token;
        }

        LoginResult SignIn()
        {
            current?.Ended.Cancel();
            current = new Login();
            return new LoginResult { Token = Issue(current, account.Companies[0].Id), Environment = account.Environment, Companies = account.Companies };
        }

        Token? Caller(HttpContext http)
        {
            var header = http.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.TryGetValue(header[7..], out var token) && token.Login == current ? token : null;
        }

        // Every data call needs a live token; the whole state is read and changed under one lock.
        IResult Guarded(HttpContext http, Func<Token, IResult> action)
        {
            lock (gate) return Caller(http) is { } caller ? action(caller) : Error(401, "Sessão expirada ou substituída por outro acesso.");
        }

        IResult WithSession(HttpContext http, Guid id, Func<Token, Session, IResult> action) => Guarded(http, caller =>
            sessions.FirstOrDefault(s => s.Id == id && s.Company == caller.Company) is { } session ? action(caller, session) : Error(404, "Importação não encontrada nesta empresa."));

        IResult WithJob(HttpContext http, Guid id, Func<Job, IResult> action) => Guarded(http, caller =>
            sessions.Where(s => s.Company == caller.Company).SelectMany(s => s.Jobs).FirstOrDefault(j => j.Id == id) is { } job ? action(job) : Error(404, "Processamento não encontrado."));

        MigrationStatusDto Status(Session s) => new()
        {
            BaselineSessionId = s.Baseline, Id = s.Id, CompanyId = s.Company, State = s.State, SourceIdentity = s.Manifest.SourceIdentity,
            Batches = s.Tables.Values.SelectMany(t => t.Values.Select(b => b.Receipt)).ToList(), ReceivedRows = s.Received, ExpectedRows = s.Expected
        };

        MappingEntryDto? Converter(string table) => settings.Catalog.FirstOrDefault(m => m.SourceTable == table && m.Mode is "Conditional" or "Reference" && !string.IsNullOrWhiteSpace(m.Destination));

        ConversionResultDto Conversion(Session s, string state) => new()
        {
            SessionId = s.Id,
            State = state,
            Tables = s.Manifest.Tables.Select(t =>
            {
                var mapping = Converter(t.Name);
                var rows = s.Rows(t.Name).Count;
                return new ConversionTableDto
                {
                    SourceTable = t.Name, Destination = mapping?.Destination ?? "", SourceRows = rows,
                    Created = mapping?.Mode == "Conditional" ? rows : 0, Reused = mapping?.Mode == "Reference" ? rows : 0, ArchiveOnly = mapping is null ? rows : 0
                };
            }).ToList()
        };

        // A job's work is done when a poll finds it running; its result or error is kept on it.
        void Complete(Job job)
        {
            var s = job.Session;
            object result;
            if (job.Operation is "preview" or "apply")
            {
                if (job.Operation == "apply" && s.ConversionState != "") { Fail("A importação já foi aplicada."); return; }
                var conversion = Conversion(s, job.Operation == "apply" ? "Applied" : "Preview");
                if (job.Operation == "apply")
                {
                    s.ConversionState = "Applied";
                    foreach (var table in conversion.Tables.Where(t => t.Created > 0))
                        for (var i = 0; i < table.Created; i++) s.Records.Add(new() { Table = table.Destination, Id = ++recordIds, Status = "Ready" });
                    s.Preserved = conversion.Tables.Sum(t => t.Reused);
                }
                result = s.Conversion = conversion;
            }
            else
            {
                if (s.ConversionState == "") { Fail("A importação ainda não foi aplicada."); return; }
                if (job.Operation == "rollback")
                {
                    for (var i = 0; i < s.Records.Count; i++) s.Records[i] = s.Records[i] with { Status = "Reverted" };
                    s.ConversionState = "Reverted";
                }
                result = new RollbackResultDto { SessionId = s.Id, State = job.Operation == "rollback" ? "Reverted" : "Preview", PreservedExisting = s.Preserved, Items = s.Records.ToList() };
            }
            job.State = "Completed";
            job.Progress = "Concluído";
            job.Result = JsonSerializer.SerializeToElement(result, result.GetType(), Json);

            void Fail(string message) { job.State = "Failed"; job.Progress = "Falhou"; job.Error = message; }
        }

        app.MapPost("api/v1/auth/login", (LoginInput input) =>
        {
            lock (gate)
            {
                if (!string.Equals(input.Email, account.Email, StringComparison.OrdinalIgnoreCase) || input.Password != account.Password) return Error(401, "E-mail ou senha inválidos.");
                if (string.IsNullOrEmpty(account.MfaCode)) return Results.Json(SignIn());
                var challenge = NewSecret();
                challenges.Add(challenge);
                return Results.Json(new LoginResult { MfaObrigatorio = true, Desafio = challenge, Environment = account.Environment });
            }
        });
        app.MapPost("api/v1/auth/login/mfa", (MfaInput input) =>
        {
            lock (gate) return input.Codigo == account.MfaCode && challenges.Remove(input.ChallengeToken) ? Results.Json(SignIn()) : Error(401, "Código de verificação inválido.");
        });
        app.MapPost("api/v1/auth/switchCompany", (SwitchInput input, HttpContext http) => Guarded(http, caller =>
            account.Companies.Any(c => c.Id == input.CompanyId)
                ? Results.Json(new LoginResult { Token = Issue(caller.Login, input.CompanyId), Environment = account.Environment, Companies = account.Companies })
                : Error(403, "Empresa não disponível para esta conta.")));
        app.MapPost("api/v1/auth/realtime-ticket", (HttpContext http) => Guarded(http, _ => Results.Json(new { ticket = NewSecret() })));
        // Held open until the token's login is ended by a newer one, which is then announced.
        app.MapGet("api/v1/auth/session-events", async (HttpContext http) =>
        {
            Token? caller;
            lock (gate) caller = Caller(http);
            if (caller is null) { http.Response.StatusCode = 401; return; }
            http.Response.ContentType = "text/event-stream";
            await http.Response.WriteAsync(": conectado\n\n");
            await http.Response.Body.FlushAsync();
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(caller.Login.Ended.Token, http.RequestAborted, app.Lifetime.ApplicationStopping);
            try { await Task.Delay(Timeout.Infinite, wait.Token); } catch (OperationCanceledException) { }
            if (!caller.Login.Ended.IsCancellationRequested) return;
            await http.Response.WriteAsync("event: session_invalidated\ndata: {}\n\n");
            await http.Response.Body.FlushAsync();
        });

        app.MapGet("api/v1/data-migrations/context", (HttpContext http) => Guarded(http, caller =>
            Results.Json(new MigrationContextDto { CompanyId = caller.Company, UserId = account.UserId, Environment = account.Environment, ProtocolVersion = 4 })));
        app.MapGet("api/v1/data-migrations/catalog", (HttpContext http) => Guarded(http, _ => Results.Json(settings.Catalog)));
        app.MapPost("api/v1/data-migrations", (StartMigrationDto input, HttpContext http) => Guarded(http, caller =>
        {
            // An incremental import compares against the latest archived one of the same source.
            var baseline = input.Incremental
                ? sessions.LastOrDefault(s => s.Company == caller.Company && s.State == "Archived" && s.Manifest.SourceSystem == input.SourceSystem && s.Manifest.SourceIdentity == input.SourceIdentity)?.Id
                : null;
            var session = new Session(input, caller.Company, baseline);
            sessions.Add(session);
            return Results.Json(Status(session));
        }));
        app.MapGet("api/v1/data-migrations/{id:guid}", (Guid id, HttpContext http) => WithSession(http, id, (_, s) => Results.Json(Status(s))));
        app.MapPost("api/v1/data-migrations/{id:guid}/tables/{table}/batches", async (Guid id, string table, HttpContext http) =>
        {
            var body = http.Request.Headers.ContentEncoding == "gzip" ? new GZipStream(http.Request.Body, CompressionMode.Decompress) : http.Request.Body;
            var batch = await JsonSerializer.DeserializeAsync<UploadBatchDto>(body, Json);
            return WithSession(http, id, (_, s) =>
            {
                if (batch is null || s.Manifest.Tables.All(t => t.Name != table)) return Error(400, "Lote inválido para " + table + ".");
                if (s.State != "Receiving") return Error(409, "A importação já foi concluída.");
                var baseline = sessions.FirstOrDefault(x => x.Id == s.Baseline)?.Rows(table).ToDictionary(r => r.SourceKey);
                var rows = new List<SourceRowDto>();
                foreach (var row in batch.Rows)
                {
                    // A reused row arrives without values: they are taken from the baseline when
                    // its content still has the hash the converter sent.
                    if (!batch.ReuseHashes.TryGetValue(row.SourceKey, out var hash)) rows.Add(row);
                    else if (baseline?.GetValueOrDefault(row.SourceKey) is { } previous && SourceContent.Hash(previous.Values) == hash) rows.Add(previous);
                    else return Error(400, "Registro " + row.SourceKey + " de " + table + " não confere com a importação anterior.");
                }
                var receipt = new BatchReceiptDto { TableName = table, Sequence = batch.Sequence, RowCount = rows.Count, Checksum = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(rows, Json))) };
                if (!s.Tables.ContainsKey(table)) s.Tables[table] = new();
                s.Tables[table][batch.Sequence] = (receipt, rows);
                return Results.Json(receipt);
            });
        });
        app.MapPost("api/v1/data-migrations/{id:guid}/tables/{table}/compare", (Guid id, string table, List<SourceFingerprintDto> input, HttpContext http) => WithSession(http, id, (_, s) =>
        {
            var baseline = sessions.FirstOrDefault(x => x.Id == s.Baseline)?.Rows(table).ToDictionary(r => r.SourceKey, r => SourceContent.Hash(r.Values)) ?? [];
            return Results.Json(input.Where(f => baseline.GetValueOrDefault(f.SourceKey) == f.Hash).Select(f => f.SourceKey).ToList());
        }));
        app.MapPost("api/v1/data-migrations/{id:guid}/archive", (Guid id, HttpContext http) => WithSession(http, id, (_, s) =>
        {
            if (s.Received != s.Expected) return Error(400, $"Recebidos {s.Received} de {s.Expected} registros. Envie os lotes pendentes antes de concluir o acervo.");
            s.State = "Archived";
            return Results.Json(Status(s));
        }));
        app.MapGet("api/v1/data-migrations", (HttpContext http) => Guarded(http, caller => Results.Json(sessions.Where(s => s.Company == caller.Company).Reverse().Select(s => new MigrationHistoryDto
        {
            Id = s.Id, SourceIdentity = s.Manifest.SourceIdentity, SourceCompany = s.Manifest.SourceCompany, State = s.State, ConversionState = s.ConversionState,
            CreatedAt = s.CreatedAt, ReceivedRows = s.Received, JobId = s.Jobs.LastOrDefault()?.Id, JobState = s.Jobs.LastOrDefault()?.State
        }).ToList())));
        app.MapGet("api/v1/data-migrations/{id:guid}/source-schema", (Guid id, HttpContext http) => WithSession(http, id, (_, s) => Results.Json(s.Manifest)));
        app.MapGet("api/v1/data-migrations/{id:guid}/plan", (Guid id, HttpContext http) => WithSession(http, id, (_, s) => Results.Json(s.Manifest.Tables.Select(t =>
        {
            var mapping = settings.Catalog.FirstOrDefault(m => m.SourceTable == t.Name);
            return new ReconciliationTableDto
            {
                SourceTable = t.Name, Rows = s.Rows(t.Name).Count, Destination = mapping?.Destination ?? "", Mode = mapping?.Mode ?? "ArchiveOnly",
                Fields = t.Columns.Select(c => new FieldCandidateDto { SourceTable = t.Name, DestinationTable = mapping?.Destination ?? "", SourceColumn = c, SourceExists = true }).ToList()
            };
        }).ToList())));
        app.MapGet("api/v1/data-migrations/{id:guid}/records", (Guid id, string table, string? cursor, HttpContext http) => WithSession(http, id, (_, s) =>
        {
            var rows = s.Rows(table);
            var start = 0;
            if (cursor is not null && (!int.TryParse(cursor, out start) || start < 0 || start > rows.Count)) return Error(400, "Página inválida.");
            var page = rows.Skip(start).Take(PageSize).ToList();
            return Results.Json(new ArchivePageDto { Rows = page, NextCursor = start + page.Count < rows.Count ? (start + page.Count).ToString() : null });
        }));
        app.MapGet("api/v1/data-migrations/{id:guid}/conversion", (Guid id, HttpContext http) => WithSession(http, id, (_, s) =>
            s.Conversion is { } result ? Results.Json(result) : Error(404, "Nenhuma simulação ou aplicação registrada para esta importação.")));

        app.MapPost("api/v1/data-migrations/{id:guid}/jobs", (Guid id, StartMigrationJobDto input, HttpContext http) => WithSession(http, id, (_, s) =>
        {
            if (input.Operation is not ("preview" or "apply" or "rollback-preview" or "rollback")) return Error(400, "Operação desconhecida: " + input.Operation);
            if (s.State != "Archived") return Error(409, "Conclua a preparação dos dados antes de processar a importação.");
            var job = new Job(s, input.Operation);
            s.Jobs.Add(job);
            return Results.Json(job.Dto());
        }));
        // Each poll moves a job one step: Queued, then Running with the rows counted, then done.
        app.MapGet("api/v1/data-migrations/jobs/{id:guid}", (Guid id, HttpContext http) => WithJob(http, id, job =>
        {
            if (job.State == "Running") Complete(job);
            else if (job.State == "Queued")
            {
                var tables = job.Session.Manifest.Tables;
                var total = job.Session.Received;
                job.State = "Running";
                job.Progress = $"Processando {total} registros";
                job.Details = new() { Message = job.Progress, Table = tables.FirstOrDefault()?.Name, TableTotal = tables.Count == 0 ? 0 : job.Session.Rows(tables[0].Name).Count, Total = total, TotalTables = tables.Count };
            }
            return Results.Json(job.Dto());
        }));
        app.MapPost("api/v1/data-migrations/jobs/{id:guid}/cancel", (Guid id, HttpContext http) => WithJob(http, id, job =>
        {
            if (job.State is "Queued" or "Running")
            {
                job.State = "Cancelled";
                job.Progress = "Cancelado";
                job.CancelRequested = true;
            }
            return Results.Json(job.Dto());
        }));

        var package = string.IsNullOrEmpty(settings.Update?.Package) ? null : Path.Combine(Path.GetDirectoryName(file)!, settings.Update.Package);
        app.MapGet("api/v1/converter-updates/latest", (HttpRequest request) => package is null
            ? Results.NoContent()
            : Results.Json(new UpdateManifest(settings.Update!.Version ?? "", Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))), $"{request.Scheme}://{request.Host}/api/v1/converter-updates/package")));
        app.MapGet("api/v1/converter-updates/package", () => package is null ? Results.NotFound() : Results.File(package, "application/zip"));
        return app;
    }
}
