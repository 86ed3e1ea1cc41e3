/*
 * Wiegand card formats of 26 and 34 bits, coded 0 and 1, with an underscore because names can't
 * start with a digit.
 */
namespace Selnenia.Device.FaceAccess {
    public enum WiegandType {
        _26 = 0,
        _34 = 1,
    }
}
