using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AinCert.Core;

/// <summary>
/// Append-only audit ledger, audit/ledger.jsonl: one JSON entry a line, each carrying the previous
/// entry's hash and its own, so an edited or removed line breaks the chain.
/// </summary>
public class WormAuditLedger
{
    private const string GenesisHash = "GENESIS";

    private sealed record Entry(long Sequence, string TimestampUtc, string Action, string Actor, string Target, string Details, string PrevHash, string Hash);

    private readonly string _path;

    public WormAuditLedger(string pkiDir) => _path = Path.Combine(pkiDir, "audit", "ledger.jsonl");

    public void Append(string action, string actor, string target, string details)
    {
        var lines = File.Exists(_path) ? File.ReadAllLines(_path) : [];
        string prev = lines.Length > 0 ? JsonSerializer.Deserialize<Entry>(lines[^1])!.Hash : GenesisHash;
        var entry = new Entry(lines.Length + 1, DateTime.UtcNow.ToString("O"), action, actor, target, details, prev, "");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.AppendAllText(_path, JsonSerializer.Serialize(entry with { Hash = HashOf(entry) }) + "\n");
    }

    public VerificationResult VerifyIntegrity()
    {
        var result = new VerificationResult { Subject = _path };
        if (!File.Exists(_path))
        {
            result.Problems.Add($"No audit ledger at {_path}.");
            return result;
        }

        var lines = File.ReadAllLines(_path);
        string prev = GenesisHash;
        for (int i = 0; i < lines.Length; i++)
        {
            Entry? entry = null;
            try { entry = JsonSerializer.Deserialize<Entry>(lines[i]); }
            catch (JsonException) { }
            if (entry == null)
            {
                result.Problems.Add($"Entry {i + 1}: not a readable ledger entry.");
                continue;
            }
            if (entry.PrevHash != prev) result.Problems.Add($"Entry {i + 1}: previous-hash link is broken.");
            if (entry.Hash != HashOf(entry)) result.Problems.Add($"Entry {i + 1}: hash does not match its contents.");
            prev = entry.Hash;
        }
        result.Subject = $"{_path} ({lines.Length} entries)";
        result.Valid = result.Problems.Count == 0;
        return result;
    }

    // The hash covers every field but itself.
    private static string HashOf(Entry entry) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entry with { Hash = "" }))));
}
