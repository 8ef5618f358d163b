/*
 * Checks DataStore against a temporary folder. Saved shortcuts and settings load back field by
 * field through a new instance, missing files give defaults, and corrupt ones throw. Restore
 * replaces both files, and Recover keeps a copy of the unreadable file while leaving other files
 * in the folder untouched. Item is the shared builder that the other test classes import.
 */
using ExpansorDeTexto.Models;
using ExpansorDeTexto.Services;

namespace ExpansorDeTexto.Tests;

public class DataStoreTests
{
    /// <summary>
    /// Defaults to the phrase Frase de teste and the category Geral.
    /// </summary>
    internal static ShortcutItem Item(string shortcut, string phrase = "Frase de teste", string category = "Geral") =>
        new() { Shortcut = shortcut, Phrase = phrase, Category = category };

    [Fact]
    public void ShortcutsAndSettingsComeBackAsSaved()
    {
        using var temp = new TempFolder();
        var store = new DataStore(temp.Path);
        var item = Item("att", "Atenciosamente,\nMaria", "Vendas");
        // Uses is set by hand and is expected back as 3 after Record, with Record's day entry
        // holding 1 use, 20 characters and 6.0 seconds.
        item.Uses = 3;
        UsageSummary.Record(item, new DateOnly(2026, 12, 1), 20, 40);
        store.SaveShortcuts([item]);
        store.SaveSettings(new AppSettings { TriggerKey = 0x71, TriggerModifiers = 2, HourlyLaborCost = 55.5m, Categories = ["Vendas"] });

        // A second instance reads from disk, so nothing can come from the first one's memory.
        var again = new DataStore(temp.Path);
        var loaded = Assert.Single(again.LoadShortcuts());
        Assert.Equal(("att", "Atenciosamente,\nMaria", "Vendas", 3L), (loaded.Shortcut, loaded.Phrase, loaded.Category, loaded.Uses));
        var day = Assert.Single(loaded.DailyUsage);
        Assert.Equal((new DateOnly(2026, 12, 1), 1L, 20L, 6.0), (day.Date, day.Uses, day.SavedCharacters, day.SavedSeconds));
        var settings = again.LoadSettings();
        Assert.Equal((0x71u, 2u, 55.5m), (settings.TriggerKey, settings.TriggerModifiers, settings.HourlyLaborCost));
        Assert.Equal(["Vendas"], settings.Categories);
        // No *.tmp files left behind shows that the atomic writes removed their temporary files.
        Assert.Empty(Directory.GetFiles(temp.Path, "*.tmp"));
    }

    [Fact]
    public void MissingFilesGiveDefaultsButAnUnreadableFileThrows()
    {
        using var temp = new TempFolder();
        var store = new DataStore(temp.Path);
        Assert.Empty(store.LoadShortcuts());
        // 32 is the Space key code, the default trigger key.
        Assert.Equal(32u, store.LoadSettings().TriggerKey);

        store.SaveShortcuts([Item("att")]);
        foreach (var file in Directory.GetFiles(temp.Path)) File.WriteAllText(file, "{ corrompido");
        // A corrupt file throws rather than loading as an empty list.
        Assert.ThrowsAny<Exception>(() => store.LoadShortcuts());
    }

    [Fact]
    public void RestoreWritesTheBackupsData()
    {
        using var temp = new TempFolder();
        var store = new DataStore(temp.Path);
        store.SaveShortcuts([Item("old")]);
        // The earlier old shortcut is replaced outright, not merged.
        store.Restore(new BackupData { Shortcuts = [Item("novo"), Item("outro")], Settings = new AppSettings { TypingWordsPerMinute = 70 } });

        Assert.Equal(["novo", "outro"], store.LoadShortcuts().Select(x => x.Shortcut));
        Assert.Equal(70, store.LoadSettings().TypingWordsPerMinute);
    }

    [Fact]
    public void RecoverKeepsTheUnreadableFileAndLoadsTheBackup()
    {
        using var temp = new TempFolder();
        var store = new DataStore(temp.Path);
        store.SaveShortcuts([Item("bkp")]);
        var backup = new BackupService(store).Create();
        // Only the shortcuts file exists as JSON here, since settings were never saved.
        var shortcutsFile = Assert.Single(Directory.GetFiles(temp.Path, "*.json"));
        File.WriteAllText(shortcutsFile, "não é json");
        File.WriteAllText(temp.File("license.dat"), "licença");
        Assert.ThrowsAny<Exception>(() => store.LoadShortcuts());

        // The existing store instance reads from disk on each load, so it sees the restored data
        // without being recreated.
        DataStore.Recover(temp.Path, backup);

        Assert.Equal("bkp", Assert.Single(store.LoadShortcuts()).Shortcut);
        // The copy is named after the shortcuts file plus a suffix and holds the unreadable text
        // unchanged.
        var copy = Assert.Single(Directory.GetFiles(temp.Path), x => x.StartsWith(shortcutsFile + "."));
        Assert.Equal("não é json", File.ReadAllText(copy));
        // A license file in the same folder is left as it was.
        Assert.Equal("licença", File.ReadAllText(temp.File("license.dat")));
    }
}
