using System.Text.Json;
using System.Text.Json.Serialization;
using RenteMex.Crypto;

namespace RenteMex.Vault;

/// <summary>One account's data: a JSON document sealed with AES-GCM in
/// RootPath/accounts/&lt;id&gt;/vault.bin.</summary>
public sealed class VaultStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object _gate = new();

    public static string RootPath =>
        Environment.GetEnvironmentVariable("RENTEMEX_HOME") is { Length: > 0 } home
            ? home
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenteMex");

    public static string AccountDir(string accountId) => Path.Combine(RootPath, "accounts", accountId);

    [JsonIgnore] public string FilePath { get; private set; } = "";
    [JsonIgnore] private byte[] Key { get; set; } = [];

    public List<MailMessage> Messages { get; set; } = new();
    public List<MailDraft> Drafts { get; set; } = new();
    public List<MailFolder> Folders { get; set; } = new();
    public List<MailAlias> Aliases { get; set; } = new();
    public List<MailContact> Contacts { get; set; } = new();
    public List<CalendarEvent> CalendarEvents { get; set; } = new();
    public List<ChatThread> ChatThreads { get; set; } = new();
    public List<ChatMessage> ChatMessages { get; set; } = new();
    public VaultSettings Settings { get; set; } = new();

    /// <summary>Opens the account's vault with its key, or starts an empty one.</summary>
    public static VaultStore Open(string accountId, byte[] key)
    {
        var path = Path.Combine(AccountDir(accountId), "vault.bin");
        var store = File.Exists(path)
            ? JsonSerializer.Deserialize<VaultStore>(SeltaniaCrypto.Open(key, File.ReadAllBytes(path)), Json) ?? new VaultStore()
            : new VaultStore();
        store.FilePath = path;
        store.Key = key;
        return store;
    }

    public void Save()
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temp = FilePath + ".tmp";
            File.WriteAllBytes(temp, SeltaniaCrypto.Seal(Key, JsonSerializer.SerializeToUtf8Bytes(this, Json)));
            File.Move(temp, FilePath, overwrite: true);
        }
    }

    /// <summary>Writes the encrypted vault as it is now to <paramref name="path"/>.</summary>
    public void ExportBackup(string path)
    {
        Save();
        lock (_gate) File.Copy(FilePath, path, overwrite: true);
    }
}
