/*
 * Kinds of system log event, each with an explicit numeric code. The codes have gaps (15, 18,
 * 25–30, 33 and 34 are unused), so each member must keep its exact number. Renumbering or
 * inserting a member would change how SystemLog.type values are read.
 */
namespace Selnenia.Device.FaceAccess {
    public enum SystemLogType {
        TurnOn = 0,
        UserAdded = 1,
        UserModified = 2,
        UserDeleted = 3,
        FaceAdded = 4,
        FaceModified = 5,
        FaceDeleted = 6,
        LogOverflewAndDeleted = 7,
        PhotoLogOverflewAndDeleted = 8,
        SystemLogOverflewAndDeleted = 9,
        TurnOff = 10,
        IlgAlarm = 11,
        Tamper = 12,
        EnterMenu = 13,
        SettingChanged = 14,
        SetPWD = 16,
        EnrollCard = 17,
        DeletePWD = 19,
        DeleteCard = 20,
        DeleteAll = 21,
        SetTime = 22,
        Restore = 23,
        DelAllLog = 24,
        DoorOpenTimeoutAlarm = 31,
        IlgOpenAlarm = 32,
        EnrollPhoto = 35,
        DeletePhoto = 36,
    }
}
