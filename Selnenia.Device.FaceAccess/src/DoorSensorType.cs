/*
 * Door sensor wiring: none, normally open or normally closed, coded 0–2.
 */
namespace Selnenia.Device.FaceAccess {
    public enum DoorSensorType {
        None = 0,
        NormalOpen = 1,
        NormalClose = 2,
    }
}
