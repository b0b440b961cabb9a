using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RenteMex.Crypto;

/// <summary>What six recovery words stand for: the mesh id, the node credential and the key that
/// wraps the vault key.</summary>
public sealed record MeshIdentity(string Id, string Credential, byte[] WrapKey);

public static class SeltaniaCrypto
{
    private static readonly Lazy<string[]> Words = new(() =>
    {
        using var stream = typeof(SeltaniaCrypto).Assembly.GetManifestResourceStream("RenteMex.Crypto.words.txt")
            ?? throw new InvalidOperationException("Missing word list RenteMex.Crypto.words.txt");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    });

    public static string GenerateRecoveryWords() =>
        string.Join(' ', Enumerable.Range(0, 6).Select(_ => Words.Value[RandomNumberGenerator.GetInt32(Words.Value.Length)]));

    /// <summary>Lower-cased words split on any white space; six words from the list or an error that
    /// says what is wrong.</summary>
    public static string NormalizeWords(string words)
    {
        var parts = words.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 6) throw new ArgumentException($"Enter exactly six recovery words ({parts.Length} given).");
        foreach (var w in parts)
            if (Array.BinarySearch(Words.Value, w, StringComparer.Ordinal) < 0)
                throw new ArgumentException($"\"{w}\" is not a recovery word.");
        return string.Join(' ', parts);
    }

    /// <summary>The same words always give the same identity, so Recover on a fresh vault reaches
    /// the same address.</summary>
    public static MeshIdentity DeriveIdentity(string words)
    {
        var master = Rfc2898DeriveBytes.Pbkdf2(NormalizeWords(words), Encoding.UTF8.GetBytes("seltania-mesh-v1"), 100_000, HashAlgorithmName.SHA256, 32);
        byte[] Part(string info) => HKDF.DeriveKey(HashAlgorithmName.SHA256, master, 32, info: Encoding.UTF8.GetBytes(info));
        return new MeshIdentity(Convert.ToHexStringLower(Part("id"))[..24], Convert.ToBase64String(Part("node")), Part("vault"));
    }

    /// <summary>The key that wraps a hosted mailbox's vault key, from its address and password.</summary>
    public static byte[] PasswordKey(string address, string password) =>
        Rfc2898DeriveBytes.Pbkdf2(password, Encoding.UTF8.GetBytes("seltania-hosted-v1:" + address.ToLowerInvariant()), 100_000, HashAlgorithmName.SHA256, 32);

    /// <summary>AES-GCM: nonce (12) | tag (16) | ciphertext.</summary>
    public static byte[] Seal(byte[] key, byte[] plain)
    {
        var output = new byte[28 + plain.Length];
        var nonce = output.AsSpan(0, 12);
        RandomNumberGenerator.Fill(nonce);
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(nonce, plain, output.AsSpan(28), output.AsSpan(12, 16));
        return output;
    }

    public static byte[] Open(byte[] key, byte[] sealedData)
    {
        var plain = new byte[sealedData.Length - 28];
        using var gcm = new AesGcm(key, 16);
        gcm.Decrypt(sealedData.AsSpan(0, 12), sealedData.AsSpan(28), sealedData.AsSpan(12, 16), plain);
        return plain;
    }

    /// <summary>The address inside "Name &lt;a@b&gt;" or a bare "a@b", else "".</summary>
    public static string AnyMailAddress(string? text)
    {
        var match = Regex.Match(text ?? "", @"[^\s<>,;""]+@[^\s<>,;""]+\.[^\s<>,;""]+");
        return match.Success ? match.Value.ToLowerInvariant() : "";
    }
}
