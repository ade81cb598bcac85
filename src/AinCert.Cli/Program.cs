/*
 * Command-line front end for a private X.509 certificate authority. Main lowercases the first
 * argument as the command name, splits the remaining tokens into case-insensitive option values
 * and bare flags, and dispatches to one Cmd method per command. Each Cmd method fetches its
 * required options through Require and reads a CA passphrase as UTF-8 bytes when it needs one. It
 * then calls into the AinCert.Core services and prints the result as indented JSON on standard
 * output. Exceptions escaping a command become an ERROR line and exit code 1. Usage errors return
 * 2, a refused trust change returns 3, and verification commands return 1 when the result is not
 * valid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text;
using AinCert.Core;

namespace AinCert.Cli;

internal static class Program
{
    /// <summary>
    /// Every command serializes through this one options instance, so all JSON output is indented
    /// the same way.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static int Main(string[] args)
    {
        // With no arguments the usage text is printed and exit code 2 signals misuse; an explicit
        // -h or --help prints the same text but exits 0.
        if (args.Length == 0 || args[0] == "-h" || args[0] == "--help")
        {
            PrintUsage();
            return args.Length == 0 ? 2 : 0;
        }

        // Lowercased so command names match regardless of case, e.g. "Issue" still selects the
        // issue branch.
        string cmd = args[0].ToLowerInvariant();
        // ParseOptions keeps only option values and flags and drops positional words such as the
        // trust subcommand. That is why the trust branch also receives the raw tokens.
        var opts = ParseOptions(args.Skip(1).ToArray(), out var flags);

        try
        {
            return cmd switch
            {
                "init-hierarchy"       => CmdInitHierarchy(opts),
                "issue"                => CmdIssue(opts),
                "revoke"               => CmdRevoke(opts),
                "publish-crl"          => CmdPublishCrl(opts),
                "verify-cert"          => CmdVerifyCert(opts),
                "verify-pe"            => CmdVerifyPe(opts),
                "sign-pe"              => CmdSignPe(opts),
                "export-vault-bundle"  => CmdExportVaultBundle(opts),
                "audit-verify"         => CmdAuditVerify(opts),
                "snapshot"             => CmdSnapshot(opts),
                "rollback"             => CmdRollback(opts),
                "trust"                => CmdTrust(args.Skip(1).ToArray(), opts, flags),
                _                      => UnknownCommand(cmd)
            };
        }
        catch (Exception ex)
        {
            // Missing arguments from Require, bad numbers from int.Parse, unknown profiles, slots
            // or revocation reasons, and core failures all end here. Only the message is shown,
            // and the exit code is 1.
            Console.Error.WriteLine($"ERROR: {ex.Message}");
            return 1;
        }
    }

    // ─── INIT HIERARCHY ─────────────────────────────────────────────────────

    private static int CmdInitHierarchy(Dictionary<string, string> opts)
    {
        string pkiDir = Require(opts, "--pki-dir");
        byte[] pass = ReadPassphraseUtf8(opts, "--pass-env");

        try
        {
            // Omitted options fall back to a 4096-bit root key, 3072-bit intermediate keys and
            // 600000 KDF iterations. A non-numeric value makes int.Parse throw, which Main reports
            // as an error.
            var initOpts = new PkiInitOptions
            {
                RootKeyBits = opts.TryGetValue("--root-bits", out var rb) ? int.Parse(rb) : 4096,
                IntermediateKeyBits = opts.TryGetValue("--inter-bits", out var ib) ? int.Parse(ib) : 3072,
                KdfIterations = opts.TryGetValue("--kdf-iterations", out var kd) ? int.Parse(kd) : 600000,
                Actor = opts.GetValueOrDefault("--actor", "aincert-cli")
            };

            var manifest = PkiHierarchyEngine.InitHierarchy(pkiDir, pass, initOpts);

            var result = new 
            {
                Status = "OK",
                Authority = manifest.AuthorityName,
                PkiDir = Path.GetFullPath(pkiDir),
                RootThumbprint = manifest.CAs["Root"].Sha256Thumbprint,
                SlotsInitialized = manifest.CAs.Keys
            };
            Console.WriteLine(JsonSerializer.Serialize(result, JsonOpts));
            return 0;
        }
        finally
        {
            // Clears the passphrase bytes whether initialization returned or threw, so the secret
            // does not linger in the array.
            CryptographicOperations.ZeroMemory(pass);
        }
    }

    // ─── ISSUE CERTIFICATE ──────────────────────────────────────────────────

    private static int CmdIssue(Dictionary<string, string> opts)
    {
        string pkiDir = Require(opts, "--pki-dir");
        string profile = Require(opts, "--profile");
        string cn = Require(opts, "--cn");
        string outDir = Require(opts, "--out-dir");
        byte[] pass = ReadPassphraseUtf8(opts, "--pass-env");
        // If --pfx-pass-env names an unset variable, this throws. A variable that resolves to an
        // empty string gets through and is passed to the core call as null.
        string? pfxPass = opts.TryGetValue("--pfx-pass-env", out var pfxEnv)
            ? Environment.GetEnvironmentVariable(pfxEnv) ?? throw new InvalidOperationException($"Env var {pfxEnv} is empty.")
            : null;

        // Each profile has a long and a short spelling, compared after lowercasing; any other
        // value throws before the core service is called.
        LeafProfileKind kind = profile.ToLowerInvariant() switch
        {
            "codesign" or "code-signing" => LeafProfileKind.CodeSigning,
            "tls" or "internal-tls"      => LeafProfileKind.InternalTls,
            "agent" or "agent-identity"  => LeafProfileKind.AgentIdentity,
            _                            => throw new ArgumentException($"Unknown profile: {profile}")
        };

        var sans = new List<string>();
        if (opts.TryGetValue("--san", out var sanCsv) && !string.IsNullOrWhiteSpace(sanCsv))
        {
            // Splits the comma list, trimming each entry and dropping empties, so "host1, ,host2"
            // yields exactly two SANs; an absent or blank --san leaves the list empty.
            foreach (var s in sanCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                sans.Add(s);
        }

        try
        {
            // Defaults are 365 days of validity and a 3072-bit key when --days or --bits is
            // omitted.
            var request = new LeafIssueRequest
            {
                Profile = kind,
                CommonName = cn,
                Sans = sans,
                ValidityDays = opts.TryGetValue("--days", out var d) ? int.Parse(d) : 365,
                KeyBits = opts.TryGetValue("--bits", out var b) ? int.Parse(b) : 3072,
                Actor = opts.GetValueOrDefault("--actor", "aincert-cli")
            };

            var (leaf, record) = PkiHierarchyEngine.IssueLeafCertificate(pkiDir, pass, request, outDir, string.IsNullOrEmpty(pfxPass) ? null : pfxPass);
            // Only the issuance record is printed, so the returned certificate object is disposed
            // at once.
            leaf.Dispose();

            Console.WriteLine(JsonSerializer.Serialize(record, JsonOpts));
            return 0;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pass);
        }
    }

    // ─── REVOKE & CRL ───────────────────────────────────────────────────────

    private static int CmdRevoke(Dictionary<string, string> opts)
    {
        string pkiDir = Require(opts, "--pki-dir");
        string serial = Require(opts, "--serial");
        byte[] pass = ReadPassphraseUtf8(opts, "--pass-env");

        // Reason names are matched to the enum ignoring case, so "keyCompromise" selects
        // KeyCompromise. An unrecognized name throws. With no --reason the revocation uses
        // CessationOfOperation.
        var reason = opts.TryGetValue("--reason", out var r) ? Enum.Parse<X509RevocationReason>(r, true) : X509RevocationReason.CessationOfOperation;

        try
        {
            var record = RevocationAndOcspService.RevokeCertificate(pkiDir, pass, serial, reason, opts.GetValueOrDefault("--actor", "aincert-cli"));
            Console.WriteLine(JsonSerializer.Serialize(record, JsonOpts));
            return 0;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pass);
        }
    }

    private static int CmdPublishCrl(Dictionary<string, string> opts)
    {
        string pkiDir = Require(opts, "--pki-dir");
        string ca = Require(opts, "--ca");
        byte[] pass = ReadPassphraseUtf8(opts, "--pass-env");

        // The root slot is accepted here alongside the three intermediate slots, and both "tls"
        // and "internaltls" map to the TLS CA.
        CaSlotKind slot = ca.ToLowerInvariant() switch
        {
            "root"                          => CaSlotKind.Root,
            "codesign"                      => CaSlotKind.CodeSigningCA,
            "tls" or "internaltls"          => CaSlotKind.InternalTlsCA,
            "agent" or "agentidentity"      => CaSlotKind.AgentIdentityCA,
            _                               => throw new ArgumentException($"Unknown CA slot: {ca}")
        };

        try
        {
            var crlBytes = RevocationAndOcspService.PublishCrl(pkiDir, slot, pass, opts.GetValueOrDefault("--actor", "aincert-cli"), 7);
            // Only the slot name and the CRL's byte count are reported; the CRL bytes themselves
            // are not printed.
            Console.WriteLine(JsonSerializer.Serialize(new { Status = "OK", SlotPublished = slot.ToString(), CrlSizeBytes = crlBytes.Length }, JsonOpts));
            return 0;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pass);
        }
    }

    // ─── VERIFY COMMANDS ────────────────────────────────────────────────────

    private static int CmdVerifyCert(Dictionary<string, string> opts)
    {
        string certPath = Require(opts, "--cert");
        string rootPath = Require(opts, "--root");

        using var cert = X509CertificateLoader.LoadCertificateFromFile(certPath);
        using var root = X509CertificateLoader.LoadCertificateFromFile(rootPath);
        var additional = new List<X509Certificate2>();
        // The optional intermediate is added only when its path exists, so a mistyped --ca path is
        // silently ignored rather than reported.
        if (opts.TryGetValue("--ca", out var caPath) && File.Exists(caPath)) additional.Add(X509CertificateLoader.LoadCertificateFromFile(caPath));

        // Likewise a missing CRL file leaves crlBytes null, and an omitted --eku passes null as
        // the required usage.
        byte[]? crlBytes = (opts.TryGetValue("--crl", out var crlPath) && File.Exists(crlPath)) ? File.ReadAllBytes(crlPath) : null;
        string? requiredEku = opts.GetValueOrDefault("--eku");

        var result = PkiHierarchyEngine.VerifyCertificateChain(cert, root, additional, requiredEku, crlBytes);
        foreach (var a in additional) a.Dispose();

        Console.WriteLine(JsonSerializer.Serialize(result, JsonOpts));
        // Exit code mirrors the verdict: the full JSON result is printed either way, then 0 when
        // valid and 1 otherwise.
        return result.Valid ? 0 : 1;
    }

    private static int CmdVerifyPe(Dictionary<string, string> opts)
    {
        string filePath = Require(opts, "--file");
        using var root = X509CertificateLoader.LoadCertificateFromFile(Require(opts, "--root"));
        var additional = new List<X509Certificate2>();
        if (opts.TryGetValue("--ca", out var caPath) && File.Exists(caPath)) additional.Add(X509CertificateLoader.LoadCertificateFromFile(caPath));
        // Same optional --ca and --crl handling as verify-cert, but no EKU option is read for PE
        // verification.
        byte[]? crlBytes = (opts.TryGetValue("--crl", out var crlPath) && File.Exists(crlPath)) ? File.ReadAllBytes(crlPath) : null;

        var result = AuthenticodePeVerifier.VerifyPeSignature(filePath, root, additional, crlBytes);
        foreach (var a in additional) a.Dispose();

        Console.WriteLine(JsonSerializer.Serialize(result, JsonOpts));
        return result.Valid ? 0 : 1;
    }

    // ─── AUTHENTICODE SIGNING ───────────────────────────────────────────────

    private static int CmdSignPe(Dictionary<string, string> opts)
    {
        string pkiDir = Require(opts, "--pki-dir");
        string file = Require(opts, "--file");
        byte[] pass = ReadPassphraseUtf8(opts, "--pass-env");
        string cn = opts.GetValueOrDefault("--cn", "SYVANIX Global Intelligence Release Signing");
        string? tsUrl = opts.GetValueOrDefault("--timestamp-url"); // Optional timestamping

        try
        {
            // A missing --timestamp-url passes null. The exit code follows the Valid field of the
            // signing result, not merely the absence of an exception.
            var res = AuthenticodePeVerifier.SignPeBinaryWithSignTool(pkiDir, pass, file, cn, tsUrl, opts.GetValueOrDefault("--actor", "aincert-cli"));
            Console.WriteLine(JsonSerializer.Serialize(res, JsonOpts));
            return res.Valid ? 0 : 1;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pass);
        }
    }

    // ─── VAULT BUNDLE EXPORT ────────────────────────────────────────────────

    private static int CmdExportVaultBundle(Dictionary<string, string> opts)
    {
        string certFile = Require(opts, "--cert"); // Can be .cer or .pfx
        string outFile = Require(opts, "--out");
        string? pfxPass = opts.TryGetValue("--pfx-pass-env", out var pe) ? Environment.GetEnvironmentVariable(pe) : null;

        X509Certificate2 cert;
        // The extension, compared ignoring case, chooses the loader. Files ending in .pfx or .p12
        // are read as PKCS#12 with the key marked exportable, using an empty password when no
        // --pfx-pass-env is given. Anything else is read as a plain certificate.
        if (certFile.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase) || certFile.EndsWith(".p12", StringComparison.OrdinalIgnoreCase))
            cert = X509CertificateLoader.LoadPkcs12FromFile(certFile, pfxPass ?? string.Empty, X509KeyStorageFlags.Exportable);
        else
            cert = X509CertificateLoader.LoadCertificateFromFile(certFile);

        using (cert)
        {
            var chain = new List<X509Certificate2>();
            // Chain order is intermediate first, then root, each included only if its file exists.
            if (opts.TryGetValue("--ca", out var caP) && File.Exists(caP)) chain.Add(X509CertificateLoader.LoadCertificateFromFile(caP));
            if (opts.TryGetValue("--root", out var rootP) && File.Exists(rootP)) chain.Add(X509CertificateLoader.LoadCertificateFromFile(rootP));

            // The bundle password comes from the variable named by --bundle-pass-env. It falls
            // back to the PFX password when that option is absent or its variable is unset, and an
            // empty result is passed as null.
            string? bundlePass = opts.TryGetValue("--bundle-pass-env", out var bpe) ? (Environment.GetEnvironmentVariable(bpe) ?? pfxPass) : pfxPass;
            var payload = VaultBundleExporter.ExportBundle(cert, chain, string.IsNullOrEmpty(bundlePass) ? null : bundlePass);
            // Chain certificates are disposed right after export; the values printed below are
            // read from the returned payload.
            foreach (var c in chain) c.Dispose();

            VaultBundleExporter.WriteBundleFile(outFile, payload);
            Console.WriteLine(JsonSerializer.Serialize(new { Status = "OK", BundlePath = outFile, Subject = payload.Subject, Thumbprint = payload.Sha256Thumbprint, HasPrivateKey = payload.HasPrivateKey }, JsonOpts));
        }
        return 0;
    }

    // ─── AUDIT & ATOMIC ROLLBACK ────────────────────────────────────────────

    private static int CmdAuditVerify(Dictionary<string, string> opts)
    {
        string pkiDir = Require(opts, "--pki-dir");
        var ledger = new WormAuditLedger(pkiDir);
        // Exit code follows the ledger's integrity verdict, with the full result printed
        // regardless.
        var res = ledger.VerifyIntegrity();
        Console.WriteLine(JsonSerializer.Serialize(res, JsonOpts));
        return res.Valid ? 0 : 1;
    }

    private static int CmdSnapshot(Dictionary<string, string> opts)
    {
        string pkiDir = Require(opts, "--pki-dir");
        string? id = opts.GetValueOrDefault("--id");
        // When --id is omitted, null is passed through to the snapshot call.
        var snap = SealedKeyStore.CreateSnapshot(pkiDir, id);
        Console.WriteLine(JsonSerializer.Serialize(snap, JsonOpts));
        return 0;
    }

    private static int CmdRollback(Dictionary<string, string> opts)
    {
        string pkiDir = Require(opts, "--pki-dir");
        string snapId = Require(opts, "--snapshot");
        SealedKeyStore.RollbackToSnapshot(pkiDir, snapId);
        // The ledger entry is appended only after RollbackToSnapshot returns, so a rollback that
        // throws leaves no ROLLBACK entry.
        new WormAuditLedger(pkiDir).Append("ROLLBACK", "aincert-cli", snapId, "Atomic <1s rollback completed");
        Console.WriteLine(JsonSerializer.Serialize(new { Status = "OK", RestoredSnapshot = snapId }, JsonOpts));
        return 0;
    }

    // ─── OS TRUST MANAGEMENT ────────────────────────────────────────────────

    private static int CmdTrust(string[] rest, Dictionary<string, string> opts, List<string> flags)
    {
        // With no subcommand (nothing, or an option first) the command defaults to the read-only "status".
        string sub = rest.Length > 0 && !rest[0].StartsWith("--", StringComparison.Ordinal) ? rest[0].ToLowerInvariant() : "status";
        // --root is required and loaded for every subcommand, including the read-only status.
        string rootPath = Require(opts, "--root");
        using var rootCert = X509CertificateLoader.LoadCertificateFromFile(rootPath);

        if (sub == "status")
        {
            bool installed = false;
            // The store is consulted only on Windows; on other platforms status always reports not
            // trusted with scope IsolatedFileOnly.
            if (OperatingSystem.IsWindows())
            {
                using var readStore = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                readStore.Open(OpenFlags.ReadOnly);
                // Matches on the certificate's Thumbprint property, the SHA-1 hex form. validOnly
                // is false, so copies that would not validate still count as installed.
                installed = readStore.Certificates.Find(X509FindType.FindByThumbprint, rootCert.Thumbprint, false).Count > 0;
            }
            Console.WriteLine(JsonSerializer.Serialize(new { Subject = rootCert.Subject, Thumbprint = rootCert.Thumbprint, IsTrusted = installed, TrustScope = installed ? "CurrentUser\\Root" : "IsolatedFileOnly" }, JsonOpts));
            return 0;
        }

        // The flag is checked before the platform test, so a non-Windows run without it gets exit
        // code 3 rather than 1. It must be given as a bare flag: if a non-option token follows it,
        // ParseOptions stores that token as its value and the check fails.
        if (!flags.Contains("--confirm-user-root-store"))
        {
            Console.Error.WriteLine("REFUSED: Modifying CurrentUser\\Root requires explicit --confirm-user-root-store flag.");
            return 3;
        }

        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("Store install/uninstall is Windows-specific.");
            return 1;
        }

        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);

        if (sub == "install")
        {
            // Adding only when no certificate with the same thumbprint exists lets install be
            // repeated without creating duplicates.
            if (store.Certificates.Find(X509FindType.FindByThumbprint, rootCert.Thumbprint, false).Count == 0)
                store.Add(rootCert);
            Console.WriteLine("OK: Installed Root CA in CurrentUser\\Root.");
            return 0;
        }
        if (sub == "uninstall")
        {
            // Removes every certificate with a matching thumbprint, and reports OK even when none
            // was present.
            foreach (var c in store.Certificates.Find(X509FindType.FindByThumbprint, rootCert.Thumbprint, false))
                store.Remove(c);
            Console.WriteLine("OK: Removed Root CA from CurrentUser\\Root.");
            return 0;
        }

        // Any other subcommand returns 2, reached only after the confirmation flag and the store
        // open have succeeded.
        return 2;
    }

    // ─── Helpers ────────────────────────────────────────────────────────────

    private static int UnknownCommand(string cmd)
    {
        // The error goes to standard error and the usage to standard output, returning the same 2
        // as a bare invocation.
        Console.Error.WriteLine($"Unknown command: {cmd}");
        PrintUsage();
        return 2;
    }

    private static string Require(Dictionary<string, string> opts, string key)
    {
        // Whitespace-only values count as missing; the thrown ArgumentException reaches Main and
        // becomes exit code 1.
        if (!opts.TryGetValue(key, out var v) || string.IsNullOrWhiteSpace(v))
            throw new ArgumentException($"Missing required argument: {key}");
        return v;
    }

    private static byte[] ReadPassphraseUtf8(Dictionary<string, string> opts, string flag)
    {
        // The environment variable named by the flag takes precedence over --pass-file. If the
        // flag is given but the variable is unset or empty, this throws instead of falling back to
        // the file.
        if (opts.TryGetValue(flag, out var envVar))
        {
            var val = Environment.GetEnvironmentVariable(envVar);
            if (string.IsNullOrEmpty(val))
                throw new InvalidOperationException($"Environment variable '{envVar}' is not set or empty.");
            return Encoding.UTF8.GetBytes(val);
        }
        // A pass file is used only if it exists. Trailing CR and LF characters are trimmed, so a
        // file ending in a newline yields the same bytes as the bare passphrase. A missing file
        // falls through to the error below.
        if (opts.TryGetValue("--pass-file", out var passFile) && File.Exists(passFile))
            return Encoding.UTF8.GetBytes(File.ReadAllText(passFile, Encoding.UTF8).TrimEnd('\r', '\n'));

        throw new ArgumentException($"Missing passphrase source ({flag} <ENV_NAME>).");
    }

    /// <summary>
    /// Keys compare ignoring case, and a repeated option keeps its last value. Trace: "--pki-dir p
    /// --confirm-user-root-store --root r" gives --pki-dir=p and --root=r plus one flag, because
    /// the token after the flag starts with "--". Tokens that do not follow an option are skipped.
    /// </summary>
    private static Dictionary<string, string> ParseOptions(string[] args, out List<string> flags)
    {
        var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        flags = new List<string>();

        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                // A token is taken as a value only if it exists and does not itself start with
                // "--", so a value beginning with "--" cannot be passed.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    opts[arg] = args[i + 1];
                    i++;
                }
                else
                {
                    // An option at the end of the list, or one directly followed by another
                    // option, is recorded as a bare flag.
                    flags.Add(arg);
                }
            }
        }
        return opts;
    }

    private static void PrintUsage()
    {
        // In this raw string literal, whitespace up to the closing quotes' indentation is stripped
        // from each line.
        Console.WriteLine("""
        aincert v1.0.0 — SYVANIX Sovereign X.509 PKI CLI
        Commands:
          init-hierarchy --pki-dir <dir> --pass-env <ENV> [--kdf-iterations N]
          issue --pki-dir <dir> --pass-env <ENV> --profile <codesign|tls|agent> --cn <cn> [--san <csv>] --out-dir <dir> [--pfx-pass-env ENV]
          revoke --pki-dir <dir> --pass-env <ENV> --serial <hex> [--reason keyCompromise|superseded|cessationOfOperation]
          publish-crl --pki-dir <dir> --pass-env <ENV> --ca <codesign|tls|agent>
          verify-cert --cert <path> --root <root.cer> [--ca <inter.cer>] [--eku <oid>] [--crl <crl>]
          verify-pe --file <exe> --root <root.cer> [--ca <inter.cer>]
          sign-pe --pki-dir <dir> --pass-env <ENV> --file <exe> [--cn <cn>] [--timestamp-url <url>]
          export-vault-bundle --cert <cer|pfx> --out <bundle.json> [--ca <inter>] [--root <root>] [--pfx-pass-env ENV]
          audit-verify --pki-dir <dir>
          snapshot --pki-dir <dir> [--id <snapId>]
          rollback --pki-dir <dir> --snapshot <snapId>
          trust <status|install|uninstall> --root <root.cer> [--confirm-user-root-store]
        """);
    }
}
