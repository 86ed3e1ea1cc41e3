/*
 * Callback that receives an entered PIN as a string.
 */
namespace Selnenia.Device.FaceAccess {
    public delegate void PinCaptureHandler(string data);
}
