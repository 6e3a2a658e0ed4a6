/*
 * Responses to a failed transcode: resume, skip, or cancel all.
 */
namespace AutoRipper
{
    public enum TranscodeFailAction
    {
        Resume,
        Skip,
        CancelAll
    }
}
