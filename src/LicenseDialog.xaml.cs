/*
 * The licence dialog. It shows why it opened, takes a key and activates it for this machine
 * through LicenseValidator, labelled with the machine name. Only an activation whose status is
 * "active" is saved through LicenseStore and closes the dialog with true; a refusal, an error or
 * any other status stays on screen. Cancel closes it with false.
 */
using System.Windows;

namespace QuateFen;

public partial class LicenseDialog : Window
{
    /// <summary>
    /// <paramref name="current"/> is the stored licence, whose key fills the box; the note and the
    /// status line show only when given.
    /// </summary>
    public LicenseDialog(LicenseInfo? current, string? note = null, string? status = null)
    {
        InitializeComponent();
        KeyBox.Text = current?.Key ?? "";
        if (note is not null) { NoteText.Text = note; NoteText.Visibility = Visibility.Visible; }
        if (status is not null) { StatusText.Text = "License status: " + status; StatusText.Visibility = Visibility.Visible; }
        Loaded += (_, _) => KeyBox.Focus();
        // While an activation is out the dialog stays open, so its answer always has a window.
        Closing += (_, e) => e.Cancel = !ActivateBtn.IsEnabled;
    }

    /// <summary>
    /// The buttons are disabled while the request is out.
    /// </summary>
    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        if (key.Length == 0) { ShowError("Enter your license key."); return; }
        ErrorText.Visibility = Visibility.Collapsed;
        ActivateBtn.IsEnabled = CancelBtn.IsEnabled = false;
        var result = await new LicenseValidator().ActivateAsync(key, Environment.MachineName);
        ActivateBtn.IsEnabled = CancelBtn.IsEnabled = true;
        if (result.Success && result.Status == "active")
        {
            new LicenseStore().Save(new LicenseInfo(key, result.ActivationId ?? "", Environment.MachineName,
                DateTime.UtcNow, result.Status, result.Tier, result.Usage, result.Limit));
            DialogResult = true;
            return;
        }
        // A successful call can still carry a status other than active, e.g. an expired key.
        ShowError(result.Error ?? $"This license is {result.Status}.");
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
