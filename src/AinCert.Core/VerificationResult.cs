namespace AinCert.Core;

/// <summary>Valid only when Problems is empty.</summary>
public class VerificationResult
{
    public bool Valid { get; set; }
    public string Subject { get; set; } = "";
    public List<string> Problems { get; set; } = new();
}
