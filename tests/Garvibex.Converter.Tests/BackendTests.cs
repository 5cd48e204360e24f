using System.Net;
using System.Text.Json;
using Garvibex.Converter.Core.Api;
using Garvibex.Converter.Core.Contracts;
using Garvibex.Converter.Core.Sources;
using Garvibex.Converter.Core.Transfer;

namespace Garvibex.Converter.Tests;

public sealed class BackendTests : FolderTest
{
    /// <summary>
    /// Appends on the reporting thread under a lock. Unlike Progress&lt;T&gt;, which posts through
    /// the synchronization context or thread pool, every message is already in the list when Run
    /// returns.
    /// </summary>
    private sealed class Collect<T>(List<T> items) : IProgress<T>
    {
        public void Report(T value) { lock (items) items.Add(value); }
    }

    /// <summary>Login, then the company switch and its token, as LoginClick and ConfirmDestination do.</summary>
    private static async Task SignIn(ConverterApi api, int company)
    {
        // The login token is used only to switch company; the switched token then replaces it.
        api.Authenticate((await api.Login(StandIn.Email, StandIn.Password, None)).Token);
        api.Authenticate((await api.SwitchCompany(company, None)).Token);
    }

    [Fact]
    public async Task SignInPassesMfaAndSwitchesCompany()
    {
        // Configuring an MFA code makes the password step return a challenge instead of a token.
        await using var backend = await StandIn.Start(mfaCode: "246810");
        using var api = new ConverterApi(backend.Endpoint);
        var wrong = await Assert.ThrowsAsync<HttpRequestException>(() => api.Login(StandIn.Email, "errada", None));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal("E-mail ou senha inválidos.", wrong.Message);

        var login = await api.Login(StandIn.Email, StandIn.Password, None);
        Assert.True(login.MfaObrigatorio);
        // An MFA-required login carries an empty token.
        Assert.Equal("", login.Token);
        await Assert.ThrowsAsync<HttpRequestException>(() => api.Mfa(login.Desafio!, "000000", None));
        // The wrong code did not consume the challenge, so the same Desafio still succeeds with
        // the right code.
        var signed = await api.Mfa(login.Desafio!, "246810", None);
        Assert.Equal(["1 — Matriz", "2 — Filial"], signed.Companies.Select(x => x.ToString()));

        api.Authenticate(signed.Token);
        var switched = await api.SwitchCompany(2, None);
        Assert.NotEqual(signed.Token, switched.Token);
        api.Authenticate(switched.Token);
        // CompanyId 2 shows that the context follows the switched token's company.
        Assert.Equal(new MigrationContextDto { CompanyId = 2, UserId = 42, Environment = "Demo", ProtocolVersion = 4 }, await api.Context(None));
        // Company 7 is not among the account's companies, so the switch is refused.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => api.SwitchCompany(7, None));
        Assert.Equal("Empresa não disponível para esta conta.", refused.Message);
    }

