/*
 * Attendance codes, fixed explicitly from 0 to 5.
 */
namespace Selnenia.Device.FaceAccess {
    public enum AttendanceStatus {
        DutyOn = 0,
        DutyOff = 1,
        OvertimeOn = 2,
        OvertimeOff = 3,
        In = 4,
        Out = 5,
    }
}
