/*
 * Callback with no arguments, raised when PIN entry is cancelled.
 */
namespace Selnenia.Device.FaceAccess {
    public delegate void PinInputCancellationHandler();
}
