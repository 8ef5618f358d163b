/*
 * Starts the application as a single instance, checks the license and the stored data, and then
 * opens the main window. OnStartup exits if another instance already holds the gate. Otherwise it
 * asks LicenseService for a stored license or trial, validates it online, and shows the activation
 * dialog only when neither remains. OpenMainWindow validates the saved shortcuts and settings
 * first and, if they cannot be read, offers recovery from a backup file. The callback given to the
 * gate marshals RestoreExistingInstance onto the UI thread through Dispatcher.BeginInvoke.
 */
using System.IO;
using System.Windows;
using ExpansorDeTexto.Services;

namespace ExpansorDeTexto;

public partial class App : Application
{
    private LicenseService? _licenseService;
    private SingleInstanceGate? _instance;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Explicit shutdown keeps the app alive when the activation dialog, the first window
        // shown, closes. The mode switches to closing with the main window only once that window
        // exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        base.OnStartup(e);
        _instance = new SingleInstanceGate(() => Dispatcher.BeginInvoke(RestoreExistingInstance), "Abrevio");
        if (!_instance.IsPrimary) { Shutdown(); return; }
        // When the Windows session ends, the main window is told through AllowExit that it may
        // close.
        SessionEnding += (_, _) => { if (MainWindow is MainWindow main) main.AllowExit(); };
        _licenseService = new LicenseService();

        // Online validation runs only when something is stored. The same check is repeated
        // afterwards because the state after validation decides whether activation is needed.
        if (_licenseService.CurrentLicense is not null || _licenseService.CurrentTrial is not null)
            await _licenseService.ValidateOnlineAsync();

        if (_licenseService.CurrentLicense is not null || _licenseService.CurrentTrial is not null)
        {
            OpenMainWindow();
            return;
        }

        var activation = new LicenseActivationWindow(_licenseService);
        // Any dialog result other than true ends the app, including closing the window.
        if (activation.ShowDialog() != true)
        {
            Shutdown();
            return;
        }
        OpenMainWindow();
    }

    private void OpenMainWindow()
    {
        try
        {
            // The loaded data is used only for this validation, and this DataStore instance is not
            // passed on. Any exception from loading or validating leads to the recovery prompt.
            var store = new DataStore();
            BackupService.Validate(new() { Shortcuts = store.LoadShortcuts(), Settings = store.LoadSettings() });
        }
        catch (Exception ex)
        {
            // Each refusal or cancel in the recovery path shuts the app down instead of continuing
            // with unreadable data.
            if (MessageBox.Show($"Não foi possível ler seus dados. Eles não serão substituídos por uma lista vazia.\n\n{ex.Message}\n\nDeseja escolher um backup para recuperar? Uma cópia dos arquivos atuais será preservada.", "Recuperar dados do Abrevio", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) { Shutdown(); return; }
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Backup Abrevio|*.abrevio-backup" };
            if (dialog.ShowDialog() != true) { Shutdown(); return; }
            try
            {
                var preview = BackupService.Read(dialog.FileName);
                if (MessageBox.Show($"Recuperar {preview.Data.Shortcuts.Count} atalhos do backup de {preview.File.CreatedAt.LocalDateTime:g}? A licença não será alterada.", "Confirmar recuperação", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { Shutdown(); return; }
                // Recovery targets the ExpansorDeTexto folder under ApplicationData, using the
                // chosen backup file.
                DataStore.Recover(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExpansorDeTexto"), dialog.FileName);
            }
            catch (Exception recoveryEx)
            {
                MessageBox.Show($"Não foi possível recuperar os dados.\n{recoveryEx.Message}", "Abrevio");
                Shutdown();
                return;
            }
        }
        // _licenseService is always assigned in OnStartup before this method can run.
        var window = new MainWindow(_licenseService!);
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
        window.Activate();
        // Not awaited, so the update check runs without holding up startup.
        window.CheckForUpdateAsync();
    }

    private void RestoreExistingInstance()
    {
        if (MainWindow is MainWindow window) window.RestoreFromTray();
        else if (MainWindow is { } fallback) { fallback.Show(); if (fallback.WindowState == WindowState.Minimized) fallback.WindowState = WindowState.Normal; fallback.Activate(); }
    }

    /// <summary>
    /// The gate is disposed on exit so it is released for a later launch.
    /// </summary>
    protected override void OnExit(ExitEventArgs e) { _instance?.Dispose(); base.OnExit(e); }
}
