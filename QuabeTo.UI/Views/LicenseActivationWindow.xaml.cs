/*
 * A license-key dialog that is its own DataContext, so the key text and status message reach the
 * XAML through property-change notifications. Activate trims the input, rejects blank keys, then
 * awaits online validation. On success it stores the key in ActivatedKey and closes with
 * DialogResult true; otherwise it shows the returned message and re-enables the key box. Cancel
 * closes with DialogResult false.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using QuabeTo.UI.Services;

namespace QuabeTo.UI.Views;

public partial class LicenseActivationWindow : Window, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private string _licenseKeyInput = "";
    public string LicenseKeyInput
    {
        get => _licenseKeyInput;
        // Notifies only when the value actually changes, so repeated identical assignments do not
        // refresh bindings.
        set { if (_licenseKeyInput != value) { _licenseKeyInput = value; OnPropertyChanged(); } }
    }

    private string _statusMessage = "Activation requires an internet connection to verify your key.";
    public string StatusMessage
    {
        get => _statusMessage;
        set { if (_statusMessage != value) { _statusMessage = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// The raw key after successful activation.
    /// </summary>
    public string? ActivatedKey { get; private set; }

    public LicenseActivationWindow(string? existingKey)
    {
        InitializeComponent();
        DataContext = this;
        // A null existingKey becomes an empty string, so the key box starts empty rather than
        // bound to null.
        LicenseKeyInput = existingKey ?? "";
        Loaded += (_, _) => LicenseKeyTextBox.Focus();
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        var key = (LicenseKeyInput ?? "").Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            StatusMessage = "Please enter your PPO Expert key.";
            return;
        }
        SetBusy(true);
        StatusMessage = "Validating key with Norvario Digital...";
        // CancellationToken.None means this wait cannot be cancelled, and the key box stays
        // disabled until validation returns.
        var result = await LicenseActivationService.ValidateAsync(key, CancellationToken.None);
        if (result.IsValid)
        {
            // Holds the trimmed key, so an input of " ABC " is stored as "ABC".
            ActivatedKey = key;
            DialogResult = true;
            Close();
        }
        else
        {
            StatusMessage = result.Message;
            SetBusy(false);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void SetBusy(bool busy)
    {
        LicenseKeyTextBox.IsEnabled = !busy;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
