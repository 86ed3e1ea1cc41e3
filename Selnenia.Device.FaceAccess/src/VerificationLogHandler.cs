/*
 * Callback that receives a verification log id, the same long type as VerificationLog.id.
 */
namespace Selnenia.Device.FaceAccess {
    public delegate void VerificationLogHandler(long log_id);
}
