namespace Fenvoria.Update;

/// <summary>The update feed's description of the latest release (camelCase JSON).</summary>
public sealed class ReleaseManifest
{
    public string Version { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    /// <summary>Hex SHA-256 of the package at DownloadUrl.</summary>
    public string Sha256 { get; set; } = "";
    public string? ReleaseNotesUrl { get; set; }
}
