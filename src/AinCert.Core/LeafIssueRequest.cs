namespace AinCert.Core;

public class LeafIssueRequest
{
    public LeafProfileKind Profile { get; set; }
    public string CommonName { get; set; } = "";
    public List<string> Sans { get; set; } = new();
    public int ValidityDays { get; set; }
    public int KeyBits { get; set; }
    public string Actor { get; set; } = "";
}
