using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace AinCert.Core;

/// <summary>
/// Builds the Root + three intermediates hierarchy, issues leaves from it and verifies chains.
/// Layout under the pki folder: manifest.json, ca/&lt;Slot&gt;.cer, keys/&lt;Slot&gt;.key,
/// issued/&lt;SERIAL&gt;.json, crl/&lt;Slot&gt;.crl, audit/ledger.jsonl.
/// </summary>
public static class PkiHierarchyEngine
{
    // The name in the CLI's usage header.
    private const string AuthorityName = "SYVANIX Sovereign";

    internal const string CodeSigningEku = "1.3.6.1.5.5.7.3.3";
    private const string ServerAuthEku = "1.3.6.1.5.5.7.3.1";
    private const string ClientAuthEku = "1.3.6.1.5.5.7.3.2";

    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // ─── INIT HIERARCHY ─────────────────────────────────────────────────────

    public static PkiManifest InitHierarchy(string pkiDir, byte[] pass, PkiInitOptions opts)
    {
        string manifestPath = Path.Combine(pkiDir, "manifest.json");
        // An existing hierarchy is never overwritten: its keys would be lost.
        if (File.Exists(manifestPath))
            throw new InvalidOperationException($"A hierarchy already exists in {Path.GetFullPath(pkiDir)}.");
        foreach (var sub in new[] { "ca", "keys", "issued", "crl", "audit" })
            Directory.CreateDirectory(Path.Combine(pkiDir, sub));

        var manifest = new PkiManifest { AuthorityName = AuthorityName };
        var now = DateTimeOffset.UtcNow;

        using var rootKey = RSA.Create(opts.RootKeyBits);
        var rootReq = CaRequest(CaSlotKind.Root, rootKey, pathLength: false);
        using var root = rootReq.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(20));
        SaveCa(pkiDir, CaSlotKind.Root, root, rootKey, pass, opts.KdfIterations, manifest);

