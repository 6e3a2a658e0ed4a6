namespace AutoRipper.Services;

/// <summary>
/// One optical drive as the platform service reports it.
/// </summary>
public class OpticalDrive
{
    /// <summary>MakeMKV's source name for the drive, "disc:N".</summary>
    public string Id { get; set; } = "";
    /// <summary>"&lt;drive&gt; - [&lt;disc id&gt; - ]&lt;label&gt;", as the main window's drive list shows it.</summary>
    public string DisplayName { get; set; } = "";
    /// <summary>Drive letter (Windows) or device path, used by eject.</summary>
    public string Letter { get; set; } = "";
}
