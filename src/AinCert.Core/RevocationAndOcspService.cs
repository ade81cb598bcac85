using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace AinCert.Core;

/// <summary>Revokes issued leaves and publishes each CA's CRL to crl/&lt;Slot&gt;.crl.</summary>
public static class RevocationAndOcspService
{
    private const int RevokeCrlDays = 7;

    public static LeafIssueRecord RevokeCertificate(string pkiDir, byte[] pass, string serial, X509RevocationReason reason, string actor)
    {
        string path = PkiHierarchyEngine.IssuedPath(pkiDir, serial);
        if (!File.Exists(path))
            throw new InvalidOperationException($"No issued certificate with serial {serial}.");
        var record = JsonSerializer.Deserialize<LeafIssueRecord>(File.ReadAllText(path))!;
        if (record.RevokedUtc != null)
            throw new InvalidOperationException($"Certificate {record.SerialNumber} is already revoked.");
        var slot = Enum.Parse<CaSlotKind>(record.IssuerSlot);
        // A wrong passphrase fails here, before the record changes.
        SealedKeyStore.UnsealKey(pkiDir, slot, pass).Dispose();

        record.RevokedUtc = DateTime.UtcNow;
        record.RevocationReason = reason.ToString();
        File.WriteAllText(path, JsonSerializer.Serialize(record, PkiHierarchyEngine.Json));
        new WormAuditLedger(pkiDir).Append("REVOKE", actor, record.SerialNumber, record.RevocationReason);
        PublishCrl(pkiDir, slot, pass, actor, RevokeCrlDays);
        return record;
    }

    public static byte[] PublishCrl(string pkiDir, CaSlotKind slot, byte[] pass, string actor, int days)
    {
        using var issuer = PkiHierarchyEngine.LoadCaWithKey(pkiDir, slot, pass);
        string crlPath = Path.Combine(pkiDir, "crl", slot + ".crl");
        BigInteger number = BigInteger.One;
        if (File.Exists(crlPath))
        {
            CertificateRevocationListBuilder.Load(File.ReadAllBytes(crlPath), out var last);
            number = last + 1;
        }

        var builder = new CertificateRevocationListBuilder();
        foreach (var file in Directory.GetFiles(Path.Combine(pkiDir, "issued"), "*.json"))
        {
            var record = JsonSerializer.Deserialize<LeafIssueRecord>(File.ReadAllText(file))!;
            if (record.IssuerSlot == slot.ToString() && record.RevokedUtc is DateTime revoked)
                builder.AddEntry(Convert.FromHexString(record.SerialNumber), new DateTimeOffset(revoked), Enum.Parse<X509RevocationReason>(record.RevocationReason!));
        }

        var now = DateTimeOffset.UtcNow;
        byte[] der = builder.Build(issuer, number, now.AddDays(days), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1, now);
        Directory.CreateDirectory(Path.GetDirectoryName(crlPath)!);
        File.WriteAllBytes(crlPath, der);
        new WormAuditLedger(pkiDir).Append("PUBLISH_CRL", actor, slot.ToString(), $"CRL number {number}");
        return der;
    }
}
