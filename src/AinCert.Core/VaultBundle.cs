namespace AinCert.Core;

/// <summary>What export-vault-bundle writes: PEMs of the certificate, its key and its chain.</summary>
public class VaultBundle
{
    public string Subject { get; set; } = "";
    public string Sha256Thumbprint { get; set; } = "";
    public bool HasPrivateKey { get; set; }
    public string Certificate { get; set; } = "";
    public string? PrivateKey { get; set; }
    public List<string> CaChain { get; set; } = new();
}
