namespace AutoRipper.Classes;

/// <summary>
/// What runs right now, read when a main window closes: a disc rip (CurrentlyRetrieving) and a
/// transcode (CurrentlyEncoding).
/// </summary>
public static class OperationsData
{
    public static bool CurrentlyRetrieving { get; set; }
    public static bool CurrentlyEncoding { get; set; }
}
