namespace AutoRipper.Services;

/// <summary>
/// The update server's reply to /api/update/latest; property names are the JSON's own lower-case
/// names.
/// </summary>
public class UpdateInfo
{
    public string version { get; set; } = "";
    public bool mandatory { get; set; }
    public string? notes { get; set; }
    public UpdateDownloads? downloads { get; set; }
}

/// <summary>Download URL of the update per operating system.</summary>
public class UpdateDownloads
{
    public string? windows { get; set; }
    public string? linux { get; set; }
    public string? macos { get; set; }
}
