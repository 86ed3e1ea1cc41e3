/*
 * Photo choices, numbered implicitly 0 to 2 in the order declared.
 */
namespace Selnenia.Device.FaceAccess {
    public enum PhotoSetting {
        None,
        UserPhoto,
        RealTimeCamera,
    }
}
