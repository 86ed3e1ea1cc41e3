/*
 * Callback that receives captured face data as raw bytes.
 */
namespace Selnenia.Device.FaceAccess {
    public delegate void FaceCaptureHandler(byte[] data);
}
