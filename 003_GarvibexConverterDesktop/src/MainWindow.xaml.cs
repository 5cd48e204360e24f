/*
 * Main window of a migration tool. It signs the user in with credentials, an optional MFA code and
 * a destination company. It opens a backup as a source through a local snapshot, analyses its
 * tables and sends the chosen ones to the backend. It then simulates, applies or reverts the
 * conversion of an uploaded import and pages through the archived rows. Every action goes through
 * Run, which allows one action at a time, disables the inputs, owns the cancellation source and
 * routes errors to the login alert or the failure panel. Job updates and transfer progress feed
 * shared timing fields that drive the bars, time estimates and the background indicators.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Microsoft.Win32;
using Garvibex.Converter.Core.Api;
using Garvibex.Converter.Core.Contracts;
using Garvibex.Converter.Core.Sources;
using Garvibex.Converter.Core.Transfer;
using Garvibex.Converter.Core.Updates;

namespace Garvibex.Converter.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Backend client, created on each login and disposed on going back to login, changing
    /// environment or closing.
    /// </summary>
    private ConverterApi? api;
    /// <summary>
    /// Open source adapter; while set, CheckUpdate refuses to run and closing waits for its
    /// disposal.
    /// </summary>
    private ISourceAdapter? source;
    /// <summary>
    /// Challenge returned when MFA is required; MfaClick needs it and a successful login clears it.
    /// </summary>
    private string? challenge;
    /// <summary>
    /// Backend context confirmed for the chosen company; RequireContext compares each later context
    /// with its company and environment.
    /// </summary>
    private MigrationContextDto? context;
    /// <summary>
    /// Cancellation source of the action running in Run; null when idle.
    /// </summary>
    private CancellationTokenSource? operation;
    private bool working;
    /// <summary>
    /// Source company id of the last analysis; TransferClick refuses if another company is now
    /// selected.
    /// </summary>
    private string? analyzedCompany;
    /// <summary>
    /// Reconciliation plan fetched after a transfer; used only by the full JSON report.
    /// </summary>
    private List<ReconciliationTableDto>? reconciliation;
    /// <summary>
    /// Last name suggested for IdentityBox; the box is overwritten only while it still holds this
    /// suggestion or is empty.
    /// </summary>
    private string? suggestedIdentity;
    /// <summary>
    /// Name of the table being timed; a new name resets both estimators and the table clock.
    /// </summary>
    private string? timedTable;
    /// <summary>
    /// Stopwatch time at which the current table started, subtracted to give the table's own
    /// elapsed time.
    /// </summary>
    private TimeSpan tableStarted;
    private long timedProcessed;
    private long timedTotal;
    private long timedTableProcessed;
    private long timedTableTotal;
    /// <summary>
    /// These two flags end the estimates: completed shows a finished label, paused a stopped one.
    /// </summary>
    private bool timingCompleted;
    private bool timingPaused;
    /// <summary>
    /// Job shown or watched; used by watch and cancel, and checked by the history-details currency
    /// test.
    /// </summary>
    private Guid? jobId;
    private ArchivePageDto? archivePage;
    /// <summary>
    /// Cursor for the next archive page; null before the first page and after the last.
    /// </summary>
    private string? archiveCursor;
    /// <summary>
    /// Import whose schema filled the archive table list; reading pages requires it to match
    /// SessionBox.
    /// </summary>
    private Guid? archiveSession;
    private ConversionResultDto? conversion;
    private RollbackResultDto? rollback;
    private string? sessionNotice;
    /// <summary>
    /// Revision of the opened snapshot, sent as SourceRevision when transferring.
    /// </summary>
    private string revision = "";
    private List<TableChoice> inventory = [];
    /// <summary>
    /// Validated path of the last opened backup; transfer refuses if the path box now holds
    /// something else.
    /// </summary>
    private string openedOriginal = "";
    /// <summary>
    /// Measures the session time shown under the progress bars; restarted by each Run.
    /// </summary>
    private readonly Stopwatch progressWatch = new();
    /// <summary>
    /// Refreshes the time labels once a second while an action runs.
    /// </summary>
    private readonly DispatcherTimer estimateTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Separate estimators for the whole operation and for the current table; both are reset when
    /// the table changes.
    /// </summary>
    private readonly ProgressTimeEstimator overallEstimate = new(TimeSpan.FromSeconds(8), 25);
    private readonly ProgressTimeEstimator tableEstimate = new(TimeSpan.FromSeconds(3), 1);
    /// <summary>
    /// Periodic update check every four hours, started only after the first check on load.
    /// </summary>
    private readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromHours(4) };
    /// <summary>
    /// Local application data folder that holds snapshots, checkpoints, reports, preferences and
    /// update files.
    /// </summary>
    private readonly string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarvibexConverter");
    /// <summary>
    /// Grouped warnings of the last conversion, the unfiltered set that FilterWarnings narrows.
    /// </summary>
    private List<WarningGroup> warningGroups = [];

    /// <summary>
    /// Controls must exist before the selection mode and the preferences are applied. The title
    /// gets the three-part version before it is captured as the base for progress titles.
    /// Environment variables can prefill the Firebird password, the source path and the client
    /// library, which otherwise defaults to the bundled one.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        ApplySelectionMode();
        InitializeEnvironments();
        InitializePreferences();
        SourceInitialized += (_, _) => ApplyTitleBarTheme();
        Title = Title + " • " + typeof(MainWindow).Assembly.GetName().Version!.ToString(3);
        backgroundBaseTitle = Title;
        Closed += (_, _) => DisposeBackgroundNotifications();
        // Activating the window after a finished operation clears the taskbar progress and
        // restores the plain icon.
        Activated += (_, _) =>
        {
            if (backgroundTerminal && backgroundOperation is null && TaskbarItemInfo is not null)
            {
                TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
                UpdateTaskbarProgressIcon();
            }
        };
        FbPasswordBox.Password = Environment.GetEnvironmentVariable("FIREBIRD_PASSWORD") ?? "";
        DatabaseBox.Text = Environment.GetEnvironmentVariable("GARVIBEX_CONVERTER_SOURCE") ?? "";
        ClientLibraryBox.Text = Environment.GetEnvironmentVariable("GARVIBEX_CONVERTER_FBCLIENT") ??
            Path.Combine(AppContext.BaseDirectory, "firebird", "fbclient.dll");
        estimateTimer.Tick += (_, _) => UpdateTimeLabels();
        Closing += OnClosing;
        // On load: tray icon, focus, health marker, installation sync on the thread pool with
        // warnings traced, then the first update check, after which the four-hour timer starts.
        Loaded += async (_, _) =>
        {
            InitializeBackgroundNotifications();
            EmailBox.Focus();
            ConfirmHealth();
            _ = Task.Run(() => WindowsInstallation.Synchronize(AppContext.BaseDirectory, message => Trace.TraceWarning(message)));
            await CheckUpdate(false);
            updateTimer.Tick += async (_, _) => await CheckUpdate(false);
            updateTimer.Start();
        };
    }

    private void InitializeEnvironments()
    {
    }

    /// <summary>
    /// Writes "ready" to the path given after --health-marker, but only inside the updates folder.
    /// The trailing separator makes a sibling such as "updates2" fail the prefix test. A missing
    /// value after the flag is ignored.
    /// </summary>
    private void ConfirmHealth()
    {
        var arguments = Environment.GetCommandLineArgs();
        var index = Array.IndexOf(arguments, "--health-marker");
        if (index < 0 || index + 1 >= arguments.Length)
        {
            return;
        }

        var marker = Path.GetFullPath(arguments[index + 1]);
        var root = Path.GetFullPath(Path.Combine(data, "updates")) + Path.DirectorySeparatorChar;
        if (marker.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            File.WriteAllText(marker, "ready");
        }
    }

    /// <summary>
    /// The first session end wins until the next login clears sessionNotice. It stops session
    /// events, cancels the running action and returns to the credentials step with the message
    /// shown.
    /// </summary>
    private void SessionEnded(string message)
    {
        if (sessionNotice is not null)
        {
            return;
        }

        sessionNotice = message;
        api?.StopSessionEvents();
        operation?.Cancel();
        ClearDestinationData();
        ShowLoginStep("credentials");
        PasswordBox.Clear();
        LoginError.Text = message;
        LoginAlert.Visibility = Visibility.Visible;
        StatusLabel.Text = message;
    }

    /// <summary>
    /// Forgets everything tied to the destination company: results, history, archive view, session
    /// and rollback state, and switches back to the login view.
    /// </summary>
    private void ClearDestinationData()
    {
        CancelHistoryDetails();
        ClearProcessingFailure();
        appliedSession = null;
        UpdateRollbackAvailability();
        WorkspaceView.Visibility = Visibility.Collapsed;
        LoginView.Visibility = Visibility.Visible;
        ConversionTab.IsEnabled = false;
        ArchiveTab.IsEnabled = false;
        context = null;
        jobId = null;
        conversion = null;
        rollback = null;
        reconciliation = null;
        archivePage = null;
        archiveCursor = null;
        archiveSession = null;
        SessionBox.Clear();
        HistoryGrid.ItemsSource = null;
        ConversionGrid.ItemsSource = null;
        RollbackGrid.ItemsSource = null;
        ConversionNotes.Text = "";
        ArchiveTableBox.ItemsSource = null;
        ArchiveGrid.ItemsSource = null;
        ArchiveGrid.Columns.Clear();
        ContextLabel.Text = "Confirme a empresa de destino.";
    }

    /// <summary>
    /// During Run, LoginResult fills and selects this box itself, so the working check keeps that
    /// from wiping the data it is building.
    /// </summary>
    private void DestinationSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsInitialized && !working)
        {
            ClearDestinationData();
        }
    }

    /// <summary>
    /// Exactly one panel and one default button match the step: "credentials", "mfa" or "company".
    /// Any other value hides all three panels.
    /// </summary>
    private void ShowLoginStep(string step)
    {
        ShowConnectionFailureDetails(null);
        CredentialsPanel.Visibility = step == "credentials" ? Visibility.Visible : Visibility.Collapsed;
        MfaPanel.Visibility = step == "mfa" ? Visibility.Visible : Visibility.Collapsed;
        CompanyPanel.Visibility = step == "company" ? Visibility.Visible : Visibility.Collapsed;
        LoginButton.IsDefault = step == "credentials";
        MfaButton.IsDefault = step == "mfa";
        CompanyButton.IsDefault = step == "company";
        LoginSubtitle.Text = step == "mfa"
            ? "Informe o código do seu autenticador ou de recuperação."
            : step == "company" ? "Escolha a empresa que receberá a importação." : "Entre com sua conta Garvibex para continuar.";
        LoginAlert.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Ignored while an action runs; otherwise disposes the client and resets to an empty
    /// credentials step.
    /// </summary>
    private void BackToLoginClick(object sender, RoutedEventArgs e)
    {
        if (working)
        {
            return;
        }

        api?.Dispose();
        api = null;
        challenge = null;
        ClearDestinationData();
        DestinationBox.ItemsSource = null;
        PasswordBox.Clear();
        MfaBox.Clear();
        ShowLoginStep("credentials");
        EmailBox.Focus();
        StatusLabel.Text = "Acesse sua conta para iniciar a migração.";
    }

    /// <summary>
    /// The same reset as going back to login, since a token from one environment is not used with
    /// another.
    /// </summary>
    private void EnvironmentChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized)
        {
            return;
        }

        api?.Dispose();
        api = null;
        ClearDestinationData();
        challenge = null;
        DestinationBox.ItemsSource = null;
        PasswordBox.Clear();
        MfaBox.Clear();
        ShowLoginStep("credentials");
        StatusLabel.Text = "Ambiente selecionado. Entre com sua conta Garvibex.";
    }

    /// <summary>
    /// Index 0 is demo and index 1 is production; no selection throws, which Run shows as an error.
    /// </summary>
    private Uri Endpoint() => new(EnvironmentBox.SelectedIndex switch
    {
        0 => "https://demo.converter-api.example/",
        1 => "https://production.converter-api.example/",
        _ => throw new InvalidOperationException("Selecione Demo ou Produção para continuar.")
    });

    /// <summary>
    /// Runs one user action at a time and returns at once while another action or an update runs.
    /// Cancellation yields a paused notification. Other errors yield a failed notification and are
    /// shown by priority: session end, then login screen with connection details, then the failure
    /// panel. A job failure already shown is not overwritten.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> work)
    {
        if (working || updating)
        {
            return;
        }

        CancelHistoryDetails();
        ClearProcessingFailure();
        working = true;
        ShowConnectionFailureDetails(null);
        LoginAlert.Visibility = Visibility.Collapsed;
        LoginButton.IsEnabled = false;
        MfaButton.IsEnabled = false;
        CompanyButton.IsEnabled = false;
        LogoutButton.IsEnabled = false;
        operation = new CancellationTokenSource();
        ResetProgressTiming();
        Busy.IsIndeterminate = true;
        Busy.Value = 0;
        JobProgressPanel.Visibility = Visibility.Collapsed;
        Busy.Visibility = Visibility.Visible;
        EnvironmentBox.IsEnabled = false;
        SourceSystemBox.IsEnabled = false;
        DestinationBox.IsEnabled = false;
        SourceCompanyBox.IsEnabled = false;
        DatabaseBox.IsEnabled = false;
        SharedBox.IsEnabled = false;
        IdentityBox.IsEnabled = false;
        SessionBox.IsEnabled = false;
        HistoryGrid.IsEnabled = false;
        ArchiveTableBox.IsEnabled = false;
        NewSessionBox.IsEnabled = false;
        InventoryGrid.IsReadOnly = true;
        AdvancedSelectionMenuItem.IsEnabled = false;
        ArchiveOnlyBox.IsEnabled = false;
        try
        {
            await work(operation.Token);
        }
        catch (OperationCanceledException)
        {
            CompleteBackgroundActivity("Acompanhamento interrompido", "Consulte o histórico para confirmar o estado. O processamento no backend pode continuar.", paused: true);
            StatusLabel.Text = sessionNotice ?? "Acompanhamento interrompido. Consulte o histórico para confirmar o estado; lotes de acervo podem ser retomados.";
        }
        catch (Exception error)
        {
            CompleteBackgroundActivity("Falha na operação", "Veja os detalhes no aviso de erro, no topo do conversor.", failed: true);
            if (sessionNotice is not null)
            {
                LoginError.Text = sessionNotice;
                LoginAlert.Visibility = Visibility.Visible;
                return;
            }

            StatusLabel.Text = error.Message;
            if (LoginView.Visibility == Visibility.Visible)
            {
                LoginError.Text = error.Message;
                ShowConnectionFailureDetails(error);
                LoginAlert.Visibility = Visibility.Visible;
                return;
            }

            if (ProcessingFailurePanel.Visibility != Visibility.Visible)
            {
                ShowOperationFailure("Falha na operação", error.Message);
            }
        }
        finally
        {
            working = false;
            FinishProgressTiming();
            LoginButton.IsEnabled = true;
            MfaButton.IsEnabled = true;
            CompanyButton.IsEnabled = true;
            LogoutButton.IsEnabled = true;
            EnvironmentBox.IsEnabled = true;
            SourceSystemBox.IsEnabled = true;
            DestinationBox.IsEnabled = true;
            SourceCompanyBox.IsEnabled = true;
            DatabaseBox.IsEnabled = true;
            SharedBox.IsEnabled = true;
            IdentityBox.IsEnabled = true;
            SessionBox.IsEnabled = true;
            HistoryGrid.IsEnabled = true;
            ArchiveTableBox.IsEnabled = true;
            NewSessionBox.IsEnabled = true;
            // In simple mode the inventory grid stays read-only.
            InventoryGrid.IsReadOnly = !AdvancedSelection;
            AdvancedSelectionMenuItem.IsEnabled = true;
            ArchiveOnlyBox.IsEnabled = true;
            // The busy bar stays visible when job progress is shown, so the final numbers remain
            // on screen.
            if (JobProgressPanel.Visibility != Visibility.Visible)
            {
                Busy.Visibility = Visibility.Collapsed;
            }

            operation.Dispose();
            operation = null;
        }
    }

    /// <summary>
    /// Rejects an empty e-mail, an empty password or one shorter than 6 characters before
    /// contacting the backend. A new client is then created and job updates and session
    /// invalidation are wired to it. The password box is cleared as soon as the login call returns.
    /// </summary>
    private async void LoginClick(object sender, RoutedEventArgs e) => await Run(async ct =>
    {
        sessionNotice = null;
        if (string.IsNullOrWhiteSpace(EmailBox.Text) || string.IsNullOrEmpty(PasswordBox.Password))
        {
            throw new InvalidOperationException("Informe seu e-mail e sua senha.");
        }

        if (PasswordBox.Password.Length < 6)
        {
            throw new InvalidOperationException("A senha deve ter pelo menos 6 caracteres.");
        }

        ClearDestinationData();
        ShowLoginStep("credentials");
        context = null;
        challenge = null;
        DestinationBox.ItemsSource = null;
        ContextLabel.Text = "Não autenticado";
        api?.Dispose();
        api = new ConverterApi(Endpoint(), null);
        api.JobUpdated += ShowJobProgress;
        // Invalidation is queued on the dispatcher, so SessionEnded runs on the window's thread.
        api.SessionInvalidated += message => Dispatcher.BeginInvoke(new Action(() => SessionEnded(message)));
        var result = await api.Login(EmailBox.Text.Trim(), PasswordBox.Password, ct);
        PasswordBox.Clear();
        await LoginResult(result, ct);
    });

    private async void MfaClick(object sender, RoutedEventArgs e) => await Run(async ct =>
    {
        if (api is null || challenge is null)
        {
            throw new InvalidOperationException("Faça o login primeiro.");
        }

        // The MFA box is cleared only after LoginResult succeeds, so a failed attempt keeps the
        // code for correction.
        var result = await api.Mfa(challenge, MfaBox.Text.Trim(), ct);
        await LoginResult(result, ct);
        MfaBox.Clear();
    });

    /// <summary>
    /// MFA required stores the challenge and switches to that step. Otherwise a token and at least
    /// one company are required. A single company is confirmed directly; with more, the user
    /// chooses.
    /// </summary>
    private async Task LoginResult(LoginResult result, CancellationToken ct)
    {
        if (result.MfaObrigatorio)
        {
            challenge = result.Desafio;
            ShowLoginStep("mfa");
            MfaBox.Focus();
            StatusLabel.Text = "Informe o código de verificação.";
            return;
        }

        if (string.IsNullOrEmpty(result.Token))
        {
            throw new InvalidDataException("Login não retornou um token.");
        }

        if (result.Companies.Count == 0)
        {
            throw new InvalidOperationException("Nenhuma empresa disponível para esta conta.");
        }

        challenge = null;
        api!.Authenticate(result.Token);
        DestinationBox.ItemsSource = result.Companies;
        DestinationBox.SelectedIndex = 0;
        if (result.Companies.Count == 1)
        {
            ShowLoginStep("credentials");
            StatusLabel.Text = "Validando o acesso à sua empresa…";
            await ConfirmDestination(result.Companies[0], ct);
            return;
        }

        ShowLoginStep("company");
        StatusLabel.Text = "Selecione a empresa de destino.";
    }

    private async void DestinationClick(object sender, RoutedEventArgs e) => await Run(async ct =>
    {
        if (api is null || DestinationBox.SelectedItem is not DestinationCompany company)
        {
            throw new InvalidOperationException("Selecione a empresa de destino.");
        }

        await ConfirmDestination(company, ct);
    });

    /// <summary>
    /// Switching company yields a new token that replaces the current one. The new context must
    /// report protocol version 4 or higher and the chosen company id. Production must be confirmed
    /// when the production endpoint was selected, and a production answer is refused for any other
    /// selection. Session events start only after these checks.
    /// </summary>
    private async Task ConfirmDestination(DestinationCompany company, CancellationToken ct)
    {
        ClearDestinationData();
        var switched = await api!.SwitchCompany(company.Id, ct);
        if (string.IsNullOrEmpty(switched.Token))
        {
            throw new InvalidDataException("A troca de empresa não retornou uma sessão válida.");
        }

        api.Authenticate(switched.Token);
        var current = await api.Context(ct);
        if (current.ProtocolVersion < 4)
        {
            throw new InvalidDataException("Atualize o backend para a versão que suporta reimportação incremental e SFhera.");
        }

        if (current.CompanyId != company.Id)
        {
            throw new InvalidDataException("Empresa retornada não corresponde à selecionada.");
        }

        if (EnvironmentBox.SelectedIndex == 1 && current.Environment != "Production")
        {
            throw new InvalidDataException("O backend não confirmou ambiente de produção.");
        }

        if (EnvironmentBox.SelectedIndex != 1 && current.Environment == "Production")
        {
            throw new InvalidDataException("O backend respondeu como produção. Operação bloqueada.");
        }

        api.StartSessionEvents();
        context = current;
        ContextLabel.Text = $"{EnvironmentBox.Text}  •  {company}";
        LoginView.Visibility = Visibility.Collapsed;
        WorkspaceView.Visibility = Visibility.Visible;
        LoginAlert.Visibility = Visibility.Collapsed;
        Steps.SelectedIndex = 0;
        StatusLabel.Text = "Selecione um backup e clique em Ler banco e carregar empresas.";
    }

    /// <summary>
    /// For example, with the suggestion "ACME" and the box still showing "ACME", choosing "BETA "
    /// sets the box to "BETA"; a name typed by the user is kept.
    /// </summary>
    private void SourceCompanyChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SourceCompanyBox.SelectedItem is not SourceCompany company)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(IdentityBox.Text) || IdentityBox.Text == suggestedIdentity)
        {
            IdentityBox.Text = company.Name.Trim();
        }

        suggestedIdentity = company.Name.Trim();
    }

    /// <summary>
    /// Any change of the session text drops results, job and rollback state tied to the previous
    /// import. Actions are enabled only for a valid GUID. ConversionActions is null while the XAML
    /// loads.
    /// </summary>
    private void SessionChanged(object sender, TextChangedEventArgs e)
    {
        if (ConversionActions is null)
        {
            return;
        }

        CancelHistoryDetails();
        ClearProcessingFailure();
        appliedSession = null;
        jobId = null;
        conversion = null;
        rollback = null;
        ConversionGrid.ItemsSource = null;
        RollbackGrid.ItemsSource = null;
        ConversionNotes.Text = "";
        UpdateRollbackAvailability();
        var valid = Guid.TryParse(SessionBox.Text, out _);
        ConversionActions.IsEnabled = valid;
        SessionHint.Text = valid
            ? "Importação selecionada. Simule a conversão antes de aplicar."
            : "Selecione uma importação no histórico acima.";
    }

    private bool AdvancedSelection => AdvancedSelectionMenuItem.IsChecked;

    /// <summary>
    /// Advanced mode shows the include column and the shared and archive-only options. Simple mode
    /// hides them and forces archive-only off and shared on.
    /// </summary>
    private void ApplySelectionMode()
    {
        var advanced = AdvancedSelection;
        InventoryIncludeColumn.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
        InventoryGrid.IsReadOnly = working || !advanced;
        SharedBox.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
        ArchiveOnlyBox.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
        SelectionModeHint.Text = advanced
            ? "Modo avançado do suporte: selecione os grupos que deseja incluir."
            : "Todos os grupos com conversor serão incluídos. Confira os dados antes de preparar.";
        if (!advanced)
        {
            ArchiveOnlyBox.IsChecked = false;
            SharedBox.IsChecked = true;
        }
    }

    private void AdvancedSelectionClick(object sender, RoutedEventArgs e)
    {
        if (working || updating)
        {
            return;
        }

        // Committing cell and row edits first makes a checkbox still in edit mode count before the
        // selection is resolved again.
        InventoryGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        InventoryGrid.CommitEdit(DataGridEditingUnit.Row, true);
        ApplySelectionMode();
        ShowInventory();
    }

    /// <summary>
    /// The inventory was built with the previous shared setting, so it is discarded and the user is
    /// sent back to analyse again.
    /// </summary>
    private void SharedSelectionChanged(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized || working || InventoryGrid is null)
        {
            return;
        }

        inventory = [];
        InventoryGrid.ItemsSource = null;
        analyzedCompany = null;
        SelectionSummary.Text = "";
        StatusLabel.Text = "Analise os dados novamente para atualizar os cadastros compartilhados.";
        Steps.SelectedIndex = 0;
    }

    private void ArchiveVisibilityChanged(object sender, RoutedEventArgs e)
    {
        if (InventoryGrid is not null && !working)
        {
            ShowInventory();
        }
    }

    /// <summary>
    /// The grid lists tables with a converter first, then by name. Tables without one appear only
    /// in advanced mode with archive-only checked. For the MySQL backup source, the summary counts
    /// SF_ tables against the distinct physical tables used by converter groups: 120 and 45 give 75
    /// without a converter.
    /// </summary>
    private void ShowInventory()
    {
        var extra = AdvancedSelection && ArchiveOnlyBox.IsChecked.GetValueOrDefault();
        TableSelection.Resolve(inventory, AdvancedSelection, extra);
        InventoryGrid.ItemsSource = inventory
            .Where(x => x.HasConverter || extra)
            .OrderByDescending(x => x.HasConverter)
            .ThenBy(x => x.Name)
            .ToList();
        if (source?.SystemId == "sfhera-mysql")
        {
            var physical = inventory.Where(x => x.Name.StartsWith("SF_", StringComparison.Ordinal)).ToList();
            var used = inventory.Where(x => x.HasConverter).SelectMany(x => x.Entry.PhysicalTables).ToHashSet(StringComparer.Ordinal);
            SelectionSummary.Text = $"{physical.Count} tabelas físicas no banco; {used.Count} usadas em {inventory.Count(x => x.HasConverter)} grupos de conversão/conciliação. {physical.Count - used.Count} originais sem conversor operacional. As cópias SF_ das tabelas já mapeadas não são tabelas adicionais.";
            return;
        }

        SelectionSummary.Text = $"{inventory.Count(x => x.HasConverter)} tabelas com conversão/conciliação; {inventory.Count(x => !x.HasConverter)} somente de acervo (não convertidas no Web).";
    }

    /// <summary>
    /// Index 1 selects the RAR/ZIP MySQL backup source and otherwise the Firebird .FDB source.
    /// Changing it disposes an open source and clears the path, companies and inventory.
    /// </summary>
    private async void SourceSystemChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized || working)
        {
            return;
        }

        InventorySourceGroupColumn.Header = SourceSystemBox.SelectedIndex == 1 ? "Grupo de conversão" : "Tabela";
        if (source is not null)
        {
            await source.DisposeAsync();
            source = null;
        }

        DatabaseBox.Clear();
        SourceCompanyBox.ItemsSource = null;
        inventory = [];
        InventoryGrid.ItemsSource = null;
        analyzedCompany = null;
        SourceDetailsPanel.Visibility = Visibility.Collapsed;
        BackupFileLabel.Text = SourceSystemBox.SelectedIndex == 1
            ? "Arquivo de backup SFhera MySQL (.RAR ou .ZIP)"
            : "Arquivo de backup do Garvibex Desk (.FDB)";
        FirebirdOptions.Visibility = SourceSystemBox.SelectedIndex == 1 ? Visibility.Collapsed : Visibility.Visible;
        StatusLabel.Text = "Escolha um backup do sistema selecionado para continuar.";
    }

    private void BrowseClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = SourceSystemBox.SelectedIndex == 1
                ? "Backup SFhera (*.rar;*.zip)|*.rar;*.zip"
                : "Firebird (*.fdb;*.gdb)|*.fdb;*.gdb|Todos os arquivos|*.*"
        };
        if (dialog.ShowDialog(this) == true)
        {
            DatabaseBox.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// The path is validated before Run so a bad path shows as an inline alert. The consistency
    /// confirmation is required. The previous source is disposed before a new one is opened. A
    /// snapshot copy under the data folder is opened rather than the file itself, and its revision
    /// is kept for the transfer.
    /// </summary>
    private async void OpenSourceClick(object sender, RoutedEventArgs e)
    {
        if (working || !TryValidateSourcePath(out var backupPath))
        {
            return;
        }

        await Run(async ct =>
        {
            if (!ConsistentBox.IsChecked.GetValueOrDefault())
            {
                throw new InvalidOperationException("Confirme que o arquivo é um backup consistente antes de continuar.");
            }

            if (source is not null)
            {
                await source.DisposeAsync();
            }

            source = null;
            inventory = [];
            InventoryGrid.ItemsSource = null;
            StartBackgroundActivity("Lendo backup");
            SourceDetailsPanel.Visibility = Visibility.Collapsed;
            StatusLabel.Text = "Criando cópia local da origem…";
            // An identity that was only the automatic suggestion is cleared so the new source can
            // suggest its own.
            if (IdentityBox.Text == suggestedIdentity)
            {
                IdentityBox.Clear();
            }

            openedOriginal = backupPath;
            if (SourceSystemBox.SelectedIndex == 1)
            {
                (source, revision) = await SfheraBackup.Open(
                    openedOriginal,
                    Path.Combine(data, "snapshots"),
                    Path.Combine(AppContext.BaseDirectory, "mysql"),
                    new Progress<string>(message => StatusLabel.Text = message),
                    ct);
            }
            else
            {
                var (snapshot, snapshotRevision) = await SourceSafety.Snapshot(openedOriginal, Path.Combine(data, "snapshots"), ct);
                revision = snapshotRevision;
                source = new DeskFirebirdAdapter(snapshot, FbUserBox.Text.Trim(), FbPasswordBox.Password, ClientLibraryBox.Text.Trim(), "localhost", 3050);
            }

            SourceCompanyBox.ItemsSource = await source.Companies(ct);
            SourceCompanyBox.SelectedIndex = 0;
            SourceDetailsPanel.Visibility = Visibility.Visible;
            StatusLabel.Text = "Banco lido. Escolha a empresa de origem e clique em Analisar dados para conversão.";
            CompleteBackgroundActivity("Backup lido", "Abra o conversor para escolher a empresa e analisar os dados.");
        });
    }

    private async void CloseSourceClick(object sender, RoutedEventArgs e)
    {
        if (working)
        {
            return;
        }

        await Run(async ct =>
        {
            if (source is not null)
            {
                await source.DisposeAsync();
            }

            source = null;
            inventory = [];
            InventoryGrid.ItemsSource = null;
            SourceCompanyBox.ItemsSource = null;
            analyzedCompany = null;
            SourceDetailsPanel.Visibility = Visibility.Collapsed;
            FbPasswordBox.Clear();
            StatusLabel.Text = "Origem fechada. O acervo no backend continua disponível.";
        });
        // Closing the source lifts the block on updates, so a check runs right after.
        await CheckUpdate(false);
    }

    /// <summary>
    /// Needs an open source and a selected company, and revalidates the backend context. In simple
    /// mode shared tables are always requested. Each table is paired with the first catalog entry
    /// whose SourceTable equals its name.
    /// </summary>
    private async void InventoryClick(object sender, RoutedEventArgs e) => await Run(async ct =>
    {
        if (source is null || SourceCompanyBox.SelectedItem is not SourceCompany company)
        {
            throw new InvalidOperationException("Abra a origem primeiro.");
        }

        await RequireContext(ct);
        var catalog = await api!.Catalog(ct);
        StartBackgroundActivity("Analisando tabelas");
        var tables = await source.Inventory(
            company.Id,
            AdvancedSelection ? SharedBox.IsChecked.GetValueOrDefault() : true,
            new Progress<string>(s => StatusLabel.Text = s),
            ct);
        analyzedCompany = company.Id;
        inventory = tables.Select(x => new TableChoice(x, catalog.FirstOrDefault(m => m.SourceTable == x.Table.Name))).ToList();
        ShowInventory();
        Steps.SelectedIndex = 1;
        StatusLabel.Text = $"{inventory.Count(x => x.Selected)} grupos incluídos. Confira os dados e prepare para simular.";
        CompleteBackgroundActivity("Análise concluída", "Abra o conversor para conferir as tabelas e preparar os dados.");
    });

    /// <summary>
    /// Checks, in order: open source, client and context; the same company and path as the
    /// analysis; no shared tables without authorisation; and a non-empty selection where every
    /// table is eligible. After confirmation, the context is checked again, then the transfer runs
    /// with checkpoints under the data folder.
    /// </summary>
    private async void TransferClick(object sender, RoutedEventArgs e) => await Run(async ct =>
    {
        InventoryGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        InventoryGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (source is null || api is null || context is null || SourceCompanyBox.SelectedItem is not SourceCompany company)
        {
            throw new InvalidOperationException("Confirme login, empresa e análise primeiro.");
        }

        if (analyzedCompany != company.Id || openedOriginal != DatabaseBox.Text.Trim())
        {
            throw new InvalidOperationException("A origem mudou. Abra e analise novamente antes de enviar.");
        }

        if (AdvancedSelection && !SharedBox.IsChecked.GetValueOrDefault() &&
            inventory.Any(x => x.Selected && x.Entry.Table.Scope == "shared-confirmed"))
        {
            throw new InvalidOperationException("A seleção contém cadastros compartilhados; revise a autorização de inclusão.");
        }

        if (string.IsNullOrWhiteSpace(IdentityBox.Text))
        {
            IdentityBox.Text = company.Name.Trim();
        }

        var selected = TableSelection.Resolve(inventory, AdvancedSelection, ArchiveOnlyBox.IsChecked.GetValueOrDefault());
        if (selected.Count == 0 || selected.Any(x => !x.Entry.Eligible))
        {
            throw new InvalidOperationException("Selecione somente tabelas aptas para preparação.");
        }

        var sourceName = company.ToString();
        var destinationName = DestinationBox.SelectedItem?.ToString() ?? context.CompanyId.ToString();
        var confirmation = new TransferConfirmationDialog(
            sourceName,
            destinationName,
            EnvironmentBox.Text,
            selected.Sum(x => x.Count),
            source.SystemId == "sfhera-mysql" ? "SFhera" : "Garvibex Desk")
        {
            Owner = this
        };
        if (confirmation.ShowDialog() != true)
        {
            return;
        }

        var current = await api.Context(ct);
        if (current.CompanyId != context.CompanyId || current.Environment != context.Environment)
        {
            throw new InvalidOperationException("O contexto do backend mudou. Entre novamente.");
        }

        var start = new StartMigrationDto
        {
            SourceSystem = source.SystemId,
            SourceIdentity = IdentityBox.Text.Trim(),
            SourceRevision = revision,
            SourceCompany = company.Id,
            Tables = selected.Select(x => x.Entry.Table).ToList()
        };
        StartBackgroundActivity("Preparando dados");
        var result = await new TransferCoordinator(api, Path.Combine(data, "checkpoints")).Run(
            source,
            start,
            context.CompanyId,
            new Progress<string>(s => StatusLabel.Text = s),
            ct,
            NewSessionBox.IsChecked.GetValueOrDefault(),
            new Progress<TransferProgress>(ShowTransferProgress));
        // Setting the session text fires SessionChanged, which clears earlier results before the
        // tabs open and the plan is loaded.
        SessionBox.Text = result.Id.ToString();
        ConversionTab.IsEnabled = true;
        ArchiveTab.IsEnabled = true;
        Steps.SelectedIndex = 2;
        reconciliation = await api.Plan(result.Id, ct);
        StatusLabel.Text = $"Acervo {result.Id}: {result.ReceivedRows:N0}/{result.ExpectedRows:N0} registros preservados. Pronto para simular a conversão em Aplicar e reverter.";
        CompleteBackgroundActivity("Dados preparados", "A preparação foi concluída. Abra o conversor para simular a conversão.");
    });

    private async void HistoryClick(object sender, RoutedEventArgs e) => await Run(LoadHistory);

    /// <summary>
    /// Only imports in the Archived state are listed. The tabs stay usable when the list is empty
    /// but SessionBox already holds a valid import. Selecting the first row triggers
    /// HistorySelectionChanged.
    /// </summary>
    private async Task LoadHistory(CancellationToken ct)
    {
        HistoryPanel.IsExpanded = true;
        await RequireContext(ct);
        var history = (await api!.History(ct)).Where(x => x.State == "Archived").ToList();
        HistoryGrid.ItemsSource = history.Select(x => new HistoryRow(x)).ToList();
        ConversionTab.IsEnabled = history.Count > 0 || Guid.TryParse(SessionBox.Text, out _);
        ArchiveTab.IsEnabled = ConversionTab.IsEnabled;
        if (history.Count > 0)
        {
            Steps.SelectedIndex = 2;
            HistoryGrid.SelectedIndex = 0;
            StatusLabel.Text = "Selecione a importação desejada no histórico. O motivo de falha será exibido no topo.";
        }
        else
        {
            StatusLabel.Text = "Nenhuma importação anterior nesta empresa. Prepare os dados na etapa Preparar dados.";
        }
    }

    /// <summary>
    /// Writing SessionBox fires SessionChanged, which clears jobId and appliedSession. That is why
    /// both are set only afterwards, before the details load starts.
    /// </summary>
    private void HistorySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        CancelHistoryDetails();
        ClearProcessingFailure();
        var selected = HistoryGrid.SelectedItem switch
        {
            HistoryRow row => row.Data,
            MigrationHistoryDto history => history,
            _ => null
        };
        if (selected is null)
        {
            jobId = null;
            appliedSession = null;
            UpdateRollbackAvailability();
            return;
        }

        SessionBox.Text = selected.Id.ToString();
        jobId = selected.JobId;
        UpdateAppliedState(selected.Id, selected.ConversionState);
        historyDetailsLoad = LoadHistoryDetails(selected);
    }

    /// <summary>
    /// Starts a fresh timing for each Run: estimators, counters and flags reset, with the stopwatch
    /// and refresh timer running.
    /// </summary>
    private void ResetProgressTiming()
    {
        overallEstimate.Reset();
        tableEstimate.Reset();
        timedTable = null;
        timedProcessed = timedTotal = timedTableProcessed = timedTableTotal = 0;
        timingCompleted = false;
        timingPaused = false;
        progressWatch.Restart();
        estimateTimer.Start();
    }

    /// <summary>
    /// An action that ends without completion leaves its estimate marked as paused.
    /// </summary>
    private void FinishProgressTiming()
    {
        estimateTimer.Stop();
        progressWatch.Stop();
        if (!timingCompleted)
        {
            timingPaused = true;
        }

        if (JobProgressPanel.Visibility == Visibility.Visible)
        {
            UpdateTimeLabels();
        }
    }

    /// <summary>
    /// Stores the latest counters and refreshes the labels; completion or pause stops the clock so
    /// the displayed times freeze.
    /// </summary>
    private void TrackProgressTime(string table, long processed, long total, long tableProcessed, long tableTotal, bool completed, bool paused = false)
    {
        if (timedTable != table)
        {
            timedTable = table;
            tableEstimate.Reset();
            overallEstimate.Reset();
            tableStarted = progressWatch.Elapsed;
        }

        timedProcessed = processed;
        timedTotal = total;
        timedTableProcessed = tableProcessed;
        timedTableTotal = tableTotal;
        timingCompleted = completed;
        timingPaused = paused;
        UpdateTimeLabels();
        if (completed || paused)
        {
            estimateTimer.Stop();
            progressWatch.Stop();
        }
    }

    /// <summary>
    /// For example, 3725 seconds give "1h 02min", 75 seconds "1min 15s", and 0.2 seconds round up
    /// to "1s"; negative spans show "0s".
    /// </summary>
    private static string Duration(TimeSpan time) =>
        time.TotalHours >= 1 ? $"{(long)time.TotalHours}h {time.Minutes:00}min"
        : time.TotalMinutes >= 1 ? $"{(int)time.TotalMinutes}min {time.Seconds:00}s"
        : $"{Math.Max(0, (int)Math.Ceiling(time.TotalSeconds))}s";

    /// <summary>
    /// Checked in order: completed, paused, counters at their total, then, for the overall line
    /// only, waiting while the current table has under 500 rows or is named CIDADES. The overall
    /// projection is phrased as the pace of the current table.
    /// </summary>
    private string Remaining(ProgressTimeEstimator estimator, long processed, long total, TimeSpan elapsed, bool overall)
    {
        if (timingCompleted)
        {
            return "Concluído";
        }

        if (timingPaused)
        {
            return "Estimativa pausada";
        }

        if (total > 0 && processed >= total)
        {
            return overall ? "Finalizando..." : "Concluindo tabela...";
        }

        if (overall && (timedTableTotal < 500 || timedTable == "CIDADES"))
        {
            return "Calculando estimativa geral: aguardando uma etapa com maior volume de dados.";
        }

        var estimate = estimator.Estimate(processed, total, elapsed);
        if (overall)
        {
            return estimate is { } projection
                ? "Projeção no ritmo de " + timedTable + ": cerca de " + Duration(projection)
                : "Calculando estimativa geral: medindo a velocidade desta etapa.";
        }

        return estimate is { } left
            ? "Restante estimado: cerca de " + Duration(left)
            : "Calculando estimativa...";
    }

    /// <summary>
    /// Does nothing until progress is visible and a table has been reported.
    /// </summary>
    private void UpdateTimeLabels()
    {
        if (JobProgressPanel.Visibility != Visibility.Visible || timedTable is null)
        {
            return;
        }

        var elapsed = progressWatch.Elapsed;
        var tableElapsed = elapsed - tableStarted;
        TableTimeLabel.Text = "Tempo da tabela: " + Duration(tableElapsed) + " • " +
            Remaining(tableEstimate, timedTableProcessed, timedTableTotal, elapsed, false);
        OverallTimeLabel.Text = "Tempo nesta sessão: " + Duration(elapsed) + " • " +
            Remaining(overallEstimate, timedProcessed, timedTotal, elapsed, true);
        UpdateCompactProgress();
    }

    /// <summary>
    /// Empty when the table total is unknown or zero; otherwise appended to the record counts.
    /// </summary>
    private static string TableSummary(int completed, int total) =>
        total <= 0 ? "" : $" • {completed} de {total} tabelas concluídas";

    /// <summary>
    /// A zero total counts as a finished table, so the bar shows 100.
    /// </summary>
    private void ShowTableProgress(long processed, long total)
    {
        TableProgress.Value = total > 0 ? Math.Clamp(100.0 * processed / total, 0, 100) : 100;
        TableProgressPercent.Text = $"{TableProgress.Value:F1}%";
    }

    /// <summary>
    /// For example, 5,000 of 20,000 records gives 25.0%; unfinished progress is capped at 99.9, and
    /// completion shows 100 with a final label.
    /// </summary>
    private void ShowTransferProgress(TransferProgress value)
    {
        Busy.IsIndeterminate = false;
        JobProgressPanel.Visibility = Visibility.Visible;
        var percent = value.Completed ? 100 : value.Total > 0 ? Math.Min(99.9, 100.0 * value.Processed / value.Total) : 0;
        Busy.Value = percent;
        UpdateBackgroundProgress(value.Table, percent);
        JobProgressPercent.Text = $"{percent:F1}%";
        JobProgressTotal.Text = $"{value.Processed:N0} de {value.Total:N0} registros conferidos" + TableSummary(value.CompletedTables, value.TotalTables);
        ShowTableProgress(value.TableProcessed, value.TableTotal);
        TrackProgressTime(value.Table, value.Processed, value.Total, value.TableProcessed, value.TableTotal, value.Completed);
        JobProgressTable.Text = value.Completed
            ? "Dados preparados para simulação"
            : $"{value.Table}: {value.TableProcessed:N0} de {value.TableTotal:N0}";
    }

    /// <summary>
    /// Job updates can arrive off the UI thread, so the call is re-run through the dispatcher.
    /// Without detail totals, completion sets 100 and stops timing, failure or cancellation pauses
    /// it, and the bar is indeterminate only while Running or Queued.
    /// </summary>
    private void ShowJobProgress(MigrationJobDto job)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => ShowJobProgress(job));
            return;
        }

        UpdateBackgroundJob(job);
        jobId = job.Id;
        if (job.State == "Failed")
        {
            ShowProcessingFailure(job);
        }

        var state = job.State switch
        {
            "Running" => "Em andamento",
            "Queued" => "Na fila",
            "Completed" => "Concluído",
            "Failed" => "Falhou",
            "Cancelled" => "Cancelado",
            _ => job.State
        };
        StatusLabel.Text = state + ": " + job.Progress;
        var details = job.Details;
        if (details is null || details.Total <= 0)
        {
            if (job.State == "Completed")
            {
                Busy.IsIndeterminate = false;
                Busy.Value = 100;
                JobProgressPercent.Text = "100%";
                timingCompleted = true;
                estimateTimer.Stop();
                progressWatch.Stop();
                UpdateTimeLabels();
                return;
            }

            if (job.State is "Failed" or "Cancelled")
            {
                timingPaused = true;
                estimateTimer.Stop();
                progressWatch.Stop();
                UpdateTimeLabels();
            }

            Busy.IsIndeterminate = job.State is "Running" or "Queued";
            if (JobProgressPanel.Visibility == Visibility.Visible)
            {
                JobProgressPercent.Text = state;
            }

            return;
        }

        Busy.IsIndeterminate = false;
        // As with transfers, 100 appears only for Completed and anything else is capped at 99.9.
        var percent = job.State == "Completed" ? 100 : Math.Min(99.9, 100.0 * details.Processed / details.Total);
        Busy.Value = percent;
        JobProgressPanel.Visibility = Visibility.Visible;
        JobProgressPercent.Text = $"{percent:F1}%";
        JobProgressTotal.Text = $"{details.Processed:N0} de {details.Total:N0} registros analisados" + TableSummary(details.CompletedTables, details.TotalTables);
        ShowTableProgress(details.TableProcessed, details.TableTotal);
        TrackProgressTime(
            details.Table,
            details.Processed,
            details.Total,
            details.TableProcessed,
            details.TableTotal,
            job.State == "Completed",
            job.State is "Failed" or "Cancelled");
        JobProgressTable.Text = $"{details.Table}: {details.TableProcessed:N0} de {details.TableTotal:N0}";
    }

    private async void WatchJobClick(object sender, RoutedEventArgs e) => await Run(WatchSelectedJob);

    /// <summary>
    /// Waits for the selected job through the backend. A failure is shown in the failure panel and
    /// the status line. A result is read as a rollback result when the operation starts with
    /// "rollback", otherwise as a conversion result.
    /// </summary>
    private async Task WatchSelectedJob(CancellationToken ct)
    {
        await RequireContext(ct);
        if (jobId is not { } id)
        {
            throw new InvalidOperationException("Carregue o histórico e selecione um processamento.");
        }

        var job = await api!.WatchJob(id, ct);
        if (job.State == "Failed")
        {
            ShowProcessingFailure(job);
            StatusLabel.Text = ProcessingFailureTitle.Text + ": " + ProcessingFailureMessage.Text;
            return;
        }

        if (job.Result is { } result)
        {
            if (job.Operation.StartsWith("rollback", StringComparison.Ordinal))
            {
                ShowRollback(JsonSerializer.Deserialize<RollbackResultDto>(result, new JsonSerializerOptions(JsonSerializerDefaults.Web))!);
            }
            else
            {
                ShowConversion(JsonSerializer.Deserialize<ConversionResultDto>(result, new JsonSerializerOptions(JsonSerializerDefaults.Web))!);
            }
        }
    }

    /// <summary>
    /// Runs outside Run so it works while a watch is active, with its own 15-second limit. The
    /// local action is cancelled only after the backend has answered, and the answer states whether
    /// the job was already finished or cancelled.
    /// </summary>
    private async void CancelJobClick(object sender, RoutedEventArgs e)
    {
        if (api is null || jobId is not { } id)
        {
            return;
        }

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var job = await api.CancelJob(id, timeout.Token);
            StatusLabel.Text = job.State + ": " + (job.State == "Completed"
                ? "Operação já concluída; use a reversão para desfazer."
                : job.State == "Cancelled"
                    ? "Cancelamento confirmado."
                    : job.CancelRequested ? "Cancelamento solicitado; aguarde a confirmação do backend." : job.Progress);
            operation?.Cancel();
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Cancelamento", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Records which import the table list belongs to; selecting the first table fires
    /// ArchiveTableChanged, which clears any previous page.
    /// </summary>
    private async void ArchiveSchemaClick(object sender, RoutedEventArgs e) => await Run(async ct =>
    {
        await RequireContext(ct);
        archiveSession = SessionId();
        var schema = await api!.SourceSchema(archiveSession.Value, ct);
        ArchiveTableBox.ItemsSource = schema.Tables.OrderBy(t => t.Name).ToList();
        ArchiveTableBox.SelectedIndex = 0;
    });

    /// <summary>
    /// Any table change resets paging, so the next read starts from the first page.
    /// </summary>
    private void ArchiveTableChanged(object sender, SelectionChangedEventArgs e)
    {
        archiveCursor = null;
        archivePage = null;
        ArchiveGrid.ItemsSource = null;
        ArchiveGrid.Columns.Clear();
    }

    /// <summary>
    /// The table list must belong to the import in SessionBox. A next-page request after the last
    /// page only reports that it is the last page. Columns are rebuilt from the table schema and
    /// rows become dictionaries bound by indexer, with the source key under "__key".
    /// </summary>
    private async Task ReadArchive(bool first, CancellationToken ct)
    {
        await RequireContext(ct);
        if (archiveSession != SessionId() || ArchiveTableBox.SelectedItem is not SourceTableDto table)
        {
            throw new InvalidOperationException("Carregue as tabelas da importação selecionada.");
        }

        if (!first && archivePage is not null && archivePage.NextCursor is null)
        {
            StatusLabel.Text = "Última página do acervo.";
            return;
        }

        archivePage = await api!.ArchivePage(SessionId(), table.Name, first ? null : archiveCursor, ct);
        archiveCursor = archivePage.NextCursor;
        ArchiveGrid.Columns.Clear();
        ArchiveGrid.Columns.Add(new DataGridTextColumn { Header = "Chave original", Binding = new Binding("[__key]"), Width = 180 });
        foreach (var column in table.Columns)
        {
            ArchiveGrid.Columns.Add(new DataGridTextColumn { Header = column, Binding = new Binding("[" + column + "]"), Width = 140 });
        }

        ArchiveGrid.ItemsSource = archivePage.Rows.Select(row =>
        {
            var values = row.Values.ToDictionary(v => v.Key, v =>
            {
                var text = v.Value.ToString();
                // Values over 500 characters are cut to 500 plus an ellipsis, so long texts stay
                // readable in the grid.
                return text.Length <= 500 ? text : text[..500] + "…";
            });
            values["__key"] = row.SourceKey;
            return values;
        }).ToList();
        StatusLabel.Text = $"{table.Name}: {archivePage.Rows.Count} registros nesta página; " +
            (archiveCursor is null ? "fim do acervo." : "há próxima página.");
    }

    private async void ArchiveFirstClick(object sender, RoutedEventArgs e) => await Run(ct => ReadArchive(true, ct));

    private async void ArchiveNextClick(object sender, RoutedEventArgs e) => await Run(ct => ReadArchive(false, ct));

    /// <summary>
    /// Writes the last page as received, using default serializer options rather than the web
    /// options used for other reports.
    /// </summary>
    private async void ArchiveExportClick(object sender, RoutedEventArgs e) => await Run(async ct =>
    {
        if (archivePage is null)
        {
            throw new InvalidOperationException("Consulte uma página primeiro.");
        }

        var dialog = new SaveFileDialog { Filter = "JSON|*.json", FileName = "acervo-pagina.json" };
        if (dialog.ShowDialog(this) == true)
        {
            await File.WriteAllTextAsync(dialog.FileName, JsonSerializer.Serialize(archivePage, new JsonSerializerOptions { WriteIndented = true }), ct);
        }
    });

    /// <summary>
    /// Trims the text before parsing; no valid GUID stops the action with a message.
    /// </summary>
    private Guid SessionId()
    {
        if (!Guid.TryParse(SessionBox.Text.Trim(), out var id))
        {
            throw new InvalidOperationException("Conclua a preparação dos dados na etapa Preparar dados ou selecione uma importação no histórico.");
        }

        return id;
    }

    /// <summary>
    /// Each backend action first confirms that the session still points at the company and
    /// environment confirmed at login.
    /// </summary>
    private async Task RequireContext(CancellationToken ct)
    {
        if (api is null || context is null)
        {
            throw new InvalidOperationException("Confirme o login e a empresa de destino.");
        }

        var current = await api.Context(ct);
        if (current.CompanyId != context.CompanyId || current.Environment != context.Environment)
        {
            throw new InvalidOperationException("O contexto mudou. Entre novamente.");
        }
    }

    /// <summary>
    /// Warnings are grouped by table and by reason, taken from the first line with a leading entity
    /// word and its identifier removed. For example, "Produto 881: sem NCM" becomes "sem NCM", so
    /// warnings that differ only in the record fall together. Groups are ordered by size.
    /// Informational messages use a shorter word list and keep their order.
    /// </summary>
    private void ShowConversion(ConversionResultDto result)
    {
        ClearProcessingFailure();
        UpdateAppliedState(result.SessionId, result.State);
        conversion = result;
        JobProgressPanel.Visibility = Visibility.Collapsed;
        Busy.Visibility = Visibility.Collapsed;
        HistoryPanel.IsExpanded = false;
        ConversionGrid.ItemsSource = result.Tables;
        warningGroups = result.Tables
            .SelectMany(t => t.Warnings.Select(message => (Table: t.SourceTable, Message: message)))
            .Concat(result.Warnings.Select(message => (Table: "Geral", Message: message)))
            .GroupBy(x => (x.Table, Reason: Regex.Replace(
                x.Message.Split('\n', 2)[0].TrimEnd('\r'),
                "^(Registro|Documento|Item|Referência|Vínculo|XML|Observação|Título|Lançamento|Baixa|Pessoa|Produto|Natureza|Composição|Condição|Classificação|Contato|Parcela|Preço|Conta|Unidade) .*?: ",
                "")))
            .Select(g => new WarningGroup(g.Key.Table, g.Key.Reason, g.Select(x => x.Message).ToArray()))
            .OrderByDescending(x => x.Count)
            .ToList();
        WarningTableBox.ItemsSource = new[] { "Todas as tabelas" }
            .Concat(warningGroups.Select(x => x.Table).Distinct().Order())
            .ToArray();
        WarningTableBox.SelectedIndex = 0;
        FilterWarnings();
        WarningsTab.Header = $"Pendências ({warningGroups.Count:N0} motivos)";
        InformationGrid.ItemsSource = result.Tables
            .SelectMany(t => t.Information.Select(message => (Table: t.SourceTable, Message: message)))
            .Concat(result.Information.Select(message => (Table: "Geral", Message: message)))
            .GroupBy(x => (x.Table, Reason: Regex.Replace(
                x.Message.Split('\n', 2)[0].TrimEnd('\r'),
                "^(Documento|Item|Natureza|Produto|Pessoa|Título|Registro|Referência|Vínculo) .*?: ",
                "")))
            .Select(g => new WarningGroup(g.Key.Table, g.Key.Reason, g.Select(x => x.Message).ToArray()))
            .ToArray();
        // A Preview result is described as a forecast with nothing written; any other state as the
        // result in the web system.
        var prefix = result.State == "Preview" ? "Simulação — nenhuma alteração gravada no Web. Previsão:" : "Resultado no Web:";
        ConversionNotes.Text = $"{prefix} {result.Tables.Sum(t => t.Created):N0} novos cadastros/vínculos • {result.Tables.Sum(t => t.Updated):N0} atualizações • {result.Tables.Sum(t => t.Reused):N0} reaproveitamentos • {result.Tables.Sum(t => t.Conflicts):N0} conflitos.\n{result.Tables.Sum(t => t.ArchiveOnly):N0} linhas sem conversão operacional (ignoradas por regra ou pendentes). Várias linhas do Desk compõem um cadastro no Web; novos vínculos também podem ser derivados. Consulte o resumo por tabela e as informações.";
        StatusLabel.Text = (result.State == "Preview" ? "Simulação concluída; nenhuma alteração aplicada." : "Resultado: " + result.State) +
            " Consulte Pendências para revisar vínculos e dados ausentes. Ajustes automáticos ficam no relatório exportado; outras observações estão em Informações.";
        // The automatic report is saved under the kind "simulacao" for previews and "conversao"
        // otherwise.
        SaveAutomaticReport(result, result.SessionId, result.State == "Preview" ? "simulacao" : "conversao");
        CompleteBackgroundActivity(
            result.State == "Preview" ? "Simulação concluída" : "Conversão concluída",
            "O relatório foi atualizado. Abra o conversor para conferir o resultado e as pendências.");
    }

    private void WarningFilterChanged(object sender, SelectionChangedEventArgs e) => FilterWarnings();

    private void WarningSearchChanged(object sender, TextChangedEventArgs e) => FilterWarnings();

    /// <summary>
    /// Filters by the chosen table (or all), and by a search text found, ignoring case, in the
    /// reason or in any message of the group. The controls can be null while the XAML loads.
    /// </summary>
    private void FilterWarnings()
    {
        if (WarningGroupsGrid is null || WarningTableBox is null || WarningSearchBox is null)
        {
            return;
        }

        var table = WarningTableBox.SelectedItem as string;
        var search = WarningSearchBox.Text.Trim();
        WarningGroupsGrid.ItemsSource = warningGroups
            .Where(x => (table is null or "Todas as tabelas" || x.Table == table) &&
                (search == "" ||
                 x.Reason.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                 x.Messages.Any(m => m.Contains(search, StringComparison.OrdinalIgnoreCase))))
            .ToArray();
        if (WarningDetails is not null)
        {
            WarningDetails.Text = "Selecione um motivo acima para consultar os registros afetados. Esta aba mostra apenas pendências que exigem revisão. Normalizações automáticas e informações da conversão estão nas outras abas.";
        }
    }

    /// <summary>
    /// Messages of the selected group are shown separated by blank lines.
    /// </summary>
    private void WarningSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (WarningGroupsGrid.SelectedItem is WarningGroup group)
        {
            WarningDetails.Text = string.Join(Environment.NewLine + Environment.NewLine, group.Messages);
        }
    }

    private void InformationSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (InformationGrid.SelectedItem is WarningGroup group)
        {
            InformationDetails.Text = string.Join(Environment.NewLine + Environment.NewLine, group.Messages);
        }
    }

    /// <summary>
    /// Manual export of the last conversion with web serializer options; nothing happens before a
    /// conversion has been shown.
    /// </summary>
    private void ExportConversionClick(object sender, RoutedEventArgs e)
    {
        if (conversion is null)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "Relatório JSON (*.json)|*.json",
            FileName = "relatorio-conversao-" + conversion.SessionId + ".json"
        };
        if (dialog.ShowDialog(this) == true)
        {
            File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(conversion, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }));
        }
    }

    private async void ConversionPreviewClick(object sender, RoutedEventArgs e) => await Run(async ct =>
    {
        await RequireContext(ct);
        StartBackgroundActivity("Simulando conversão");
        ShowConversion(await api!.Preview(SessionId(), ct));
    });

    /// <summary>
    /// Declining the confirmation ends the action without error and before any background activity
    /// starts.
    /// </summary>
    private async void ApplyClick(object sender, RoutedEventArgs e) => await Run(async ct =>
    {
        await RequireContext(ct);
        var id = SessionId();
        if (MessageBox.Show(
                this,
                $"Aplicar os cadastros da importação {id} em {ContextLabel.Text}? Cadastros existentes serão preservados. Produtos serão criados inativos para revisão fiscal e títulos conciliados preservarão seus valores e saldos, sem gerar caixa ou boleto. As tabelas ainda sem conversor permanecem no acervo e aparecem no relatório.",
                "Aplicar importação",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        StartBackgroundActivity("Aplicando cadastros");
        ShowConversion(await api!.Apply(id, ct));
    });

    /// <summary>
    /// Fetches the stored conversion result of the selected import without running anything.
    /// </summary>
    private async void ConversionReportClick(object sender, RoutedEventArgs e) => await Run(async ct =>
    {
        await RequireContext(ct);
        ShowConversion(await api!.Conversion(SessionId(), ct));
    });

    /// <summary>
    /// Rollback is checked locally before any backend call; an unavailable rollback only shows the
    /// explanation.
    /// </summary>
    private async void RollbackPreviewClick(object sender, RoutedEventArgs e) => await Run(async ct =>
    {
        if (!CheckRollbackAvailable())
        {
            return;
        }

        await RequireContext(ct);
        StartBackgroundActivity("Conferindo reversão");
        ShowRollback(await api!.RollbackPreview(SessionId(), ct));
    });

    /// <summary>
    /// A preview leaves the rollback availability unchanged; other states update it, so a fully
    /// reverted import disables rollback. Items are counted by status for the summary and the
    /// automatic report.
    /// </summary>
    private void ShowRollback(RollbackResultDto result)
    {
        if (result.State != "Preview")
        {
            UpdateAppliedState(result.SessionId, result.State);
        }

        rollback = result;
        RollbackGrid.ItemsSource = result.Items;
        StatusLabel.Text = $"Reversão {result.State}: {result.Items.Count(x => x.Status == "Ready")} elegíveis, {result.Items.Count(x => x.Status == "Reverted")} revertidos, {result.Items.Count(x => x.Status == "Blocked")} bloqueados; {result.PreservedExisting} reaproveitados preservados.";
        SaveAutomaticReport(result, result.SessionId, "reversao");
        CompleteBackgroundActivity("Reversão conferida", "Abra o conversor para consultar os registros elegíveis, revertidos e bloqueados.");
    }

    /// <summary>
    /// Always takes a fresh preview first and shows it. With no Ready items it stops there;
    /// otherwise the user confirms with the ready and blocked counts before the rollback runs.
    /// </summary>
    private async void RollbackClick(object sender, RoutedEventArgs e) => await Run(async ct =>
    {
        if (!CheckRollbackAvailable())
        {
            return;
        }

        await RequireContext(ct);
        var id = SessionId();
        var preview = await api!.RollbackPreview(id, ct);
        ShowRollback(preview);
        var ready = preview.Items.Count(x => x.Status == "Ready");
        if (ready == 0)
        {
            StatusLabel.Text = "Nenhum registro elegível para reversão automática. Confira os motivos na lista.";
            return;
        }

        if (MessageBox.Show(
                this,
                $"Inativar {ready} registros próprios desta importação? {preview.Items.Count(x => x.Status == "Blocked")} estão bloqueados. Cadastros existentes e o acervo serão preservados. O servidor revalidará vínculos e alterações antes de confirmar.",
                "Confirmar reversão",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        StartBackgroundActivity("Revertendo cadastros");
        ShowRollback(await api!.Rollback(id, ct));
    });

    /// <summary>
    /// Cancels only the local action; a backend job can keep running.
    /// </summary>
    private void CancelClick(object sender, RoutedEventArgs e) => operation?.Cancel();

    /// <summary>
    /// One JSON file with the inventory entries, the reconciliation plan and the last conversion
    /// and rollback, any of which may be null.
    /// </summary>
    private async void ReportClick(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "JSON|*.json", FileName = "inventario-garvibex.json" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var fileName = dialog.FileName;
        var json = JsonSerializer.Serialize(
            new
            {
                Inventory = inventory.Select(x => x.Entry),
                Reconciliation = reconciliation,
                Conversion = conversion,
                Rollback = rollback
            },
            new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(fileName, json);
    }

    /// <summary>
    /// Closing is refused while an action runs, because sources and the API client would be
    /// disposed under it. Otherwise pending detail loads and updates are cancelled before the
    /// source and the client are released. An open source holds the close until its disposal
    /// finishes, then the window closes again with no source left.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (working)
        {
            e.Cancel = true;
            StatusLabel.Text = "Cancele ou aguarde a operação antes de fechar.";
            return;
        }

        CancelHistoryDetails();
        updateCancellation?.Cancel();
        updateTimer.Stop();
        estimateTimer.Stop();
        if (source is not null)
        {
            e.Cancel = true;
            var closing = source;
            source = null;
            await closing.DisposeAsync();
            _ = Dispatcher.BeginInvoke(new Action(Close));
            return;
        }

        api?.Dispose();
    }

    /// <summary>
    /// Grid row for a history entry: creation time shown in local time as dd/MM/yyyy HH:mm,
    /// Archived shown as prepared, and an empty or null conversion state shown as not applied.
    /// </summary>
    private sealed record HistoryRow(MigrationHistoryDto Data)
    {
        public string CreatedAt => Data.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");

        public string SourceIdentity => Data.SourceIdentity;

        public string SourceCompany => Data.SourceCompany;

        public long ReceivedRows => Data.ReceivedRows;

        public string State => Data.State == "Archived" ? "Preparado" : Data.State;

        public string ConversionState => Data.ConversionState switch
        {
            "Applied" => "Aplicada",
            "PartiallyReverted" => "Parcialmente revertida",
            "Reverted" => "Revertida",
            "" or null => "Não aplicada",
            _ => Data.ConversionState
        };

        public string JobState => ProcessingState(Data.JobState ?? "");
    }

    /// <summary>
    /// Count gives the number of messages and orders the warning groups.
    /// </summary>
    private sealed record WarningGroup(string Table, string Reason, string[] Messages)
    {
        public int Count => Messages.Length;
    }
}
