using System.Diagnostics;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace AinCert.Core;

/// <summary>
/// Authenticode: verifies the PKCS#7 signature embedded in a PE file's certificate table, and signs
/// a PE file by running signtool with a code-signing leaf issued for the purpose.
/// </summary>
public static class AuthenticodePeVerifier
{
    private const ushort WinCertTypePkcsSignedData = 0x0002;

    // ─── VERIFY ─────────────────────────────────────────────────────────────

    public static VerificationResult VerifyPeSignature(string filePath, X509Certificate2 root, List<X509Certificate2> additional, byte[]? crl)
    {
        byte[] pe = File.ReadAllBytes(filePath);
        var result = new VerificationResult { Subject = filePath };
        try
        {
            if (pe.Length < 0x40 || BitConverter.ToUInt16(pe, 0) != 0x5A4D)
                throw new InvalidDataException("Not a PE file (no MZ header).");
            int peHeader = BitConverter.ToInt32(pe, 0x3C);
            if (BitConverter.ToUInt32(pe, peHeader) != 0x00004550)
                throw new InvalidDataException("Not a PE file (no PE signature).");
            int optional = peHeader + 24;
            int checksumField = optional + 64;
            // Data directory 4 is the certificate table; PE32+ has 16 more bytes of header before the directories.
            int certDirEntry = optional + (BitConverter.ToUInt16(pe, optional) == 0x20B ? 112 : 96) + 4 * 8;
            int tableOffset = BitConverter.ToInt32(pe, certDirEntry);
            int tableSize = BitConverter.ToInt32(pe, certDirEntry + 4);
            if (tableSize == 0)
                throw new InvalidDataException("The file is not signed (empty certificate table).");

            // WIN_CERTIFICATE: dwLength, wRevision, wCertificateType, then the PKCS#7 SignedData.
            int length = BitConverter.ToInt32(pe, tableOffset);
            if (BitConverter.ToUInt16(pe, tableOffset + 6) != WinCertTypePkcsSignedData)
                throw new InvalidDataException("The certificate table holds no PKCS#7 signature.");
            var cms = new SignedCms();
            cms.Decode(pe.AsSpan(tableOffset + 8, length - 8));
            cms.CheckSignature(true);

            // SpcIndirectDataContent ::= SEQUENCE { data, messageDigest DigestInfo }
            var content = new AsnReader(cms.ContentInfo.Content, AsnEncodingRules.BER).ReadSequence();
            content.ReadEncodedValue();
            var digestInfo = content.ReadSequence();
            string digestOid = digestInfo.ReadSequence().ReadObjectIdentifier();
            byte[] signedDigest = digestInfo.ReadOctetString();

            // The Authenticode hash skips the checksum, the certificate-table entry and the table.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.FromOid(digestOid));
            hash.AppendData(pe, 0, checksumField);
            hash.AppendData(pe, checksumField + 4, certDirEntry - checksumField - 4);
            hash.AppendData(pe, certDirEntry + 8, tableOffset - certDirEntry - 8);
            hash.AppendData(pe, tableOffset + tableSize, pe.Length - tableOffset - tableSize);
            if (!CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), signedDigest))
                result.Problems.Add("The Authenticode hash of the file does not match the signed digest: it was altered after signing.");

            var signer = cms.SignerInfos[0].Certificate ?? throw new InvalidDataException("The signature carries no signer certificate.");
            result.Subject = signer.Subject;
            var chainVerdict = PkiHierarchyEngine.VerifyCertificateChain(signer, root, [.. additional, .. cms.Certificates], PkiHierarchyEngine.CodeSigningEku, crl);
            result.Problems.AddRange(chainVerdict.Problems);
        }
        catch (Exception ex) when (ex is InvalidDataException or CryptographicException or AsnContentException or ArgumentException)
        {
            result.Problems.Add(ex.Message);
        }
        result.Valid = result.Problems.Count == 0;
        return result;
    }

    // ─── SIGN ───────────────────────────────────────────────────────────────

    public static VerificationResult SignPeBinaryWithSignTool(string pkiDir, byte[] pass, string filePath, string cn, string? tsUrl, string actor)
    {
        string tempDir = Path.Combine(Path.GetTempPath(), "aincert-sign-" + Guid.NewGuid().ToString("N"));
        string pfxPass = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        try
        {
            var request = new LeafIssueRequest { Profile = LeafProfileKind.CodeSigning, CommonName = cn, ValidityDays = 365, KeyBits = 3072, Actor = actor };
            var (leaf, record) = PkiHierarchyEngine.IssueLeafCertificate(pkiDir, pass, request, tempDir, pfxPass);
            leaf.Dispose();

            var psi = new ProcessStartInfo("signtool") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { "sign", "/fd", "SHA256", "/f", record.PfxPath, "/p", pfxPass }) psi.ArgumentList.Add(arg);
            if (tsUrl != null)
                foreach (var arg in new[] { "/tr", tsUrl, "/td", "SHA256" }) psi.ArgumentList.Add(arg);
            psi.ArgumentList.Add(filePath);

            using var signtool = Process.Start(psi)!;
            var stderr = signtool.StandardError.ReadToEndAsync();
            string output = signtool.StandardOutput.ReadToEnd() + stderr.Result;
            signtool.WaitForExit();
            if (signtool.ExitCode != 0)
                throw new InvalidOperationException($"signtool exited with {signtool.ExitCode}: {output.Trim()}");
            new WormAuditLedger(pkiDir).Append("SIGN_PE", actor, Path.GetFullPath(filePath), $"Signed with leaf {record.SerialNumber}");
        }
        finally
        {
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
        }

        using var root = PkiHierarchyEngine.LoadCa(pkiDir, CaSlotKind.Root);
        using var ca = PkiHierarchyEngine.LoadCa(pkiDir, CaSlotKind.CodeSigningCA);
        return VerifyPeSignature(filePath, root, [ca], null);
    }
}
