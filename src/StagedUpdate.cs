/*
 * Records one staged installer: its version, local path, expected SHA-256 and source, plus an
 * attempt count and failure flag.
 */
namespace BountyTrainer.Client;

/// <summary>State of a staged update installer.</summary>
public sealed class StagedUpdate
{
    public string Version { get; set; } = "";
    public string InstallerPath { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public int Attempts { get; set; }
    public bool Failed { get; set; }
}
