/*
 * Drives BackupService over a DataStore in a temporary folder. A manual copy reads back the same
 * shortcuts and settings, and a copy whose Payload was edited is refused. Automatic copies are
 * made at most once a day and trimmed to the newest 30. A chosen backup folder persists across
 * instances and an unusable one is refused. Validate rejects duplicate shortcuts and a zero
 * trigger key; Item comes from DataStoreTests through the using static.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ExpansorDeTexto.Models;
using ExpansorDeTexto.Services;
using static ExpansorDeTexto.Tests.DataStoreTests;

namespace ExpansorDeTexto.Tests;

public class BackupServiceTests
{
    [Fact]
    public void BackupNowReadsBackTheSameData()
    {
        using var temp = new TempFolder();
        var store = new DataStore(temp.Path);
        store.SaveShortcuts([Item("att", "Atenciosamente"), Item("obg", "Obrigado!", "Vendas")]);
        store.SaveSettings(new AppSettings { TypingWordsPerMinute = 55, Categories = ["Vendas"] });

        // Create without a reason is recorded as manual, which Read exposes as File.Reason.
        var path = new BackupService(store).Create();

        var preview = BackupService.Read(path);
        Assert.Equal("manual", preview.File.Reason);
        Assert.Equal(["att", "obg"], preview.Data.Shortcuts.Select(x => x.Shortcut));
        Assert.Equal("Obrigado!", preview.Data.Shortcuts[1].Phrase);
        Assert.Equal(55, preview.Data.Settings.TypingWordsPerMinute);
    }

    [Fact]
    public void ACopyWithAnAlteredPayloadIsRefused()
    {
        using var temp = new TempFolder();
        var store = new DataStore(temp.Path);
        store.SaveShortcuts([Item("att", "Atenciosamente")]);
        var path = new BackupService(store).Create();
        // Edits only the stored Payload text inside the JSON, leaving the rest of the file as
        // written.
        var file = JsonNode.Parse(File.ReadAllText(path))!;
        file["Payload"] = file["Payload"]!.GetValue<string>().Replace("Atenciosamente", "Alterado");
        File.WriteAllText(path, file.ToJsonString());

        Assert.Throws<InvalidDataException>(() => BackupService.Read(path));
    }

    [Fact]
    public void AutomaticBackupIsDailyAfterAChangeAndKeepsTheNewest30()
    {
        using var temp = new TempFolder();
        var store = new DataStore(temp.Path);
        var now = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        // The clock delegate reads the local now, so each now = now.AddDays(1) below moves the
        // service's date.
        var backups = new BackupService(store, () => now);
        string[] Copies() => Directory.GetFiles(backups.BackupFolder, "abrevio-automatico-*");

        store.SaveShortcuts([Item("dia0")]);
        backups.Automatic();
        backups.Automatic();
        store.SaveShortcuts([Item("mesmo-dia")]);
        // Three calls and two saves on one day still leave a single copy.
        backups.Automatic();
        Assert.Null(backups.LastError);
        Assert.Single(Copies());

        // Copies now exist for 32 days, dia0 to dia31; keeping the newest 30 drops dia0 and dia1,
        // so dia2 is the oldest left.
        for (var day = 1; day <= 31; day++)
        {
            now = now.AddDays(1);
            store.SaveShortcuts([Item($"dia{day}")]);
            backups.Automatic();
        }
        Assert.Null(backups.LastError);
        var kept = Copies().Select(x => BackupService.Read(x).Data.Shortcuts[0].Shortcut).ToList();
        Assert.Equal(30, kept.Count);
        Assert.Contains("dia31", kept);
        Assert.Contains("dia2", kept);
        Assert.DoesNotContain("dia1", kept);
    }

    [Fact]
    public void ChosenFolderIsKeptAndAnUnusableOneLeavesTheOld()
    {
        using var temp = new TempFolder();
        var store = new DataStore(temp.Path);
        var backups = new BackupService(store);
        backups.SetFolder(temp.File("Escolhida"));
        // A fresh service sees the chosen folder, so the choice is stored and not held only in
        // memory.
        Assert.Equal(temp.File("Escolhida"), new BackupService(store).BackupFolder);

        File.WriteAllText(temp.File("arquivo"), "");
        // A folder under a plain file cannot be created; the throw leaves the earlier choice in
        // place for this instance and for new ones.
        Assert.ThrowsAny<IOException>(() => backups.SetFolder(Path.Combine(temp.File("arquivo"), "sub")));
        Assert.Equal(temp.File("Escolhida"), backups.BackupFolder);
        Assert.Equal(temp.File("Escolhida"), new BackupService(store).BackupFolder);
    }

    [Fact]
    public void ValidateRefusesDuplicateShortcutsAndAZeroTriggerKey()
    {
        var settings = new AppSettings();
        // No assert: passing means Validate did not throw.
        BackupService.Validate(new BackupData { Shortcuts = [Item("att"), Item("obg")], Settings = settings });
        // Duplicates are found without regard to case, as att and ATT.
        Assert.Throws<InvalidDataException>(() => BackupService.Validate(new BackupData { Shortcuts = [Item("att"), Item("ATT")], Settings = settings }));
        Assert.Throws<InvalidDataException>(() => BackupService.Validate(new BackupData { Shortcuts = [Item("att")], Settings = new AppSettings { TriggerKey = 0 } }));
    }
}
