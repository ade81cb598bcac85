namespace AinCert.Core;

public class CaRecord
{
    public string Subject { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string Sha256Thumbprint { get; set; } = "";
    public DateTime NotAfter { get; set; }
}
