/*
 * Callback that receives captured card data as raw bytes.
 */
namespace Selnenia.Device.FaceAccess {
    public delegate void CardCaptureHandler(byte[] data);
}
