/*
 * Snapshots the shortcuts and settings loaded from DataStore into versioned JSON backup files,
 * each holding the serialized data as a string payload plus its SHA-256 hex digest, and reads such
 * files back for preview. Create and Automatic both validate the data and then call Write, which
 * size-checks the file, writes it atomically and re-reads it through Read, so a file that fails
 * verification throws before success is recorded. The chosen folder and the record of the last
 * automatic backup persist as JSON files in the store folder.
 */
using System.IO; using System.Security.Cryptography; using System.Text; using ExpansorDeTexto.Models;
namespace ExpansorDeTexto.Services;
public sealed record BackupFile(int FormatVersion, DateTimeOffset CreatedAt, string Reason, string Payload, string Sha256);
public sealed record BackupPreview(BackupFile File, BackupData Data);
public sealed class BackupService
{
    public string BackupFolder {get;private set;}
    public string? LastError {get;private set;}
    public DateTimeOffset? LastSuccessfulBackup {get;private set;}
    private string Preferences=>Path.Combine(_store.Folder,"backup-preferences.json");
    private string StatePath=>Path.Combine(_store.Folder,"backup-state.json");
    private const long MaxBytes=32*1024*1024;
    private readonly DataStore _store;private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// The default folder is Backups under the store folder; it is kept when the preferences file
    /// deserializes to null, and also when reading it throws, in which case LastError is set
    /// instead.
    /// </summary>
    public BackupService(DataStore store,Func<DateTimeOffset>? now=null){_store=store;_now=now??(()=>DateTimeOffset.Now);BackupFolder=Path.Combine(store.Folder,"Backups");if(File.Exists(Preferences)){try{BackupFolder=System.Text.Json.JsonSerializer.Deserialize<string>(File.ReadAllText(Preferences))??BackupFolder;}catch{LastError="Não foi possível ler a pasta escolhida. Usando a pasta local.";}}}
    /// <summary>
    /// Creating and deleting a uniquely named probe with CreateNew proves the folder is writable
    /// before the preference is saved; any failure throws and leaves BackupFolder unchanged.
    /// </summary>
    public void SetFolder(string folder){folder=Path.GetFullPath(folder);Directory.CreateDirectory(folder);var probe=Path.Combine(folder,"abrevio-write-test-"+Guid.NewGuid().ToString("N")+".tmp");using(new FileStream(probe,FileMode.CreateNew,FileAccess.Write,FileShare.None)){} File.Delete(probe);DataStore.AtomicWrite(Preferences,System.Text.Json.JsonSerializer.Serialize(folder));BackupFolder=folder;}
    public string Create(string reason="manual"){var data=new BackupData{Shortcuts=_store.LoadShortcuts(),Settings=_store.LoadSettings()};Validate(data);return Write(data,reason);}
    private string Write(BackupData data,string reason){Directory.CreateDirectory(BackupFolder);
        // Preserve the original byte payload; serializing again could change the digest.
        var payload=System.Text.Json.JsonSerializer.Serialize(data);
        var file=new BackupFile(1,_now(),reason,payload,Hash(payload));
        var json=System.Text.Json.JsonSerializer.Serialize(file);
        // The limit applies to the UTF-8 byte count of the whole file JSON: 32*1024*1024 =
        // 33,554,432 bytes.
        if(Encoding.UTF8.GetByteCount(json)>MaxBytes)throw new InvalidDataException("O backup excede o limite de 32 MB.");
        // The clock is read again here, so the name's timestamp can differ slightly from
        // CreatedAt; the GUID keeps names unique when two backups share a second.
        var path=Path.Combine(BackupFolder,$"abrevio-{reason}-{_now():yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.abrevio-backup");DataStore.AtomicWrite(path,json);
        Read(path);
        LastSuccessfulBackup=file.CreatedAt;LastError=null;return path;}
    public void Automatic(){try{var data=new BackupData{Shortcuts=_store.LoadShortcuts(),Settings=_store.LoadSettings()};Validate(data);var hash=Hash(System.Text.Json.JsonSerializer.Serialize(data));
        State? previous=null;try{if(File.Exists(StatePath))previous=System.Text.Json.JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath));}catch{}
        var verified=false;
        if(previous is not null&&previous.Folder==BackupFolder&&File.Exists(previous.File)){try{Read(previous.File);verified=true;LastSuccessfulBackup??=previous.CreatedAt;}catch{}}
        // A new backup is skipped only when the previous file still verifies and either the data
        // hash is unchanged or it was made on the same local calendar day. For example, data
        // changed at 18:00 after a 09:00 backup that day is skipped, but changed data the next
        // morning is written.
        if(verified&&previous is not null&&(hash==previous.Hash||previous.CreatedAt.LocalDateTime.Date==_now().LocalDateTime.Date)){LastError=null;return;}
        var newest=Write(data,"automatico");DataStore.AtomicWrite(StatePath,System.Text.Json.JsonSerializer.Serialize(new State(_now(),hash,BackupFolder,newest)));
        // Only files that pass Read and report the automatic reason are counted, so unreadable
        // files are never deleted here.
        var old=new System.Collections.Generic.List<(string Path,DateTimeOffset CreatedAt)>();foreach(var file in Directory.EnumerateFiles(BackupFolder,"abrevio-automatico-*.abrevio-backup")){try{var backup=Read(file);if(backup.File.Reason=="automatico")old.Add((file,backup.File.CreatedAt));}catch{}}
        // Sorting newest first by CreatedAt, with the path as tie-breaker, and skipping 30 keeps
        // the 30 newest automatic backups. Any failure in the whole method ends up in LastError
        // rather than throwing.
        foreach(var remove in old.OrderByDescending(x=>x.CreatedAt).ThenByDescending(x=>x.Path).Skip(30))File.Delete(remove.Path);LastError=null;}catch(Exception ex){
LastError="Backup automático não concluído: "+ex.Message;}}
    /// <summary>
    /// The length is checked before the file text is loaded into memory.
    /// </summary>
    public static BackupPreview Read(string path){if(new FileInfo(path).Length>MaxBytes)throw new InvalidDataException("Arquivo maior que 32 MB.");var file=System.Text.Json.JsonSerializer.Deserialize<BackupFile>(File.ReadAllText(path))??throw new InvalidDataException("Backup inválido.");if(file.FormatVersion!=1||file.Payload is null||file.Sha256!=Hash(file.Payload)||file.CreatedAt==default)throw new InvalidDataException("Backup incompatível ou danificado. Nenhum dado foi alterado.");
        // Verify the payload shape before mapping, so missing required members cannot become defaults.
        using(var document=System.Text.Json.JsonDocument.Parse(file.Payload)){if(!(document.RootElement.TryGetProperty("Shortcuts",out _)&&document.RootElement.TryGetProperty("Settings",out _)))throw new InvalidDataException("Backup incompleto.");}
        var data=System.Text.Json.JsonSerializer.Deserialize<BackupData>(file.Payload)??throw new InvalidDataException("Backup vazio.");Validate(data);return new BackupPreview(file,data);}
    /// <summary>
    /// Rules enforced: TriggerKey in 1..255, at least 1 word per minute, non-negative counters,
    /// finite SavedSeconds, non-blank categories and shortcut fields, and shortcuts unique ignoring
    /// case, so "obg" and "OBG" together are rejected.
    /// </summary>
    public static void Validate(BackupData data){if(data.Shortcuts is null||data.Settings is null||data.Settings.Categories is null||data.Settings.Categories.Any(string.IsNullOrWhiteSpace)||data.Settings.TypingWordsPerMinute<1||data.Settings.HourlyLaborCost<0||data.Settings.TriggerKey==0||data.Settings.TriggerKey>255)throw new InvalidDataException("Configurações inválidas no arquivo.");var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var item in data.Shortcuts){if(item is null||string.IsNullOrWhiteSpace(item.Shortcut)||string.IsNullOrWhiteSpace(item.Phrase)||string.IsNullOrWhiteSpace(item.Category)||!seen.Add(item.Shortcut)||item.Uses<0||item.SavedCharacters<0||item.DailyUsage is null||item.DailyUsage.Any(x=>x is null||x.Uses<0||x.SavedCharacters<0||double.IsNaN(x.SavedSeconds)||double.IsInfinity(x.SavedSeconds)||x.SavedSeconds<0))throw new InvalidDataException("Atalhos inválidos ou duplicados no arquivo.");}}
    // Operational hash only; the file is protected against accidental corruption, not forged.
    private static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Records the last automatic backup: when it was made, the data hash, and the folder and file
    /// it went to.
    /// </summary>
    private sealed record State(DateTimeOffset CreatedAt,string Hash,string Folder,string File);
}
