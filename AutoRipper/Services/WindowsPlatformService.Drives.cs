namespace AutoRipper.Services;

public partial class WindowsPlatformService
{
    /// <summary>
    /// The drives MakeMKV reports, so the ids are the "disc:N" names the engine passes back to it;
    /// Letter is the drive letter ("E:") that EjectDrive reads.
    /// </summary>
    public List<OpticalDrive> GetOpticalDrives() => PlatformCommands.ListMakeMkvDrives();
}
