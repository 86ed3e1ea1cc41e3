/*
 * Single methods are powers of two, and combined methods are their sums: FaceAndCardAndPin 13 =
 * Face 1 + UserCard 4 + Pin 8.
 */
namespace Selnenia.Device.FaceAccess {
    public enum VerificationStatus {
        Failed = 0,
        Face = 1,
        GuestCard = 2,
        UserCard = 4,
        Pin = 8,
        MasterCard = 16,
        Server = 32,
        FaceAndCard = 5,
        FaceAndPin = 9,
        FaceAndCardAndPin = 13,
    }
}
