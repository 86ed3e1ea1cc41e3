/*
 * Callback that receives a system log id, the same long type as SystemLog.id.
 */
namespace Selnenia.Device.FaceAccess {
    public delegate void SystemLogHandler(long log_id);
}
