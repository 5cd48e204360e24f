/*
 * Keeps the user informed about long-running work while the main window is hidden or minimized,
 * through a tray icon with a context menu, a progress bar drawn onto the window icon, a compact
 * always-on-top panel and balloon notifications. StartBackgroundActivity opens an operation,
 * UpdateBackgroundProgress and UpdateBackgroundJob feed it, and CompleteBackgroundActivity closes
 * it. They share backgroundOperation, backgroundTerminal and operationNotified, so that each
 * opened operation is announced at most once. The same code also stores user preferences and shows
 * processing failures. It loads job details for a history row, using a generation counter to
 * discard stale answers, and allows rollback only after a confirmed application. It also validates
 * the source path and runs the self-update, which hands off to a separate updater process.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using Garvibex.Converter.Core.Api;
using Garvibex.Converter.Core.Contracts;
using Garvibex.Converter.Core.Networking;
using Garvibex.Converter.Core.Preferences;
using Garvibex.Converter.Core.Sources;
using Garvibex.Converter.Core.Transfer;
using Garvibex.Converter.Core.Updates;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using WinFormsApplication = System.Windows.Forms.Application;
using System.Windows.Shell;
using System.Windows.Threading;
using WinFormsContextMenu = System.Windows.Forms.ContextMenuStrip;
using WinFormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using WinFormsTooltipIcon = System.Windows.Forms.ToolTipIcon;

namespace Garvibex.Converter.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Tray icon, null until InitializeBackgroundNotifications runs and again after
    /// DisposeBackgroundNotifications, so every user of it checks for null first.
    /// </summary>
    private WinFormsNotifyIcon? notificationIcon;
    /// <summary>
    /// Disabled menu entry used only as a status line; its text mirrors the latest progress status
    /// or completion title.
    /// </summary>
    private System.Windows.Forms.ToolStripMenuItem? trayStatus;
    /// <summary>
    /// Stays disabled until SaveAutomaticReport has written a report file and set lastResultFile.
    /// </summary>
    private System.Windows.Forms.ToolStripMenuItem? trayReport;
    /// <summary>
    /// Label of the operation currently shown as running; null when none is open, and
    /// CompleteBackgroundActivity ignores calls while it is null.
    /// </summary>
    private string? backgroundOperation;
    private string? lastResultFile;
    /// <summary>
    /// Set when an operation ends with any outcome; cleared again by StartBackgroundActivity.
    /// </summary>
    private bool backgroundTerminal;
    /// <summary>
    /// True only when the last operation ended neither failed nor paused; UpdateCompactProgress
    /// then forces both bars to 100.
    /// </summary>
    private bool backgroundSucceeded;
    /// <summary>
    /// Guards CompleteBackgroundActivity so the first completion of an operation wins and later
    /// ones are ignored.
    /// </summary>
    private bool operationNotified;
    /// <summary>
    /// Compact panel window; reset to null by its Closed handler so ShowCompactProgress builds a
    /// new one next time, while Hide keeps it for reuse.
    /// </summary>
    private Window? compactWindow;
    /// <summary>
    /// These compact-panel controls stay null until ShowCompactProgress builds them;
    /// UpdateCompactProgress returns early while compactWindow is null, so they are never read
    /// before that.
    /// </summary>
    private TextBlock compactState = null!;
    private TextBlock compactTable = null!;
    private TextBlock compactTime = null!;
    private TextBlock compactOverall = null!;
    private ProgressBar compactTableBar = null!;
    private ProgressBar compactOverallBar = null!;
    /// <summary>
    /// Cancellation source of the history-details load in flight; null when none runs or after it
    /// finishes.
    /// </summary>
    private CancellationTokenSource? historyDetailsCancellation;
    /// <summary>
    /// Incremented by CancelHistoryDetails; a load compares the value it captured at start with
    /// this one to know it has been superseded.
    /// </summary>
    private int historyDetailsGeneration;
    /// <summary>
    /// Session whose last known conversion state permits rollback; CanRollback compares it with the
    /// session in SessionBox.
    /// </summary>
    private Guid? appliedSession;
    /// <summary>
    /// Job behind the failure panel, used to add the import and job ids to copied text; null for
    /// failures not tied to a job.
    /// </summary>
    private MigrationJobDto? failureJob;
    /// <summary>
    /// Original window icon, captured on first use so overlays are always drawn on it and it can be
    /// restored.
    /// </summary>
    private System.Windows.Media.ImageSource? taskbarBaseIcon;
    /// <summary>
    /// Percent and state of the last drawn overlay; a repeat of the same pair skips the redraw.
    /// </summary>
    private (int Percent, TaskbarItemProgressState State)? taskbarIconState;
    /// <summary>
    /// True while CheckUpdate runs; Run and the advanced-mode toggle refuse to start while it is
    /// set.
    /// </summary>
    private bool updating;
    private CancellationTokenSource? updateCancellation;
    /// <summary>
    /// Ids of jobs seen as Running or Queued; only these produce a completion notification, and
    /// each id is removed when its terminal state is handled.
    /// </summary>
    private readonly HashSet<Guid> observedJobs = [];
    /// <summary>
    /// Replaced in the constructor by the versioned window title; progress titles are written in
    /// front of it.
    /// </summary>
    private string backgroundBaseTitle = "Conversor Garvibex Web";
    /// <summary>
    /// Last completion title and message, shown by the compact panel after the operation has ended.
    /// </summary>
    private string lastNotificationTitle = "";
    private string lastNotificationMessage = "";
    private UserPreferences preferences = new();
    /// <summary>
    /// Task of the latest history-details load; starts as an already completed task.
    /// </summary>
    private Task historyDetailsLoad = Task.CompletedTask;

    /// <summary>
    /// Idempotent: a second call returns at once, so the tray icon and its menu are built only
    /// once.
    /// </summary>
    private void InitializeBackgroundNotifications()
    {
        if (notificationIcon is not null)
        {
            return;
        }

        // Menu handlers run their work through Dispatcher.Invoke so that the window and its
        // controls are touched on the window's dispatcher.
        var menu = new WinFormsContextMenu();
        trayStatus = new System.Windows.Forms.ToolStripMenuItem("Aguardando operação") { Enabled = false };
        menu.Items.Add(trayStatus!);
        menu.Items.Add("Abrir conversor", null, (_, _) => Dispatcher.Invoke(RestoreConverter));
        menu.Items.Add("Modo compacto", null, (_, _) => Dispatcher.Invoke(ShowCompactProgress));
        menu.Items.Add("Ver resultado", null, (_, _) => Dispatcher.Invoke(() =>
        {
            RestoreConverter();
            // Jumps to the third step only when the conversion tab is enabled, which happens after
            // a preparation or a history load.
            if (ConversionTab.IsEnabled)
            {
                Steps.SelectedIndex = 2;
            }
        }));
        trayReport = new System.Windows.Forms.ToolStripMenuItem("Abrir pasta do último relatório") { Enabled = false };
        trayReport.Click += (_, _) => Dispatcher.Invoke(() =>
        {
            if (lastResultFile is not null)
            {
                // The "/select," argument makes Explorer open the containing folder with the
                // report file highlighted.
                Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true, ArgumentList = { "/select," + lastResultFile } });
            }
        });
        menu.Items.Add(trayReport);
        menu.Items.Add("Verificar atualização",null,async(_, _)=>await CheckUpdate(true));
        menu.Items.Add("Testar notificação", null, (_, _) => ShowTestNotification());
        menu.Items.Add("Fechar conversor", null, (_, _) => Dispatcher.Invoke(Close));

        notificationIcon = new WinFormsNotifyIcon
        {
            Text = "Conversor Garvibex Web",
            ContextMenuStrip = menu
        };

        // The stream and the Icon read from the embedded resource are disposed when the method
        // returns, so the tray keeps a clone, which DisposeBackgroundNotifications disposes later.
        using var iconStream = Application.GetResourceStream(new Uri("/Garvibex.Converter.Desktop;component/Assets/garvibex.ico", UriKind.Relative))!.Stream;
        using var icon = new Icon(iconStream);
        notificationIcon.Icon = (Icon)icon.Clone();
        // Only a left click restores the window; a right click is left to the context menu.
        notificationIcon.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                Dispatcher.Invoke(RestoreConverter);
            }
        };
        // Clicking a balloon behaves like the "view result" menu entry.
        notificationIcon.BalloonTipClicked += (_, _) => Dispatcher.Invoke(() =>
        {
            RestoreConverter();
            if (ConversionTab.IsEnabled)
            {
                Steps.SelectedIndex = 2;
            }
        });
        // Made visible only after the icon, menu and handlers are all set up.
        notificationIcon.Visible = true;
    }

    /// <summary>
    /// Show covers a hidden window and the state change covers a minimized one; Activate and Focus
    /// then bring it to the foreground.
    /// </summary>
    private void RestoreConverter()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        Focus();
    }

    /// <summary>
    /// Starts a new operation: stale history details and an old failure panel are cleared, and the
    /// flags are reset so the coming completion can notify again. Progress shows as indeterminate,
    /// with the name as its status.
    /// </summary>
    private void StartBackgroundActivity(string name)
    {
        CancelHistoryDetails();
        ClearProcessingFailure();
        backgroundOperation = name;
        backgroundTerminal = false;
        backgroundSucceeded = false;
        operationNotified = false;
        UpdateBackgroundProgress(name, 0, indeterminate: true);
    }

    /// <summary>
    /// Expects percent between 0 and 100, while the taskbar wants 0 to 1. For example, percent 42.5
    /// gives a ProgressValue of 0.425 and the status "42.5% — CLIENTES", which then appears in the
    /// taskbar description, the title, the compact panel and the tray.
    /// </summary>
    private void UpdateBackgroundProgress(string table, double percent, bool indeterminate = false)
    {
        TaskbarItemInfo ??= new();
        TaskbarItemInfo.ProgressState = indeterminate ? TaskbarItemProgressState.Indeterminate : TaskbarItemProgressState.Normal;
        TaskbarItemInfo.ProgressValue = Math.Clamp(percent / 100, 0, 1);
        UpdateTaskbarProgressIcon();
        var status = indeterminate ? table : $"{percent:F1}% — {table}";
        TaskbarItemInfo.Description = status;
        Title = $"{status} — {backgroundBaseTitle}";
        UpdateCompactProgress();
        if (trayStatus is not null)
        {
            trayStatus.Text = status;
        }

        if (notificationIcon is not null)
        {
            var text = ("Garvibex • " + status);
            // Tray tooltip text is cut to at most 63 characters, a length that NotifyIcon.Text
            // accepts.
            notificationIcon.Text = text[..Math.Min(63, text.Length)];
        }
    }

    /// <summary>
    /// Ends the open operation once. The outcome picks the taskbar state: failed gives Error,
    /// paused gives Paused, and otherwise it is Normal with a full bar. A balloon for 10 seconds
    /// appears only when notifications are enabled in the preferences. Without an open operation,
    /// or after a completion already ran, the call does nothing.
    /// </summary>
    private void CompleteBackgroundActivity(string title, string message, bool failed = false, bool paused = false)
    {
        if (backgroundOperation is null || operationNotified)
        {
            return;
        }

        operationNotified = true;
        backgroundTerminal = true;
        backgroundSucceeded = !failed && !paused;
        backgroundOperation = null;
        TaskbarItemInfo ??= new();
        TaskbarItemInfo.ProgressState = failed
            ? TaskbarItemProgressState.Error
            : paused ? TaskbarItemProgressState.Paused : TaskbarItemProgressState.Normal;
        if (!failed && !paused)
        {
            TaskbarItemInfo.ProgressValue = 1;
        }
        UpdateTaskbarProgressIcon();
        TaskbarItemInfo.Description = title;
        Title = $"{title} — {backgroundBaseTitle}";
        lastNotificationTitle = title;
        lastNotificationMessage = message;
        UpdateCompactProgress();
        if (trayStatus is not null)
        {
            trayStatus.Text = title;
        }

        if (notificationIcon is not null)
        {
            var text = "Garvibex • " + title;
            notificationIcon.Text = text[..Math.Min(63, text.Length)];
            if (preferences.NotificationsEnabled)
            {
                notificationIcon.ShowBalloonTip(10_000, title, message, failed
                    ? WinFormsTooltipIcon.Error
                    : paused ? WinFormsTooltipIcon.Warning : WinFormsTooltipIcon.Info);
            }
        }
    }

    /// <summary>
    /// Maps a backend operation code to the label shown while it runs; unknown codes get a generic
    /// label.
    /// </summary>
    private static string OperationName(string operation) => operation switch
    {
        "preview" => "Simulando conversão",
        "apply" => "Aplicando cadastros",
        "rollback-preview" => "Conferindo reversão",
        "rollback" => "Revertendo cadastros",
        _ => "Processando importação"
    };

    /// <summary>
    /// Running or Queued jobs are remembered and open an activity if none is running. Percent is
    /// capped at 99.9 so 100 appears only on completion. For example, 250 of 1000 gives 25.0, and
    /// 1000 of 1000 while still running gives 99.9. Without a positive total, progress is
    /// indeterminate. Terminal states notify only for jobs first seen running here.
    /// </summary>
    private void UpdateBackgroundJob(MigrationJobDto job)
    {
        if (job.State is "Running" or "Queued")
        {
            observedJobs.Add(job.Id);
            if (backgroundOperation is null)
            {
                StartBackgroundActivity(OperationName(job.Operation));
            }

            var details = job.Details;
            UpdateBackgroundProgress(
                details?.Table ?? OperationName(job.Operation),
                details is { Total: > 0 } ? Math.Min(99.9, 100.0 * details.Processed / details.Total) : 0,
                details is not { Total: > 0 });
            return;
        }

        // Remove both checks membership and forgets the id, so a repeated terminal update for the
        // same job is ignored.
        if (!observedJobs.Remove(job.Id))
        {
            return;
        }

        if (job.State == "Completed")
        {
            CompleteBackgroundActivity(
                job.Operation == "preview" ? "Simulação concluída" : job.Operation == "apply" ? "Conversão concluída" : "Processamento concluído",
                "Abra o conversor para consultar o resultado e as pendências.");
        }
        else if (job.State == "Failed")
        {
            CompleteBackgroundActivity(
                "Falha no processamento",
                "Veja a operação e o motivo no aviso de erro, no topo do conversor.",
                failed: true);
        }
        else if (job.State == "Cancelled")
        {
            CompleteBackgroundActivity("Processamento cancelado", "O backend confirmou o cancelamento. Consulte o histórico antes de retomar.", paused: true);
        }
    }

    /// <summary>
    /// Writes the report to relatorios\{session}-{kind}.json under the data folder, so a later
    /// report of the same session and kind replaces the earlier one. Writing goes to a .tmp file
    /// first and is then moved over the target, so a failed write leaves the previous report
    /// intact. IO and permission errors only add a hint to the status text.
    /// </summary>
    private void SaveAutomaticReport<T>(T report, Guid sessionId, string kind)
    {
        try
        {
            var directory = Path.Combine(data, "relatorios");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, $"{sessionId}-{kind}.json");
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(report, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }));
            File.Move(temporary, path, overwrite: true);
            lastResultFile = path;
            if (trayReport is not null)
            {
                trayReport.Enabled = true;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            StatusLabel.Text += " O relatório automático não pôde ser salvo. Use Exportar relatório completo para escolher outra pasta.";
        }
    }

    /// <summary>
    /// Reuses an existing panel (shown again even if hidden); otherwise builds it in code. It uses
    /// two labelled progress bars, a time line and buttons to restore the main window or hide the
    /// panel.
    /// </summary>
    private void ShowCompactProgress()
    {
        if (compactWindow is not null)
        {
            compactWindow.Show();
            compactWindow.Activate();
            return;
        }

        var panel = new StackPanel { Margin = new Thickness(14) };
        compactState = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(compactState);
        compactTable = new TextBlock { Margin = new Thickness(0, 12, 0, 4), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(compactTable);
        compactTableBar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 7 };
        panel.Children.Add(compactTableBar);
        compactOverall = new TextBlock { Margin = new Thickness(0, 12, 0, 4), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(compactOverall);
        compactOverallBar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 7 };
        panel.Children.Add(compactOverallBar);
        compactTime = new TextBlock { Margin = new Thickness(0, 7, 0, 8), TextWrapping = TextWrapping.Wrap, FontSize = 11 };
        panel.Children.Add(compactTime);
        var actions = new WrapPanel();
        var showMainWindow = new Button { Content = "Abrir conversor", Padding = new Thickness(8, 4, 8, 4) };
        showMainWindow.Click += (_, _) => RestoreConverter();
        actions.Children.Add(showMainWindow);
        var hideOverlay = new Button { Content = "Ocultar painel", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 4, 8, 4) };
        hideOverlay.Click += (_, _) => compactWindow?.Hide();
        actions.Children.Add(hideOverlay);
        panel.Children.Add(actions);

        compactWindow = new Window
        {
            Title = "Conversor Garvibex Web • Acompanhamento",
            Content = panel,
            Width = 370,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow,
            ShowInTaskbar = false,
            Topmost = true,
            Icon = Icon
        };
        // SetResourceReference resolves the brushes by key dynamically, so the panel follows
        // palette resource changes.
        ThemePalette.Track(compactWindow);
        compactWindow.SetResourceReference(BackgroundProperty, "ThemeBrushF6F7FB");
        compactWindow.SetResourceReference(ForegroundProperty, "ThemeBrush253147");
        // Places the panel near the bottom-right of the work area; Math.Max keeps it from going
        // past the left or top edge when the work area is small.
        var work = SystemParameters.WorkArea;
        compactWindow.Left = Math.Max(work.Left, work.Right - 390);
        compactWindow.Top = Math.Max(work.Top, work.Bottom - 290);
        compactWindow.Closed += (_, _) => compactWindow = null;
        UpdateCompactProgress();
        compactWindow.Show();
    }

    /// <summary>
    /// Copies the main window's progress controls into the panel. After an operation ends it shows
    /// the last notification title and message instead, and a successful end forces both bars to
    /// 100.
    /// </summary>
    private void UpdateCompactProgress()
    {
        if (compactWindow is null) return;
        compactState.Text = backgroundTerminal ? lastNotificationTitle : backgroundOperation ?? "Aguardando operação";
        var completed = backgroundTerminal && backgroundSucceeded;
        compactTable.Text = JobProgressTable.Text;
        compactTableBar.Value = completed ? 100 : TableProgress.Value;
        compactOverall.Text = $"Progresso geral • {(completed ? "100%" : JobProgressPercent.Text)}";
        compactOverallBar.Value = completed ? 100 : Busy.Value;
        // The overall bar is indeterminate exactly when the taskbar progress is.
        compactOverallBar.IsIndeterminate = TaskbarItemInfo?.ProgressState == TaskbarItemProgressState.Indeterminate;
        compactTime.Text = backgroundTerminal ? lastNotificationMessage : OverallTimeLabel.Text;
    }

    /// <summary>
    /// Hides the icon before disposing it, and disposes the menu and the cloned icon too; the
    /// compact panel is closed first.
    /// </summary>
    private void DisposeBackgroundNotifications()
    {
        compactWindow?.Close();
        if (notificationIcon is null)
        {
            return;
        }

        notificationIcon.Visible = false;
        notificationIcon.ContextMenuStrip?.Dispose();
        notificationIcon.Icon?.Dispose();
        notificationIcon.Dispose();
        notificationIcon = null;
    }

    /// <summary>
    /// Technical details are shown only for SecureConnectionException; null or any other error
    /// collapses the expander.
    /// </summary>
    private void ShowConnectionFailureDetails(Exception? error)
    {
        LoginConnectionDetails.IsExpanded = false;
        LoginConnectionDetailsText.Text = error is SecureConnectionException connection ? connection.TechnicalDetails : "";
        LoginConnectionDetails.Visibility = string.IsNullOrEmpty(LoginConnectionDetailsText.Text)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void ApplyTitleBarTheme() => ThemePalette.ApplyTitleBar(this);

    /// <summary>
    /// A new store is created on each access, always pointing at preferences.json in the data
    /// folder.
    /// </summary>
    private UserPreferencesStore PreferencesStore => new(Path.Combine(data, "preferences.json"));

    private void InitializePreferences()
    {
        preferences = PreferencesStore.Load();
        ApplyPreferences();
    }

    /// <summary>
    /// Synchronises the menu check marks with the preferences, then applies the theme and the
    /// matching title bar.
    /// </summary>
    private void ApplyPreferences()
    {
        NotificationsMenuItem.IsChecked = preferences.NotificationsEnabled;
        LightThemeMenuItem.IsChecked = preferences.Theme is "Light";
        DarkThemeMenuItem.IsChecked = preferences.Theme is "Dark";
        ThemePalette.Apply(preferences.Theme);
        ApplyTitleBarTheme();
    }

    /// <summary>
    /// Applies first, so the change takes effect for this session even when saving fails with an IO
    /// or permission error.
    /// </summary>
    private void SavePreferences()
    {
        ApplyPreferences();
        try
        {
            PreferencesStore.Save(preferences);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            StatusLabel.Text = "A preferência foi aplicada nesta sessão, mas não foi possível salvá-la para a próxima abertura.";
        }
    }

    private void NotificationsPreferenceClick(object sender, RoutedEventArgs e)
    {
        // The menu item has already toggled its own check mark; the record copy takes that value.
        preferences = preferences with { NotificationsEnabled = NotificationsMenuItem.IsChecked };
        SavePreferences();
    }

    private void LightThemeClick(object sender, RoutedEventArgs e) => SelectTheme("Light");

    private void DarkThemeClick(object sender, RoutedEventArgs e) => SelectTheme("Dark");

    private void SelectTheme(string theme)
    {
        preferences = preferences with { Theme = theme };
        SavePreferences();
    }

    /// <summary>
    /// Follows the same preference as real notifications; when they are off, only the status text
    /// explains why nothing appears.
    /// </summary>
    private void ShowTestNotification()
    {
        if (!preferences.NotificationsEnabled)
        {
            StatusLabel.Text = "As notificações do Windows estão desativadas em Configurações.";
            return;
        }

        notificationIcon?.ShowBalloonTip(
            10_000,
            "Conversor Garvibex Web",
            "Você receberá um aviso ao concluir, falhar ou cancelar um processamento.",
            WinFormsTooltipIcon.Info);
    }

    /// <summary>
    /// Maps backend job states to labels; unknown states are shown as received.
    /// </summary>
    private static string ProcessingState(string state) => state switch
    {
        "Failed" => "Falhou",
        "Completed" => "Concluído",
        "Running" => "Em andamento",
        "Queued" => "Na fila",
        "Cancelled" => "Cancelado",
        _ => state
    };

    /// <summary>
    /// Maps operation codes to nouns for the failure title and session hint; unknown codes get a
    /// generic noun.
    /// </summary>
    private static string ProcessingOperation(string operation) => operation switch
    {
        "preview" => "Simulação",
        "apply" => "Aplicação dos cadastros",
        "rollback-preview" => "Conferência de reversão",
        "rollback" => "Reversão",
        _ => "Processamento"
    };

    /// <summary>
    /// Marks any running details load as outdated and cancels it; callers use this before any
    /// action that changes the selection or starts work.
    /// </summary>
    private void CancelHistoryDetails()
    {
        historyDetailsGeneration++;
        historyDetailsCancellation?.Cancel();
        historyDetailsCancellation = null;
    }

    /// <summary>
    /// Does nothing without a job id or a signed-in client. After the backend answers, the result
    /// is used only if nothing changed meanwhile, and a job belonging to another import is an
    /// error. Cancellation of its own token is silent. Other errors show only while still current.
    /// The field is cleared only if no newer load has replaced it.
    /// </summary>
    private async Task LoadHistoryDetails(MigrationHistoryDto selected)
    {
        if (selected.JobId is not { } id || api is not { } selectedApi)
        {
            return;
        }

        // Generation captured before awaiting, compared again after the call returns.
        var generation = historyDetailsGeneration;
        using var cancellation = new CancellationTokenSource();
        try
        {
            historyDetailsCancellation = cancellation;
            var ct = cancellation.Token;
            var job = await selectedApi.Job(id, ct);
            if (!IsCurrentHistoryDetails(generation, selectedApi, id, selected))
            {
                return;
            }

            if (job.SessionId != selected.Id)
            {
                throw new InvalidDataException("O processamento retornado pertence a outra importação.");
            }

            SessionHint.Text = $"Último processamento: {ProcessingOperation(job.Operation)} — {ProcessingState(job.State)}.";
            if (job.State == "Failed")
            {
                ShowProcessingFailure(job);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            if (IsCurrentHistoryDetails(generation, selectedApi, id, selected))
            {
                ShowOperationFailure("Não foi possível consultar o processamento", error.Message);
            }
        }
        finally
        {
            if (historyDetailsCancellation == cancellation)
            {
                historyDetailsCancellation = null;
            }
        }

        // Current means: not cancelled, no newer generation, the same client, the same selected
        // job, and SessionBox still shows the import that was clicked.
        bool IsCurrentHistoryDetails(int generation, ConverterApi selectedApi, Guid id, MigrationHistoryDto selected) =>
            !cancellation.IsCancellationRequested &&
            generation == historyDetailsGeneration &&
            api == selectedApi &&
            jobId == id &&
            SessionBox.Text == selected.Id.ToString();
    }

    /// <summary>
    /// The panel can be null while the XAML is still loading, since handlers wired in markup may
    /// call this before the named controls are assigned.
    /// </summary>
    private void ClearProcessingFailure()
    {
        failureJob = null;
        if (ProcessingFailurePanel is null)
        {
            return;
        }

        ProcessingFailurePanel.Visibility = Visibility.Collapsed;
        ProcessingFailureTitle.Text = "";
        ProcessingFailureHint.Text = "";
        ProcessingFailureMessage.Clear();
    }

    /// <summary>
    /// Generic failure text; failureJob is cleared so copied details contain no job ids.
    /// </summary>
    private void ShowOperationFailure(string title, string message)
    {
        failureJob = null;
        ProcessingFailureTitle.Text = title;
        ProcessingFailureMessage.Text = message;
        ProcessingFailureHint.Text = "Copie os detalhes para consultar o suporte. Confira o motivo antes de tentar novamente.";
        ProcessingFailurePanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Ignores jobs that did not fail. A rollback that failed with an error text containing the
    /// phrase for a not-yet-applied import (compared ignoring case) gets a hint that points to
    /// simulation instead.
    /// </summary>
    private void ShowProcessingFailure(MigrationJobDto job)
    {
        if (job.State != "Failed")
        {
            return;
        }

        failureJob = job;
        ProcessingFailureTitle.Text = $"{ProcessingOperation(job.Operation)} — Falhou";
        ProcessingFailureMessage.Text = string.IsNullOrWhiteSpace(job.Error)
            ? "O servidor não informou o motivo desta falha. Copie os detalhes para consultar o suporte."
            : job.Error;
        ProcessingFailureHint.Text = job.Operation.StartsWith("rollback", StringComparison.Ordinal) &&
            job.Error?.Contains("ainda não foi aplicada", StringComparison.OrdinalIgnoreCase) == true
            ? "Esta falha é da reversão: a importação ainda não foi aplicada. Para conferir os dados, use Simular conversão. A reversão fica disponível depois da aplicação."
            : "Este é o motivo informado pelo servidor para esta operação. Confira os detalhes antes de retomar.";
        ProcessingFailurePanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Title and message, plus the import and job ids when the failure came from a job.
    /// </summary>
    private string ProcessingFailureText() =>
        $"{ProcessingFailureTitle.Text}{Environment.NewLine}{ProcessingFailureMessage.Text}" +
        (failureJob is null ? "" : $"{Environment.NewLine}Importação: {failureJob.SessionId}{Environment.NewLine}Processamento: {failureJob.Id}");

    private void CopyProcessingFailureClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The clipboard can raise ExternalException when another process holds it open.
            System.Windows.Clipboard.SetText(ProcessingFailureText());
            StatusLabel.Text = "Detalhes do erro copiados.";
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            StatusLabel.Text = "Não foi possível copiar agora. Selecione o texto do erro e copie novamente.";
        }
    }

    /// <summary>
    /// Only the Applied and PartiallyReverted states keep rollback available; any other state
    /// clears it.
    /// </summary>
    private void UpdateAppliedState(Guid sessionId, string state)
    {
        appliedSession = state is "Applied" or "PartiallyReverted" ? sessionId : null;
        UpdateRollbackAvailability();
    }

    /// <summary>
    /// True only when SessionBox holds a valid GUID equal to appliedSession; text that is empty or
    /// not a GUID gives false.
    /// </summary>
    private bool CanRollback() => Guid.TryParse(SessionBox.Text, out var id) && appliedSession == id;

    /// <summary>
    /// Both buttons can be null while the XAML loads; otherwise both share one enabled state and
    /// one tooltip.
    /// </summary>
    private void UpdateRollbackAvailability()
    {
        if (RollbackPreviewButton is null || RollbackButton is null)
        {
            return;
        }

        RollbackPreviewButton.IsEnabled = RollbackButton.IsEnabled = CanRollback();
        var hint = CanRollback()
            ? "Confere os registros criados por esta aplicação."
            : "A reversão fica disponível depois de aplicar os cadastros desta importação.";
        RollbackPreviewButton.ToolTip = RollbackButton.ToolTip = hint;
    }

    /// <summary>
    /// Shows an explanation in the failure panel and returns false when rollback is not allowed for
    /// the selected import.
    /// </summary>
    private bool CheckRollbackAvailable()
    {
        if (CanRollback())
        {
            return true;
        }

        ShowOperationFailure(
            "Reversão indisponível",
            "A importação selecionada precisa ter uma aplicação confirmada antes de conferir ou executar a reversão. Para conferir os dados sem gravar, use Simular conversão.");
        return false;
    }

    /// <summary>
    /// BackupPath.Validate receives whether the second source system is selected and returns the
    /// path to use, which is written back to the box. Only InvalidOperationException becomes an
    /// inline alert with focus on the box; the out value is then empty.
    /// </summary>
    private bool TryValidateSourcePath(out string path)
    {
        try
        {
            path = BackupPath.Validate(DatabaseBox.Text, SourceSystemBox.SelectedIndex == 1);
            DatabaseBox.Text = path;
            SourcePathAlert.Visibility = Visibility.Collapsed;
            return true;
        }
        catch (InvalidOperationException error)
        {
            path = "";
            SourcePathError.Text = error.Message;
            SourcePathAlert.Visibility = Visibility.Visible;
            DatabaseBox.Focus();
            return false;
        }
    }

    /// <summary>
    /// Any edit hides a previous validation alert; null during XAML load.
    /// </summary>
    private void SourcePathChanged(object sender, TextChangedEventArgs e)
    {
        if (SourcePathAlert is not null)
        {
            SourcePathAlert.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Draws a 64-pixel icon: the base icon at the top and a bar underneath, filled in a colour
    /// chosen by state. For example, ProgressValue 0.42 gives percent 42 and a fill width of 25.2
    /// out of 60. Indeterminate uses a fixed 20-pixel segment. State None restores the base icon.
    /// </summary>
    private void UpdateTaskbarProgressIcon()
    {
        taskbarBaseIcon ??= Icon;
        var state = TaskbarItemInfo?.ProgressState ?? TaskbarItemProgressState.None;
        if (state == TaskbarItemProgressState.None)
        {
            if (taskbarIconState is not null && taskbarBaseIcon is not null)
            {
                Icon = taskbarBaseIcon;
            }

            taskbarIconState = null;
            return;
        }

        var percent = (int)Math.Clamp(Math.Round((TaskbarItemInfo?.ProgressValue ?? 0) * 100), 0, 100);
        // Skips the redraw when nothing visible changed or there is no base icon to draw on.
        if (taskbarBaseIcon is null || taskbarIconState == (percent, state))
        {
            return;
        }

        var visual = new System.Windows.Media.DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            drawing.DrawImage(taskbarBaseIcon, new Rect(4, 0, 56, 52));
            drawing.DrawRoundedRectangle(
                System.Windows.Media.Brushes.Black,
                new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 1),
                new Rect(1, 54, 62, 9),
                3,
                3);
            var fill = state switch
            {
                TaskbarItemProgressState.Error => System.Windows.Media.Brushes.OrangeRed,
                TaskbarItemProgressState.Paused => System.Windows.Media.Brushes.Gold,
                TaskbarItemProgressState.Indeterminate => System.Windows.Media.Brushes.DeepSkyBlue,
                _ => System.Windows.Media.Brushes.LimeGreen
            };
            var width = state == TaskbarItemProgressState.Indeterminate ? 20 : 60.0 * percent / 100;
            if (width > 0)
            {
                drawing.DrawRectangle(fill, null, new Rect(2, 55, width, 7));
            }
        }

        // Rendering at 96 DPI makes drawing units equal to pixels in the 64x64 bitmap, and Freeze
        // makes it immutable before it becomes the window icon.
        var bitmap = new RenderTargetBitmap(64, 64, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        taskbarIconState = (percent, state);
        Icon = bitmap;
    }

    private async void CheckUpdateClick(object sender,RoutedEventArgs e) => await CheckUpdate(true);

    /// <summary>
    /// Shows the update overlay and disables login, workspace and menu while an update runs. The
    /// taskbar goes indeterminate, or back to None, which restores the plain icon.
    /// </summary>
    private void SetUpdateBusy(bool busy)
    {
        TaskbarItemInfo ??= new();
        UpdateOverlay.Visibility=busy?Visibility.Visible:Visibility.Collapsed;
        LoginView.IsEnabled=WorkspaceView.IsEnabled=MainMenu.IsEnabled=!busy;
        if (TaskbarItemInfo is not null) TaskbarItemInfo.ProgressState=busy?TaskbarItemProgressState.Indeterminate:TaskbarItemProgressState.None;
        if (TaskbarItemInfo is not null) TaskbarItemInfo.ProgressValue=0;
        UpdateTaskbarProgressIcon();
    }

    /// <summary>
    /// Reports can still arrive after the update has ended, so they are dropped once updating is
    /// false. Sizes use 1,000,000 bytes per MB. For example, 30,000,000 of 120,000,000 gives 25%
    /// with 30.0 of 120.0 MB; without a known total only the downloaded amount is shown.
    /// </summary>
    private void ShowUpdateProgress(UpdateDownloadProgress progress)
    {
        if (!updating) return;
        UpdateProgressBar.IsIndeterminate=progress.Verifying || progress.TotalBytes is null;
        UpdateProgressBar.Value=progress.TotalBytes is { } total && total>0 ? Math.Clamp(100.0*progress.DownloadedBytes/total,0,100) : 0;
        UpdateDescription.Text=progress.Verifying?"Verificando a integridade do pacote…":"Baixando a atualização…";
        if (TaskbarItemInfo is not null)
        {
            TaskbarItemInfo.ProgressState=UpdateProgressBar.IsIndeterminate?TaskbarItemProgressState.Indeterminate:TaskbarItemProgressState.Normal;
            TaskbarItemInfo.ProgressValue=UpdateProgressBar.Value/100;
            UpdateTaskbarProgressIcon();
        }
        var downloaded=$"{progress.DownloadedBytes/1000000.0:N1} MB";
        UpdateAmount.Text=progress.TotalBytes is {} totalBytes && totalBytes>0?$"{UpdateProgressBar.Value:N0}% • {downloaded} de {totalBytes/1000000.0:N1} MB":downloaded+" baixados";
    }

    /// <summary>
    /// Refuses while an action runs or a source is open, explaining this only for manual checks,
    /// and never runs twice at once. The whole attempt has 30 minutes and the manifest check 20
    /// seconds of that. A failure marker for the same package hash stops it. Success starts the
    /// updater and closes the window.
    /// </summary>
    private async Task CheckUpdate(bool manual = false)
    {
        if (working || source is not null) { if(manual) StatusLabel.Text="Conclua a operação e feche a origem antes de atualizar o conversor."; return; }
        if (updating) return;
        updating=true;
        ShowConnectionFailureDetails(null);
        using var attempt=new CancellationTokenSource(TimeSpan.FromMinutes(30));
        try
        {
            updateCancellation=attempt;
            UpdateHeading.Text="Verificando atualizações";
            UpdateDescription.Text="Aguarde um instante.";
            UpdateAmount.Text="";
            UpdateProgressBar.IsIndeterminate=true;
            SetUpdateBusy(true);
            using var http=ConverterHttpClient.Create(TimeSpan.FromMinutes(10));
            var client=new UpdateClient(http);
            using var checkTimeout=CancellationTokenSource.CreateLinkedTokenSource(attempt.Token);
            checkTimeout.CancelAfter(TimeSpan.FromSeconds(20));
            var endpoint=Endpoint();
            // The running version is sent with three parts (major.minor.build); a null manifest
            // means no newer package for this endpoint.
            var manifest=await client.Check(endpoint,typeof(MainWindow).Assembly.GetName().Version!.ToString(3),checkTimeout.Token);
            if(manifest is null)
            {
                if(manual) StatusLabel.Text="Você já está na versão mais recente disponível neste canal."; return;
            }
            if (File.Exists(Path.Combine(data, "updates", "failed-" + manifest.Sha256.ToUpperInvariant() + ".txt")))
            {
                throw new InvalidOperationException("Uma atualização falhou e a versão anterior foi restaurada. Aguardando um novo pacote.");
            }
            var updater=Path.Combine(AppContext.BaseDirectory,"updater","Garvibex.Converter.Updater.exe");
            if(!File.Exists(updater)) throw new InvalidOperationException("Há uma nova versão. Instale o pacote completo para habilitar a atualização automática.");
            UpdateHeading.Text="Atualizando para a versão "+manifest.Version;
            var progress=new Progress<UpdateDownloadProgress>(ShowUpdateProgress);
            var archive=await client.Download(endpoint,manifest,Path.Combine(data,"updates"),attempt.Token,progress);
            UpdateDescription.Text="Preparando a instalação e a reinicialização…";
            UpdateProgressBar.IsIndeterminate=true;
            // The updater folder is copied into a fresh worker folder and run from there rather
            // than from the application folder it receives as an argument.
            var worker=Path.Combine(data,"updates","worker-"+Guid.NewGuid());
            Directory.CreateDirectory(worker);
            foreach(var file in Directory.EnumerateFiles(Path.GetDirectoryName(updater)!)) File.Copy(file,Path.Combine(worker,Path.GetFileName(file)));
            var start=new ProcessStartInfo(Path.Combine(worker,Path.GetFileName(updater)))
            {UseShellExecute=false,CreateNoWindow=true};
            // Arguments in order: this process id, the application folder without a trailing
            // separator, the downloaded archive, its hash, and a health marker path under the
            // updates folder, the only root ConfirmHealth accepts.
            foreach(var argument in new[]{
                Environment.ProcessId.ToString(),AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar),
                archive,manifest.Sha256,Path.Combine(data,"updates","health-"+Guid.NewGuid())
            }) start.ArgumentList.Add(argument);
            Process.Start(start);
            Close();
        }
        catch(Exception ex)
        {
            // Cancellation covers both timeouts and a cancel from OnClosing and gets a retry
            // message; other errors are shown with their own message, and on the login screen also
            // with connection details.
            var message = ex is OperationCanceledException
                ? "Não foi possível concluir a atualização no tempo esperado. Tente novamente em Configurações > Verificar atualizações."
                : "Atualização indisponível: " + ex.Message;
            StatusLabel.Text = message;
            if(LoginView.Visibility==Visibility.Visible)
            {
                LoginError.Text = message;
                ShowConnectionFailureDetails(ex);
                LoginAlert.Visibility=Visibility.Visible;
            }
        }
        finally{updating=false;updateCancellation=null;SetUpdateBusy(false);}
    }
}
