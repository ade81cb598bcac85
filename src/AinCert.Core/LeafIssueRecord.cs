namespace AinCert.Core;

/// <summary>issued/&lt;SERIAL&gt;.json: one issued leaf; revoke fills the last two fields.</summary>
public class LeafIssueRecord
{
    public string SerialNumber { get; set; } = "";
    public string Profile { get; set; } = "";
    public string IssuerSlot { get; set; } = "";
    public string CommonName { get; set; } = "";
    public List<string> Sans { get; set; } = new();
    public DateTime NotBefore { get; set; }
    public DateTime NotAfter { get; set; }
    public string Sha256Thumbprint { get; set; } = "";
    public string CertPath { get; set; } = "";
    public string PfxPath { get; set; } = "";
    public DateTime? RevokedUtc { get; set; }
    public string? RevocationReason { get; set; }
}