        foreach (var slot in new[] { CaSlotKind.CodeSigningCA, CaSlotKind.InternalTlsCA, CaSlotKind.AgentIdentityCA })
        {
            using var key = RSA.Create(opts.IntermediateKeyBits);
            var req = CaRequest(slot, key, pathLength: true);
            req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(root, true, false));
            using var cert = req.Create(root, now.AddMinutes(-5), now.AddYears(10), RandomSerial());
            SaveCa(pkiDir, slot, cert, key, pass, opts.KdfIterations, manifest);
        }

        File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, Json));
        new WormAuditLedger(pkiDir).Append("INIT_HIERARCHY", opts.Actor, AuthorityName, $"Root {manifest.CAs["Root"].Sha256Thumbprint}");
        return manifest;
    }

    private static CertificateRequest CaRequest(CaSlotKind slot, RSA key, bool pathLength)
    {
        var req = new CertificateRequest($"CN={AuthorityName} {slot}, O={AuthorityName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, pathLength, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        return req;
    }

    private static void SaveCa(string pkiDir, CaSlotKind slot, X509Certificate2 cert, RSA key, byte[] pass, int kdfIterations, PkiManifest manifest)
    {
        File.WriteAllBytes(CaCertPath(pkiDir, slot), cert.RawData);
        SealedKeyStore.SealKey(pkiDir, slot, key, pass, kdfIterations);
        manifest.CAs[slot.ToString()] = new CaRecord
        {
            Subject = cert.Subject,
            SerialNumber = cert.SerialNumber,
            Sha256Thumbprint = cert.GetCertHashString(HashAlgorithmName.SHA256),
            NotAfter = cert.NotAfter.ToUniversalTime()
        };
    }

    // ─── ISSUE CERTIFICATE ──────────────────────────────────────────────────

    public static (X509Certificate2 Certificate, LeafIssueRecord Record) IssueLeafCertificate(string pkiDir, byte[] pass, LeafIssueRequest request, string outDir, string? pfxPass)
    {
        var (slot, ekus) = request.Profile switch
        {
            LeafProfileKind.CodeSigning => (CaSlotKind.CodeSigningCA, new[] { CodeSigningEku }),
            LeafProfileKind.InternalTls => (CaSlotKind.InternalTlsCA, new[] { ServerAuthEku, ClientAuthEku }),
            _                           => (CaSlotKind.AgentIdentityCA, new[] { ClientAuthEku })
        };
        using var issuer = LoadCaWithKey(pkiDir, slot, pass);

        var name = new X500DistinguishedNameBuilder();
        name.AddCommonName(request.CommonName);
        using var key = RSA.Create(request.KeyBits);
        var req = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        var ekuOids = new OidCollection();
        foreach (var eku in ekus) ekuOids.Add(new Oid(eku));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(ekuOids, false));
        if (request.Sans.Count > 0)
        {
            var san = new SubjectAlternativeNameBuilder();
            foreach (var s in request.Sans)
            {
                if (IPAddress.TryParse(s, out var ip)) san.AddIpAddress(ip);
                else if (Uri.TryCreate(s, UriKind.Absolute, out var uri)) san.AddUri(uri);
                else san.AddDnsName(s);
            }
            req.CertificateExtensions.Add(san.Build());
        }
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(issuer, true, false));

        var now = DateTimeOffset.UtcNow;
        using var cert = req.Create(issuer, now.AddMinutes(-5), now.AddDays(request.ValidityDays), RandomSerial());
        var withKey = cert.CopyWithPrivateKey(key);

        Directory.CreateDirectory(outDir);
        string certPath = Path.GetFullPath(Path.Combine(outDir, cert.SerialNumber + ".cer"));
        string pfxPath = Path.ChangeExtension(certPath, ".pfx");
        File.WriteAllBytes(certPath, cert.RawData);
        File.WriteAllBytes(pfxPath, withKey.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, pfxPass));

        var record = new LeafIssueRecord
        {
            SerialNumber = cert.SerialNumber,
            Profile = request.Profile.ToString(),
            IssuerSlot = slot.ToString(),
            CommonName = request.CommonName,
            Sans = request.Sans,
            NotBefore = cert.NotBefore.ToUniversalTime(),
            NotAfter = cert.NotAfter.ToUniversalTime(),
            Sha256Thumbprint = cert.GetCertHashString(HashAlgorithmName.SHA256),
            CertPath = certPath,
            PfxPath = pfxPath
        };
        File.WriteAllText(IssuedPath(pkiDir, record.SerialNumber), JsonSerializer.Serialize(record, Json));
        new WormAuditLedger(pkiDir).Append("ISSUE_CERT", request.Actor, record.SerialNumber, $"{record.Profile} CN={record.CommonName}");
        return (withKey, record);
    }

    // ─── VERIFY ─────────────────────────────────────────────────────────────

    public static VerificationResult VerifyCertificateChain(X509Certificate2 cert, X509Certificate2 root, List<X509Certificate2> additional, string? requiredEku, byte[]? crl)
    {
        var result = new VerificationResult { Subject = cert.Subject };
        using var chain = new X509Chain();
        // Only the given root is trusted, never the machine's store; revocation comes from the CRL
        // handed in, not from the network.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(root);
        chain.ChainPolicy.ExtraStore.AddRange(additional.ToArray());
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (requiredEku != null) chain.ChainPolicy.ApplicationPolicy.Add(new Oid(requiredEku));

        if (!chain.Build(cert))
            foreach (var status in chain.ChainStatus)
                result.Problems.Add($"{status.Status}: {status.StatusInformation.Trim()}");

        if (crl != null && CertificateRevocationListBuilder.Load(crl, out _).RemoveEntry(cert.SerialNumberBytes.Span))
            result.Problems.Add($"Revoked: serial {cert.SerialNumber} is listed on the CRL.");

        result.Valid = result.Problems.Count == 0;
        return result;
    }

    // ─── Helpers ────────────────────────────────────────────────────────────

    internal static string CaCertPath(string pkiDir, CaSlotKind slot) => Path.Combine(pkiDir, "ca", slot + ".cer");

    internal static string IssuedPath(string pkiDir, string serial) => Path.Combine(pkiDir, "issued", serial.ToUpperInvariant() + ".json");

    internal static X509Certificate2 LoadCa(string pkiDir, CaSlotKind slot) => X509CertificateLoader.LoadCertificateFromFile(CaCertPath(pkiDir, slot));

    internal static X509Certificate2 LoadCaWithKey(string pkiDir, CaSlotKind slot, byte[] pass)
    {
        using var cert = LoadCa(pkiDir, slot);
        using var key = SealedKeyStore.UnsealKey(pkiDir, slot, pass);
        return cert.CopyWithPrivateKey(key);
    }

    // A positive serial with a non-zero first byte, so its hex form keeps all 16 bytes.
    private static byte[] RandomSerial()
    {
        byte[] serial = RandomNumberGenerator.GetBytes(16);
        serial[0] = (byte)((serial[0] & 0x7F) | 0x40);
        return serial;
    }
}
