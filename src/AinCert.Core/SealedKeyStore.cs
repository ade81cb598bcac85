using System.Security.Cryptography;

namespace AinCert.Core;

/// <summary>
/// CA keys sealed under the passphrase as encrypted PKCS#8 PEM in keys/&lt;Slot&gt;.key, and
/// snapshots of the whole pki folder under snapshots/&lt;id&gt;.
/// </summary>
public static class SealedKeyStore
{
    // ─── SEALED KEYS ────────────────────────────────────────────────────────

    internal static void SealKey(string pkiDir, CaSlotKind slot, RSA key, byte[] pass, int kdfIterations)
    {
        var pbe = new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, kdfIterations);
        File.WriteAllText(KeyPath(pkiDir, slot), key.ExportEncryptedPkcs8PrivateKeyPem(pass, pbe));
    }

    // A wrong passphrase surfaces as the CryptographicException of the decryption.
    internal static RSA UnsealKey(string pkiDir, CaSlotKind slot, byte[] pass)
    {
        var key = RSA.Create();
        key.ImportFromEncryptedPem(File.ReadAllText(KeyPath(pkiDir, slot)), pass);
        return key;
    }

    private static string KeyPath(string pkiDir, CaSlotKind slot) => Path.Combine(pkiDir, "keys", slot + ".key");

    // ─── SNAPSHOTS ──────────────────────────────────────────────────────────

    public static SnapshotInfo CreateSnapshot(string pkiDir, string? id)
    {
        var created = DateTime.UtcNow;
        id ??= created.ToString("yyyyMMdd'T'HHmmssfff'Z'");
        string target = Path.Combine(pkiDir, "snapshots", id);
        if (Directory.Exists(target))
            throw new InvalidOperationException($"Snapshot '{id}' already exists.");
        Directory.CreateDirectory(target);
        return new SnapshotInfo { SnapshotId = id, CreatedUtc = created, FileCount = CopyTree(pkiDir, target) };
    }

    public static void RollbackToSnapshot(string pkiDir, string id)
    {
        string source = Path.Combine(pkiDir, "snapshots", id);
        if (!Directory.Exists(source))
            throw new InvalidOperationException($"Unknown snapshot '{id}'.");
        // Everything but the snapshots goes first, so files made after the snapshot don't survive.
        foreach (var dir in Directory.GetDirectories(pkiDir).Where(d => Path.GetFileName(d) != "snapshots"))
            Directory.Delete(dir, true);
        foreach (var file in Directory.GetFiles(pkiDir))
            File.Delete(file);
        CopyTree(source, pkiDir);
    }

    // Copies every file below from, except what lies under its snapshots/ folder.
    private static int CopyTree(string from, string to)
    {
        int count = 0;
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(from, file);
            if (rel.StartsWith("snapshots" + Path.DirectorySeparatorChar)) continue;
            string dest = Path.Combine(to, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest);
            count++;
        }
        return count;
    }
}
