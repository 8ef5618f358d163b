/*
 * Turns launch-at-login on or off for the current Windows user through one value under the
 * per-user Run registry key, which IsEnabled reads back and SetEnabled writes or deletes.
 */
using Microsoft.Win32;

namespace ExpansorDeTexto.Services;

public static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "Agiliza";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
        // A missing key, a missing value, a non-string value or a blank string all count as
        // disabled.
        return key?.GetValue(AppName) is string value && !string.IsNullOrWhiteSpace(value);
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, true)
                        ?? throw new InvalidOperationException("Não foi possível acessar as configurações de inicialização do Windows.");

        if (enabled)
        {
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exePath))
            {
                throw new InvalidOperationException("Não foi possível localizar o executável do programa.");
            }
            // The quotes keep a path that contains spaces read as a single command.
            key.SetValue(AppName, $"\"{exePath}\"");
        }
        else
        {
            // Passing false stops DeleteValue from throwing when the value is already absent, so
            // disabling twice does not fail.
            key.DeleteValue(AppName, false);
        }
    }
}
