using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using AinCert.Cli;
using Xunit;

// The tests swap Console.Out and environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AinCert.Tests;

/// <summary>Each job run as a user types it, through Program.Main, on a small hierarchy in a temp folder.</summary>
public class CliTests : IDisposable
{
    private const string ServerAuth = "1.3.6.1.5.5.7.3.1";
    private readonly string _dir = Directory.CreateTempSubdirectory("aincert-test-").FullName;
    private string Pki => Path.Combine(_dir, "pki");
    private string Out => Path.Combine(_dir, "out");
    private string Ca(string slot) => Path.Combine(Pki, "ca", slot + ".cer");

    public CliTests()
    {
        Environment.SetEnvironmentVariable("TEST_PKI_PASS", "correct horse");
        Environment.SetEnvironmentVariable("TEST_PFX_PASS", "pfx secret");
        Environment.SetEnvironmentVariable("TEST_WRONG_PASS", "wrong");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private static (int Code, string Stdout, string Stderr) Run(params string[] args)
    {
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        Console.SetOut(stdout);
        Console.SetError(stderr);
        try { return (Program.Main(args), stdout.ToString(), stderr.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
    }

    private static JsonElement Json(string stdout) => JsonDocument.Parse(stdout).RootElement;

    private JsonElement Init(string pki)
    {
        var (code, stdout, stderr) = Run("init-hierarchy", "--pki-dir", pki, "--pass-env", "TEST_PKI_PASS", "--root-bits", "2048", "--inter-bits", "2048", "--kdf-iterations", "1000");
        Assert.True(code == 0, stderr);
        return Json(stdout);
    }

    private JsonElement Issue(string profile, string cn, params string[] extra)
    {
        var (code, stdout, stderr) = Run(["issue", "--pki-dir", Pki, "--pass-env", "TEST_PKI_PASS", "--profile", profile, "--cn", cn, "--out-dir", Out, "--bits", "2048", .. extra]);
        Assert.True(code == 0, stderr);
        return Json(stdout);
    }

    [Fact]
    public void InitHierarchy_MakesFourCas_AndRefusesAFolderThatHasOne()
    {
        var result = Init(Pki);

        using var root = X509CertificateLoader.LoadCertificateFromFile(Ca("Root"));
        Assert.Equal(root.GetCertHashString(HashAlgorithmName.SHA256), result.GetProperty("RootThumbprint").GetString());
        Assert.Equal(["Root", "CodeSigningCA", "InternalTlsCA", "AgentIdentityCA"], result.GetProperty("SlotsInitialized").EnumerateArray().Select(e => e.GetString()));
        var (code, _, stderr) = Run("init-hierarchy", "--pki-dir", Pki, "--pass-env", "TEST_PKI_PASS");
        Assert.Equal(1, code);
        Assert.Contains("already exists", stderr);
    }

    [Fact]
    public void Issue_TlsLeafHasItsCaEkuAndSans_WrongPassphraseAndUnknownProfileFail()
    {
        Init(Pki);
        var record = Issue("tls", "host.example", "--san", "host.example, 10.1.2.3", "--pfx-pass-env", "TEST_PFX_PASS");

        using var leaf = X509CertificateLoader.LoadPkcs12FromFile(record.GetProperty("PfxPath").GetString()!, "pfx secret");
        Assert.True(leaf.HasPrivateKey);
        Assert.Equal("CN=SYVANIX Sovereign InternalTlsCA, O=SYVANIX Sovereign", leaf.Issuer);
        var ekus = leaf.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single().EnhancedKeyUsages;
        Assert.Equal([ServerAuth, "1.3.6.1.5.5.7.3.2"], ekus.Cast<Oid>().Select(o => o.Value));
        var san = leaf.Extensions.OfType<X509SubjectAlternativeNameExtension>().Single();
        Assert.Equal(["host.example"], san.EnumerateDnsNames());
        Assert.Equal("10.1.2.3", san.EnumerateIPAddresses().Single().ToString());

        var (code, _, stderr) = Run("issue", "--pki-dir", Pki, "--pass-env", "TEST_WRONG_PASS", "--profile", "agent", "--cn", "x", "--out-dir", Out);
        Assert.Equal(1, code);
        Assert.Contains("password may be incorrect", stderr);
        Assert.Equal(1, Run("issue", "--pki-dir", Pki, "--pass-env", "TEST_PKI_PASS", "--profile", "email", "--cn", "x", "--out-dir", Out).Code);
    }

    [Fact]
    public void VerifyCert_ChecksRootEkuAndCrl_RevokeAndPublishCrlListTheLeaf()
    {
        Init(Pki);
        string serial = Issue("tls", "svc.internal").GetProperty("SerialNumber").GetString()!;
        string cert = Path.Combine(Out, serial + ".cer");
        string crl = Path.Combine(Pki, "crl", "InternalTlsCA.crl");
        string[] verify = ["verify-cert", "--cert", cert, "--root", Ca("Root"), "--ca", Ca("InternalTlsCA")];

        Assert.Equal(0, Run([.. verify, "--eku", ServerAuth]).Code);
        Assert.Equal(1, Run([.. verify, "--eku", "1.3.6.1.5.5.7.3.3"]).Code);
        Init(Path.Combine(_dir, "other"));
        Assert.Equal(1, Run("verify-cert", "--cert", cert, "--root", Path.Combine(_dir, "other", "ca", "Root.cer"), "--ca", Ca("InternalTlsCA")).Code);

        string[] revoke = ["revoke", "--pki-dir", Pki, "--pass-env", "TEST_PKI_PASS", "--serial", serial.ToLowerInvariant(), "--reason", "keycompromise"];
        Assert.Equal(1, Run([.. revoke[..3], "--pass-env", "TEST_WRONG_PASS", .. revoke[5..]]).Code);
        var (code, stdout, _) = Run(revoke);
        Assert.Equal(0, code);
        Assert.Equal("KeyCompromise", Json(stdout).GetProperty("RevocationReason").GetString());
        Assert.Equal(1, Run(revoke).Code);
        Assert.Equal(1, Run("revoke", "--pki-dir", Pki, "--pass-env", "TEST_PKI_PASS", "--serial", "ABCDEF").Code);

        Assert.Equal(0, Run("publish-crl", "--pki-dir", Pki, "--pass-env", "TEST_PKI_PASS", "--ca", "tls").Code);
        CertificateRevocationListBuilder.Load(File.ReadAllBytes(crl), out var crlNumber);
        Assert.Equal(2, (int)crlNumber);
        (code, stdout, _) = Run([.. verify, "--crl", crl]);
        Assert.Equal(1, code);
        Assert.Contains("Revoked", stdout);
    }

    // Needs stubs/ on PATH for signtool, as README's test command sets it.
    [Fact]
    public void SignPe_SignsSoVerifyPePasses_AlteredUnsignedAndRevokedFail()
    {
        Init(Pki);
        string unsigned = Path.Combine(_dir, "unsigned.dll");
        string signedFile = Path.Combine(_dir, "app.dll");
        File.Copy(typeof(Program).Assembly.Location, unsigned);
        File.Copy(unsigned, signedFile);
        var (code, stdout, stderr) = Run("sign-pe", "--pki-dir", Pki, "--pass-env", "TEST_PKI_PASS", "--file", signedFile, "--cn", "Test Release Signing");
        Assert.True(code == 0, stderr + stdout);

        string[] verify = ["verify-pe", "--root", Ca("Root"), "--ca", Ca("CodeSigningCA"), "--file"];
        Assert.Equal(0, Run([.. verify, signedFile]).Code);
        Assert.Equal(1, Run([.. verify, unsigned]).Code);

        string altered = Path.Combine(_dir, "altered.dll");
        byte[] bytes = File.ReadAllBytes(signedFile);
        bytes[1024] ^= 0xFF;
        File.WriteAllBytes(altered, bytes);
        (code, stdout, _) = Run([.. verify, altered]);
        Assert.Equal(1, code);
        Assert.Contains("altered", stdout);

        string serial = Path.GetFileNameWithoutExtension(Directory.GetFiles(Path.Combine(Pki, "issued")).Single());
        Assert.Equal(0, Run("revoke", "--pki-dir", Pki, "--pass-env", "TEST_PKI_PASS", "--serial", serial).Code);
        Assert.Equal(1, Run([.. verify[..^1], "--crl", Path.Combine(Pki, "crl", "CodeSigningCA.crl"), "--file", signedFile]).Code);
    }

    [Fact]
    public void ExportVaultBundle_EncryptsTheKeyUnderTheBundlePassword_CerHasNoKey()
    {
        Init(Pki);
        var record = Issue("agent", "agent-7", "--pfx-pass-env", "TEST_PFX_PASS");
        string bundlePath = Path.Combine(_dir, "bundle.json");
        Environment.SetEnvironmentVariable("TEST_BUNDLE_PASS", "bundle secret");

        var (code, _, stderr) = Run("export-vault-bundle", "--cert", record.GetProperty("PfxPath").GetString()!, "--out", bundlePath, "--ca", Ca("AgentIdentityCA"), "--root", Ca("Root"), "--pfx-pass-env", "TEST_PFX_PASS", "--bundle-pass-env", "TEST_BUNDLE_PASS");
        Assert.True(code == 0, stderr);
        var bundle = Json(File.ReadAllText(bundlePath));
        string keyPem = bundle.GetProperty("PrivateKey").GetString()!;
        Assert.StartsWith("-----BEGIN ENCRYPTED PRIVATE KEY-----", keyPem);
        using var key = RSA.Create();
        key.ImportFromEncryptedPem(keyPem, "bundle secret");
        using var cert = X509Certificate2.CreateFromPem(bundle.GetProperty("Certificate").GetString());
        Assert.Equal(cert.PublicKey.ExportSubjectPublicKeyInfo(), key.ExportSubjectPublicKeyInfo());

        var (cerCode, stdout, _) = Run("export-vault-bundle", "--cert", record.GetProperty("CertPath").GetString()!, "--out", bundlePath);
        Assert.Equal(0, cerCode);
        Assert.False(Json(stdout).GetProperty("HasPrivateKey").GetBoolean());
    }

    [Fact]
    public void AuditSnapshotRollback_ChainDetectsAnEdit_RollbackDropsLaterLeaves()
    {
        Init(Pki);
        Issue("agent", "a1");
        Issue("agent", "a2");
        var (code, stdout, _) = Run("audit-verify", "--pki-dir", Pki);
        Assert.Equal(0, code);
        Assert.Contains("(3 entries)", stdout);

        Assert.Equal(0, Run("snapshot", "--pki-dir", Pki, "--id", "s1").Code);
        Assert.Equal(1, Run("snapshot", "--pki-dir", Pki, "--id", "s1").Code);
        string third = Issue("agent", "a3").GetProperty("SerialNumber").GetString()!;
        Assert.Equal(1, Run("rollback", "--pki-dir", Pki, "--snapshot", "missing").Code);
        Assert.Equal(0, Run("rollback", "--pki-dir", Pki, "--snapshot", "s1").Code);
        Assert.False(File.Exists(Path.Combine(Pki, "issued", third + ".json")));
        Assert.Equal(0, Run("audit-verify", "--pki-dir", Pki).Code);

        string ledger = Path.Combine(Pki, "audit", "ledger.jsonl");
        var lines = File.ReadAllLines(ledger);
        lines[1] = lines[1].Replace("CN=a1", "CN=b1");
        File.WriteAllLines(ledger, lines);
        (code, stdout, _) = Run("audit-verify", "--pki-dir", Pki);
        Assert.Equal(1, code);
        Assert.Contains("Entry 2:", stdout);
    }

    [Fact]
    public void Trust_DefaultsToStatusAndRefusesInstallWithoutConfirmation_UsageExitCodes()
    {
        Init(Pki);
        var (code, stdout, _) = Run("trust", "--root", Ca("Root"));
        Assert.Equal(0, code);
        Assert.Equal("IsolatedFileOnly", Json(stdout).GetProperty("TrustScope").GetString());
        Assert.Equal(3, Run("trust", "install", "--root", Ca("Root")).Code);
        Assert.Equal(2, Run().Code);
        Assert.Equal(0, Run("--help").Code);
        Assert.Equal(2, Run("frobnicate").Code);
    }
}
