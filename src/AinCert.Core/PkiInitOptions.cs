namespace AinCert.Core;

public class PkiInitOptions
{
    public int RootKeyBits { get; set; }
    public int IntermediateKeyBits { get; set; }
    public int KdfIterations { get; set; }
    public string Actor { get; set; } = "";
}
