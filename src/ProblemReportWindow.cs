/*
 * Builds a fixed-size dialog in code that takes a short problem description and posts it as JSON
 * to a support endpoint, along with the device identifier, the current license key if there is
 * one, and the assembly version. The constructor lays out the controls and wires Send and Cancel.
 * Closing the window cancels a shared token source, which stops any request still running.
 * Send_Click validates the text, locks the input, and sends. On failure it unlocks the input so
 * the same text can be sent again under the same request id.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ExpansorDeTexto.Services;

namespace ExpansorDeTexto;

public sealed class ProblemReportWindow : System.Windows.Window
{
    private readonly ILicenseService _license;
    /// <summary>
    /// Typing is capped at 4000 characters; Send_Click trims the text before checking its length
    /// and sending it.
    /// </summary>
    private readonly TextBox _description = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MaxLength = 4000,
        Height = 160,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    private readonly TextBlock _status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new System.Windows.Thickness(0, 10, 0, 10)
    };
    private readonly Button _send = new() { Content = "Enviar", Padding = new System.Windows.Thickness(20, 8, 20, 8) };
    /// <summary>
    /// Cancelled by the Closed handler so a pending POST stops once the window is gone; the catch
    /// block also reads it to tell a close apart from a real failure.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    /// <summary>
    /// Kept across retries: Send_Click replaces it only when the trimmed text differs from the last
    /// attempt.
    /// </summary>
    private Guid _requestId = Guid.NewGuid();
    private string? _previousDescription;

    public ProblemReportWindow(System.Windows.Window owner, ILicenseService license)
    {
        Owner = owner; _license = license; Title = "Abrevio — Reportar problema"; Icon = owner.Icon; Width = 570; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        var root = new StackPanel { Margin = new System.Windows.Thickness(22) };
        root.Children.Add(new TextBlock { Text = "Digite uma breve descrição do problema", FontWeight = System.Windows.FontWeights.Bold, Margin = new System.Windows.Thickness(0, 0, 0, 12) });
        root.Children.Add(_description);
        root.Children.Add(new TextBlock { Text = "Serão enviados a descrição, a versão do aplicativo e o identificador deste computador ao suporte. A chave da licença, quando existente, será usada para autorizar o envio. Não inclua senhas ou dados sensíveis. Seus atalhos não serão enviados.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new System.Windows.Thickness(0, 10, 0, 0) });
        root.Children.Add(_status);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var cancel = new Button { Content = "Cancelar", Padding = new System.Windows.Thickness(20, 8, 20, 8), Margin = new System.Windows.Thickness(8, 0, 0, 0), IsCancel = true };
        cancel.Click += (_, _) => Close(); _send.Click += Send_Click;
        buttons.Children.Add(_send); buttons.Children.Add(cancel); root.Children.Add(buttons); Content = root;
        Closed += (_, _) => _closed.Cancel();
    }
    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        var text = _description.Text.Trim();
        if (text.Length < 5) { _status.Text = "Descreva o problema com pelo menos 5 caracteres."; return; }
        // Example: sending "app trava" fails and is retried unchanged, so the same id goes out;
        // editing it to "app trava ao colar" gets a new id.
        if (_previousDescription != text) { _requestId = Guid.NewGuid(); _previousDescription = text; }
        // Locks the button and text while the request runs, so the description cannot change
        // mid-send and a second click cannot start another POST.
        _send.IsEnabled = false; _description.IsReadOnly = true; _status.Text = "Enviando…";
        try
        {
            var rawBaseUrl = Environment.GetEnvironmentVariable("AGILIZA_LICENSE_API");
            var baseUrl = string.IsNullOrWhiteSpace(rawBaseUrl) ? LicenseApiOptions.ConfiguredBaseUrl : rawBaseUrl.TrimEnd('/') + "/";
            var baseUri = new Uri(baseUrl);
            if (baseUri.Scheme != Uri.UriSchemeHttps && !baseUri.IsLoopback) throw new InvalidOperationException("O servidor de suporte precisa usar HTTPS.");
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            // licenseKey is sent as null when there is no current license; the window's token
            // aborts the POST if the dialog closes.
            var response = await http.PostAsJsonAsync(new Uri(baseUri, "api/v1/reports"), new { requestId = _requestId, description = text, deviceId = _license.DeviceId, licenseKey = _license.CurrentLicense?.LicenseKey, appVersion = $"Abrevio {typeof(ProblemReportWindow).Assembly.GetName().Version} / relatos-v1" }, _closed.Token);
            // A 429 status gets its own message and any other non-success status a general one;
            // both reach the user through the catch block.
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException(response.StatusCode == HttpStatusCode.TooManyRequests ? "Limite de relatos atingido. Tente novamente mais tarde." : "O servidor não aceitou o relato. Verifique sua conexão/ativação e se o servidor foi atualizado.");
            _status.Text = "Problema enviado ao suporte. Obrigado!"; _status.Foreground = System.Windows.Media.Brushes.DodgerBlue; _status.FontWeight = System.Windows.FontWeights.Bold;
        }
        catch (Exception ex)
        {
            // After the window closes, the cancellation lands here, and returning leaves the
            // controls of the closed window untouched.
            if (_closed.IsCancellationRequested) return;
            _status.Text = "Não foi possível enviar. " + ex.Message + " Sua descrição foi mantida para tentar novamente.";
            // Only the failure path unlocks the input; after a success the button stays disabled,
            // so the same report cannot be sent twice from this window.
            _send.IsEnabled = true; _description.IsReadOnly = false;
        }
    }
}
