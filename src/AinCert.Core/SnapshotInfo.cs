namespace AinCert.Core;

public class SnapshotInfo
{
    public string SnapshotId { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public int FileCount { get; set; }
}
