/*
 * Capture modes, numbered implicitly 0 to 4 in the order declared.
 */
namespace Selnenia.Device.FaceAccess {
    public enum CaptureMode {
        Idle,
        Contiguous,
        Single,
        Prompt,
        ContiguousPrompt,
    }
}
