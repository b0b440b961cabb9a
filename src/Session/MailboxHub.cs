/*
 * Holds every account known on this PC, the open MailSession of each unlocked one, and which
 * session is active; Changed and StatusChanged tell the views, and sessions raise them through the
 * internal raisers. Accounts come from disk through RestoreUnlocked, or from the node through mesh
 * create, mesh recover and hosted login. Those three calls go through Join, which reopens or
 * creates the vault key and stores it wrapped in account.json and plain in vault.key. Open then
 * builds the session and starts its sync pump.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenteMex.Crypto;
using RenteMex.Vault;

namespace RenteMex.Session;

/// <summary>The accounts of this PC and their open sessions; one of them is active.</summary>
public sealed class MailboxHub
{
    /// <summary>
    /// Includes locked accounts that have no session.
    /// </summary>
    private readonly List<MailAccount> _accounts = new();

    public IReadOnlyList<MailAccount> Accounts => _accounts;
    /// <summary>Unlocked sessions by account id.</summary>
    public Dictionary<string, MailSession> Sessions { get; } = new();
    /// <summary>
    /// Null until some session is open.
    /// </summary>
    public MailSession? Active { get; private set; }
    public string ActiveSpace { get; set; } = "mail";

    public event EventHandler? Changed;
    public event EventHandler? StatusChanged;

    internal void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
    internal void RaiseStatus() => StatusChanged?.Invoke(this, EventArgs.Empty);

    public void Select(string accountId)
    {
        // Accounts without an open session are ignored.
        if (!Sessions.TryGetValue(accountId, out var session)) return;
        Active = session;
        RaiseChanged();
    }

    /// <summary>Removes the account from this PC only; the node keeps the mailbox.</summary>
    public void Remove(string accountId)
    {
        // The pump is stopped before the session is dropped.
        if (Sessions.Remove(accountId, out var session)) session.StopPump();
        _accounts.RemoveAll(a => a.AccountId == accountId);
        // Deletes the whole account folder, vault and key included; a folder already gone is
        // tolerated.
        try { Directory.Delete(VaultStore.AccountDir(accountId), recursive: true); } catch (DirectoryNotFoundException) { }
        // Falls to some other open session, or null when none is left.
        if (Active?.AccountId == accountId) Active = Sessions.Values.FirstOrDefault();
        RaiseChanged();
    }

    /// <summary>Lists the accounts of this PC and opens those whose vault key is kept unlocked here.</summary>
    public void RestoreUnlocked()
    {
        var root = Path.Combine(VaultStore.RootPath, "accounts");
        // Without the accounts folder it returns without raising Changed.
        if (!Directory.Exists(root)) return;
        foreach (var dir in Directory.GetDirectories(root))
        {
            try
            {
                // Each folder under accounts is read on its own; an unreadable record, bad key or
                // crypto error is logged and the loop goes on.
                var record = JsonSerializer.Deserialize<MailAccount>(File.ReadAllText(Path.Combine(dir, "account.json")), NodeClient.Json);
                // Skips empty records and accounts already listed.
                if (record is null || _accounts.Any(a => a.AccountId == record.AccountId)) continue;
                _accounts.Add(record);
                var keyFile = Path.Combine(dir, "vault.key");
                // A vault.key file is what makes an account open unlocked; without it the account
                // is listed with no session.
                if (File.Exists(keyFile)) Open(record, Convert.FromBase64String(File.ReadAllText(keyFile)));
            }
            catch (Exception ex) when (ex is IOException or JsonException or FormatException or CryptographicException)
            {
                Console.Error.WriteLine("[vault] " + dir + ": " + ex.Message);
            }
        }
        // Raised once after every folder has been tried.
        RaiseChanged();
    }

    public async Task CreateMeshAsync(string words, string username, string displayName, string premium)
    {
        // The identity, its id, credential and wrapping key, comes from the words alone.
        var identity = SeltaniaCrypto.DeriveIdentity(words);
        if (username.Length == 0) throw new ArgumentException("Choose a name.");
        var node = new NodeClient(NodeClient.ResolveBase(null));
        // Goes to the mesh node, or to RENTEMEX_NODE when that is set.
        var reply = await node.PostAsync("/api/mesh/register", new
        {
            identity = identity.Id, credential = identity.Credential, username, displayName, premiumCode = premium,
        });
        // The account id is the identity id, so a later recovery on this PC finds the same vault
        // folder.
        Join(new MailAccount
        {
            AccountId = identity.Id, Kind = AccountKind.SeltaniaMesh,
            Address = (string)reply["address"]!, DisplayName = displayName, Token = (string)reply["token"]!,
        }, identity.WrapKey);
    }

    public async Task RecoverMeshAsync(string words)
    {
        var identity = SeltaniaCrypto.DeriveIdentity(words);
        var node = new NodeClient(NodeClient.ResolveBase(null));
        var reply = await node.PostAsync("/api/mesh/recover", new { identity = identity.Id, credential = identity.Credential });
        // A missing display name in the reply becomes "".
        Join(new MailAccount
        {
            AccountId = identity.Id, Kind = AccountKind.SeltaniaMesh,
            Address = (string)reply["address"]!, DisplayName = (string?)reply["displayName"] ?? "", Token = (string)reply["token"]!,
        }, identity.WrapKey);
    }

    public async Task AddHostedAsync(string domain, string localPart, string password)
    {
        // Both fields must be non-empty, even when localPart is a full address.
        if (domain.Length == 0 || localPart.Length == 0) throw new ArgumentException("Enter the domain and the address.");
        // A localPart containing '@' is taken as the whole address, and the domain then only picks
        // the node; either way the address is lower-cased.
        var address = localPart.Contains('@') ? localPart.ToLowerInvariant() : (localPart + "@" + domain).ToLowerInvariant();
        var node = new NodeClient(NodeClient.ResolveBase(domain));
        var reply = await node.PostAsync("/api/hosted/login", new { address, password });
        // The id is "h" plus the first 23 hex digits of the address's SHA-256, so the same address
        // maps to the same vault folder; the wrapping key comes from address and password.
        Join(new MailAccount
        {
            AccountId = "h" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(address)))[..23],
            Kind = AccountKind.SeltaniaHosted, Address = address,
            DisplayName = (string?)reply["displayName"] ?? "", Token = (string)reply["token"]!,
        }, SeltaniaCrypto.PasswordKey(address, password));
    }

    /// <summary>Reopens the account's vault when this PC has it (its key unwrapped by the identity
    /// key), else starts one under a new random key; keeps the key unlocked on this PC; makes it
    /// active.</summary>
    private void Join(MailAccount record, byte[] identityKey)
    {
        var dir = VaultStore.AccountDir(record.AccountId);
        var recordFile = Path.Combine(dir, "account.json");
        byte[]? key = null;
        // Only an existing record with a non-empty WrappedKey is unwrapped, with the identity key.
        if (File.Exists(recordFile) && JsonSerializer.Deserialize<MailAccount>(File.ReadAllText(recordFile), NodeClient.Json) is { WrappedKey.Length: > 0 } old)
            key = SeltaniaCrypto.Open(identityKey, Convert.FromBase64String(old.WrappedKey));
        // Otherwise a fresh 32-byte key starts a new vault.
        key ??= RandomNumberGenerator.GetBytes(32);
        // The key is wrapped again under the current identity key and stored in the new record.
        record.WrappedKey = Convert.ToBase64String(SeltaniaCrypto.Seal(identityKey, key));
        Directory.CreateDirectory(dir);
        File.WriteAllText(recordFile, JsonSerializer.Serialize(record, NodeClient.Json));
        // The plain key stays on disk, so RestoreUnlocked can reopen the vault without words or
        // password.
        File.WriteAllText(Path.Combine(dir, "vault.key"), Convert.ToBase64String(key));
        // An older session for the same account is stopped and replaced.
        if (Sessions.Remove(record.AccountId, out var previous)) previous.StopPump();
        _accounts.RemoveAll(a => a.AccountId == record.AccountId);
        _accounts.Add(record);
        // Set here because Open only fills Active when it is empty.
        Active = Open(record, key);
        RaiseChanged();
    }

    private MailSession Open(MailAccount record, byte[] key)
    {
        // Registers the session, makes it active only if none is, and starts its pump.
        var session = new MailSession(this, record, VaultStore.Open(record.AccountId, key));
        Sessions[record.AccountId] = session;
        Active ??= session;
        session.StartPump();
        return session;
    }
}
