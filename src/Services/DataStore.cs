using System.IO;
using System.Text;
using System.Text.Json;
using ExpansorDeTexto.Models;

namespace ExpansorDeTexto.Services;

public sealed class DataStore
{
    private const string ShortcutsFile = "atalhos.json";
    private const string SettingsFile = "configuracoes.json";

    public string Folder { get; }

    /// <summary>
    /// The folder defaults to %AppData%\ExpansorDeTexto, beside the license files.
    /// </summary>
    public DataStore(string? folder = null)
    {
        Folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExpansorDeTexto");
        Directory.CreateDirectory(Folder);
    }

    /// <summary>
    /// Only a missing file gives the defaults; an unreadable one throws, so it is never replaced by
    /// an empty list.
    /// </summary>
    public List<ShortcutItem> LoadShortcuts() => Load<List<ShortcutItem>>(ShortcutsFile) ?? new();
    public AppSettings LoadSettings() => Load<AppSettings>(SettingsFile) ?? new();

    public void SaveShortcuts(IEnumerable<ShortcutItem> items) => AtomicWrite(Path.Combine(Folder, ShortcutsFile), JsonSerializer.Serialize(items));
    public void SaveSettings(AppSettings settings) => AtomicWrite(Path.Combine(Folder, SettingsFile), JsonSerializer.Serialize(settings));

    public void Restore(BackupData data)
    {
        SaveShortcuts(data.Shortcuts);
        SaveSettings(data.Settings);
    }

    /// <summary>
    /// Replaces unreadable data with a backup's. The current data files are copied first; the
    /// license files are left alone.
    /// </summary>
    public static void Recover(string folder, string backupFile)
    {
        var backup = BackupService.Read(backupFile);
        var store = new DataStore(folder);
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        foreach (var name in new[] { ShortcutsFile, SettingsFile })
        {
            var path = Path.Combine(folder, name);
            // No overwrite: an earlier copy may hold the only original.
            if (File.Exists(path)) File.Copy(path, $"{path}.antes-recuperar-{stamp}");
        }
        store.Restore(backup.Data);
    }

    /// <summary>
    /// Writes a temporary file beside the target and moves it over, so a failed write never leaves
    /// half a file.
    /// </summary>
    public static void AtomicWrite(string path, string contents)
    {
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.UTF8.GetBytes(contents));
                stream.Flush(true);
            }
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private T? Load<T>(string name)
    {
        var path = Path.Combine(Folder, name);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default;
    }
}
