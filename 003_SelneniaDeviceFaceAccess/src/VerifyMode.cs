/*
 * Verification modes, coded as consecutive numbers from 9 to 13 rather than as sums of bits.
 */
namespace Selnenia.Device.FaceAccess {
    public enum VerifyMode {
        FaceOrCardOrPin = 9,
        Face = 10,
        FaceAndCard = 11,
        FaceAndPin = 12,
        FaceAndCardAndPin = 13,
    }
}
