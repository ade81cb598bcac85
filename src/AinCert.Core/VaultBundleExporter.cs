using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace AinCert.Core;

/// <summary>Packs a certificate, its private key and its chain as PEMs in one JSON bundle.</summary>
public static class VaultBundleExporter
{
    private const int BundleKdfIterations = 600000;

    public static VaultBundle ExportBundle(X509Certificate2 cert, List<X509Certificate2> chain, string? pass)
    {
        using var key = cert.GetRSAPrivateKey();
        return new VaultBundle
        {
            Subject = cert.Subject,
            Sha256Thumbprint = cert.GetCertHashString(HashAlgorithmName.SHA256),
            HasPrivateKey = cert.HasPrivateKey,
            Certificate = cert.ExportCertificatePem(),
            PrivateKey = key == null ? null
                : pass == null ? key.ExportPkcs8PrivateKeyPem()
                : key.ExportEncryptedPkcs8PrivateKeyPem(pass, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, BundleKdfIterations)),
            CaChain = chain.Select(c => c.ExportCertificatePem()).ToList()
        };
    }

    public static void WriteBundleFile(string path, VaultBundle bundle) =>
        File.WriteAllText(path, JsonSerializer.Serialize(bundle, PkiHierarchyEngine.Json));
}