    [Fact]
    public async Task ASecondLoginEndsTheFirstSession()
    {
        await using var backend = await StandIn.Start();
        using var first = new ConverterApi(backend.Endpoint);
        // RunContinuationsAsynchronously keeps the test's continuation from running inside the
        // SessionInvalidated handler.
        var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        first.SessionInvalidated += message => ended.TrySetResult(message);
        await SignIn(first, 1);
        first.StartSessionEvents();
        // Gives the observer time to take its ticket and open the event stream.
        await Task.Delay(TimeSpan.FromSeconds(2));

        using var second = new ConverterApi(backend.Endpoint);
        // Signing in again with the same account ends the first login, which fires the event on
        // the open stream.
        await SignIn(second, 1);
        Assert.Equal("Sua sessão expirou ou foi substituída em outro dispositivo. Entre novamente para continuar.", await ended.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // The first token is refused afterward while the second still works.
        await Assert.ThrowsAsync<HttpRequestException>(() => first.Context(None));
        Assert.Equal(1, (await second.Context(None)).CompanyId);
    }

    [Fact]
    public async Task PreparedDataIsArchivedResumedAndSentAgainIncrementally()
    {
        var original = Path.Combine(folder, "desk.fdb");
        SourceDatabases.CreateDesk(original, SourceDatabases.DeskSchema);
        await using var backend = await StandIn.Start();
        using var api = new ConverterApi(backend.Endpoint);
        await SignIn(api, 1);
        // All three transfers share this checkpoint folder, which is what lets the second call
        // resume the first session.
        var checkpoints = Path.Combine(folder, "checkpoints");

        // What OpenSourceClick, InventoryClick and TransferClick do, with the archive-only
        // MOVIMENTOS picked in advanced mode.
        async Task<(MigrationStatusDto Status, List<string> Messages)> Transfer(Func<SourceTableDto, SourceTableDto>? change = null)
        {
            // Each transfer takes a fresh snapshot, so the later UPDATE is seen with a new
            // revision.
            var (snapshot, revision) = await SourceSafety.Snapshot(original, Path.Combine(folder, "snapshots"), None);
            await using var source = new DeskFirebirdAdapter(snapshot, "SYSDBA", SourceDatabases.FirebirdPassword, null, "localhost", 3050);
            var catalog = await api.Catalog(None);
            var tables = await source.Inventory("1", true, new Progress<string>(), None);
            var inventory = tables.Select(x => new TableChoice(x, catalog.FirstOrDefault(m => m.SourceTable == x.Table.Name))).ToList();
            // MOVIMENTOS is selected after the first Resolve; the second Resolve yields the tables
            // actually sent.
            TableSelection.Resolve(inventory, true, true);
            inventory.Single(x => x.Name == "MOVIMENTOS").Selected = true;
            var start = new StartMigrationDto
            {
                SourceSystem = source.SystemId, SourceIdentity = "Comercial Alfa", SourceRevision = revision, SourceCompany = "1",
                Tables = TableSelection.Resolve(inventory, true, true).Select(x => change?.Invoke(x.Entry.Table) ?? x.Entry.Table).ToList()
            };
            var messages = new List<string>();
            var status = await new TransferCoordinator(api, checkpoints).Run(source, start, 1, new Collect<string>(messages), None);
            return (status, messages);
        }

        var (first, _) = await Transfer();
        Assert.Equal("Archived", first.State);
        // CLIENTES and MOVIMENTOS have 2 rows each (asserted below), so BANCOS holds 5 - 2 - 2 =
        // 1.
        Assert.Equal(5, first.ExpectedRows);
        Assert.Equal(5, first.ReceivedRows);
        var plan = (await api.Plan(first.Id, None)).ToDictionary(x => x.SourceTable);
        Assert.Equal(["BANCOS", "CLIENTES", "MOVIMENTOS"], plan.Keys.Order());
        Assert.Equal(("pessoas", "Conditional", 2L), (plan["CLIENTES"].Destination, plan["CLIENTES"].Mode, plan["CLIENTES"].Rows));
        Assert.Contains(plan["CLIENTES"].Fields, x => x.SourceColumn == "NOME");
        var spooled = await api.ArchivePage(first.Id, "MOVIMENTOS", null, None);
        // Each MOVIMENTOS key is a JSON array whose second element is 0 and 1 in turn.
        Assert.Equal([0, 1], spooled.Rows.Select(x => JsonDocument.Parse(x.SourceKey).RootElement[1].GetInt32()));

        var (resumed, resumedMessages) = await Transfer();
        Assert.Equal(first.Id, resumed.Id);
        // A resumed transfer with nothing left to send returns the same session and reports no
        // progress.
        Assert.Empty(resumedMessages);

        // Only one of the two CLIENTES rows changes, so the other remains identical to the
        // archived one.
        SourceDatabases.ExecuteDesk(original, "UPDATE CLIENTES SET NOME = 'Ana Maria' WHERE IDCLIENTE = 10");
        var (incremental, messages) = await Transfer();
        Assert.NotEqual(first.Id, incremental.Id);
        Assert.Equal(first.Id, incremental.BaselineSessionId);
        Assert.Equal(("Archived", 5L), (incremental.State, incremental.ReceivedRows));
        // One unchanged CLIENTES row and both MOVIMENTOS rows are reused. ReceivedRows is still 5
        // because reused rows take their values from the baseline.
        Assert.Contains(messages, x => x.StartsWith("CLIENTES: 2/2") && x.Contains("; 1 registros idênticos reaproveitados"));
        Assert.Contains(messages, x => x.StartsWith("MOVIMENTOS: 2/2") && x.Contains("; 2 registros idênticos reaproveitados"));
        var clientes = await api.ArchivePage(incremental.Id, "CLIENTES", null, None);
        // Ana Maria comes from the new upload and Bruno from the baseline.
        Assert.Equal(["Ana Maria", "Bruno"], clientes.Rows.Select(x => x.Values["NOME"].GetString()));

        // A manifest count of 3 against the 2 rows extracted makes the transfer fail with this
        // message.
        var miscounted = await Assert.ThrowsAsync<InvalidDataException>(() => Transfer(x => x.Name == "CLIENTES" ? x with { RowCount = 3 } : x));
        Assert.Equal("A contagem de CLIENTES mudou durante a extração. Use uma cópia consistente.", miscounted.Message);
    }

    /// <summary>
    /// The key "[id]" has the shape of a one-column primary-key array.
    /// </summary>
    private static SourceRowDto Row(int id) => new() { SourceKey = $"[{id}]", Values = new() { ["ID"] = JsonSerializer.SerializeToElement(id), ["NOME"] = JsonSerializer.SerializeToElement("Cliente " + id) } };

    [Fact]
    public async Task ConversionIsSimulatedAppliedFollowedAndRolledBack()
    {
        await using var backend = await StandIn.Start();
        using var api = new ConverterApi(backend.Endpoint);
        await SignIn(api, 1);
        var manifest = new StartMigrationDto
        {
            SourceIdentity = "Loja", SourceRevision = "R1", SourceCompany = "1",
            Tables = [new() { Name = "CLIENTES", Columns = ["ID", "NOME"], PrimaryKey = ["ID"], RowCount = 120 }, new() { Name = "MOVIMENTOS", Columns = ["ID", "NOME"], RowCount = 1 }]
        };
        var session = (await api.Start(manifest, None)).Id;
        await api.Upload(session, "CLIENTES", new UploadBatchDto { Sequence = 0, Rows = Enumerable.Range(1, 120).Select(Row).ToList() }, None);
        var incomplete = await Assert.ThrowsAsync<HttpRequestException>(() => api.Archive(session, None));
        Assert.StartsWith("Recebidos 120 de 121 registros.", incomplete.Message);
        await api.Upload(session, "MOVIMENTOS", new UploadBatchDto { Sequence = 0, Rows = [Row(1)] }, None);
        await api.Archive(session, None);

        var history = Assert.Single(await api.History(None));
        // Before any job there is no JobId and the conversion state is empty.
        Assert.Equal((session, "Archived", "", null), (history.Id, history.State, history.ConversionState, history.JobId));
        var early = await Assert.ThrowsAsync<InvalidOperationException>(() => api.RollbackPreview(session, None));
        Assert.StartsWith("A importação ainda não foi aplicada. Processamento: ", early.Message);

        var preview = await api.Preview(session, None);
        Assert.Equal("Preview", preview.State);
        // CLIENTES creates all 120 rows while MOVIMENTOS has no converter and is archive-only.
        Assert.Equal([("CLIENTES", 120, 0L), ("MOVIMENTOS", 0, 1L)], preview.Tables.Select(x => (x.SourceTable, x.Created, x.ArchiveOnly)));

        // CancelJobClick: the job is cancelled on the backend while RunJob follows it.
        var queued = new TaskCompletionSource<Guid>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Started(MigrationJobDto job) => queued.TrySetResult(job.Id);
        api.JobUpdated += Started;
        // The first JobUpdated reports the queued job's id, and it is cancelled before the apply
        // completes. The pending Apply then throws OperationCanceledException.
        var cancelled = api.Apply(session, None);
        Assert.Equal("Cancelled", (await api.CancelJob(await queued.Task, None)).State);
        await Assert.ThrowsAsync<OperationCanceledException>(() => cancelled);
        api.JobUpdated -= Started;

        // The cancelled job left the conversion state empty, so a second apply still runs.
        var applied = await api.Apply(session, None);
        Assert.Equal("Applied", applied.State);
        Assert.Equal("Applied", (await api.Conversion(session, None))!.State);
        history = Assert.Single(await api.History(None));
        Assert.Equal(("Applied", "Completed"), (history.ConversionState, history.JobState));
        // Watching the completed job returns its stored result, the same 120 created rows.
        var watched = await api.WatchJob(history.JobId!.Value, None);
        Assert.Equal(120, watched.Result!.Value.Deserialize<ConversionResultDto>(new JsonSerializerOptions(JsonSerializerDefaults.Web))!.Tables[0].Created);
        // Cancelling a job that has already completed leaves it Completed.
        Assert.Equal("Completed", (await api.CancelJob(watched.Id, None)).State);

        var ready = await api.RollbackPreview(session, None);
        // Apply recorded one Ready record per created row, 120 in all.
        Assert.Equal(("Preview", 120), (ready.State, ready.Items.Count(x => x.Status == "Ready")));
        var reverted = await api.Rollback(session, None);
        Assert.Equal(("Reverted", 120), (reverted.State, reverted.Items.Count(x => x.Status == "Reverted")));
        Assert.Equal("Reverted", Assert.Single(await api.History(None)).ConversionState);

        Assert.Equal(["CLIENTES", "MOVIMENTOS"], (await api.SourceSchema(session, None)).Tables.Select(x => x.Name));
        var page = await api.ArchivePage(session, "CLIENTES", null, None);
        // Pages hold 100 rows, so the second page holds the remaining 120 - 100 = 20, starting at
        // [101], with no further cursor.
        Assert.Equal((100, "[1]"), (page.Rows.Count, page.Rows[0].SourceKey));
        var last = await api.ArchivePage(session, "CLIENTES", page.NextCursor, None);
        Assert.Equal((20, "[101]", null), (last.Rows.Count, last.Rows[0].SourceKey, last.NextCursor));
    }
}
