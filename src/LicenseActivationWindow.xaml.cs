/*
 * The activation dialog shown before the main window. It closes with DialogResult true after a
 * successful activation, after a successful trial start, or on Consult, and with false on Exit.
 * Both the button and Enter in the key box go through ActivateAsync, which sends the raw key text
 * to the service and displays the service's message. Failures leave the window open so the user
 * can retry.
 */
using System.Windows;
using System.Windows.Input;
using ExpansorDeTexto.Services;
using System.Windows.Media;

namespace ExpansorDeTexto;

public partial class LicenseActivationWindow : Window
{
    private readonly ILicenseService _licenseService;

    public LicenseActivationWindow(ILicenseService licenseService)
    {
        InitializeComponent();
        _licenseService = licenseService;
        // Focus is set on Loaded because the text box cannot take focus before it is in the visual
        // tree.
        Loaded += (_, _) => LicenseKeyBox.Focus();
    }

    private async void Activate_Click(object sender, RoutedEventArgs e) => await ActivateAsync();

    private async void Trial_Click(object sender, RoutedEventArgs e) => await StartTrialAsync();

    private async Task StartTrialAsync()
    {
        StatusText.Foreground = Brushes.SeaGreen;
        StatusText.Text = "Conectando ao servidor para iniciar seu teste grátis...";
        var result = await _licenseService.StartTrialOnlineAsync();
        // On failure the message is shown in red and the dialog stays open.
        if (!result.Success) { StatusText.Foreground = Brushes.IndianRed; StatusText.Text = result.Message; return; }
        StatusText.Text = result.Message; DialogResult = true; Close();
    }

    private void Exit_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    /// <summary>
    /// Closes with true like a successful activation, so App opens the main window.
    /// </summary>
    private void Consult_Click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }

    private async void LicenseKeyBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking the key handled keeps Enter from reaching other handlers, such as a default
        // button.
        e.Handled = true;
        await ActivateAsync();
    }

    private async Task ActivateAsync()
    {
        StatusText.Text = "Conectando ao servidor de licenças...";
        var result = await _licenseService.ActivateOnlineAsync(LicenseKeyBox.Text);
        // On failure the text keeps whatever color it already had, which may be red from an
        // earlier trial attempt.
        if (!result.Success) { StatusText.Text = result.Message; return; }

        StatusText.Foreground = System.Windows.Media.Brushes.SeaGreen;
        StatusText.Text = result.Message;
        DialogResult = true;
        Close();
    }
}
