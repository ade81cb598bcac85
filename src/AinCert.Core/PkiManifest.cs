namespace AinCert.Core;

/// <summary>manifest.json: the authority and its CAs, keyed by slot name.</summary>
public class PkiManifest
{
    public string AuthorityName { get; set; } = "";
    public Dictionary<string, CaRecord> CAs { get; set; } = new();
}
