/*
 * Unknown is -1, so the 8-digit and 15-digit variants become 0 and 1.
 */
namespace Selnenia.Device.FaceAccess {
    public enum FirmwareType {
        Unknown = -1,
        UserId_8Digit,
        UserId_15Digit,
    }
}
