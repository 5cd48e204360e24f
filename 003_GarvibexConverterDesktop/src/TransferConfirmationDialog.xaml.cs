/*
 * Shows a transfer's source, destination, environment and record count for the user to confirm,
 * following the app theme.
 */
using System.Windows;

namespace Garvibex.Converter.Desktop;

public partial class TransferConfirmationDialog : Window
{
    public TransferConfirmationDialog(string source, string destination, string environment, long count,
        string sourceSystem = "Garvibex Desk")
    {
        InitializeComponent();
        ThemePalette.Track(this);
        SourceLabel.Text = source + " — " + sourceSystem;
        DestinationLabel.Text = destination;
        EnvironmentLabel.Text = environment;
        CountLabel.Text = $"{count:N0} registros";
    }

    /// <summary>
    /// Setting DialogResult closes a window opened with ShowDialog, which then returns true.
    /// </summary>
    private void ConfirmClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
