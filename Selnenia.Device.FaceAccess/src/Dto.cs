/*
 * Plain data records for the terminal's users, enrolled faces and logs. UserVersion and
 * FaceVersion hold only an id and version number, and UserInfo and FaceData extend them with the
 * full user fields or the raw face bytes. SystemLog and VerificationLog hold entries whose kind is
 * coded by SystemLogType and VerificationStatus.
 */
namespace Selnenia.Device.FaceAccess {

    public class FaceVersion {

        public FaceVersion() {
        }

        public long id { get; set; }

        public long version { get; set; }

    }

    public class FaceData : FaceVersion {

        public FaceData() {
        }

        public byte[] data { get; set; }

    }

    public class SystemLog {

        public SystemLog() {
        }

        public long id { get; set; }

        public System.DateTime time { get; set; }

        public SystemLogType type { get; set; }

        public long param1 { get; set; }

    }

    public class UserVersion {

        public UserVersion() {
        }
        /// <summary>
        /// MinId and MaxId bound user ids from 1 up to the largest 15-digit number; the records
        /// here only declare these bounds and don't check them.
        /// </summary>
        public static readonly long MinId = 1;

        public static readonly long MaxId = 999999999999999;

        public long id { get; set; }

        public long version { get; set; }

    }

    public class UserInfo : UserVersion {

        public UserInfo() {
        }

        public string name { get; set; }

        public System.Nullable<System.DateTime> valid_from { get; set; }

        public System.Nullable<System.DateTime> valid_until { get; set; }

        public System.Nullable<long> card_id { get; set; }

        public string pin { get; set; }

    }

    public class VerificationLog {
        public VerificationLog() {
        }

        public long id { get; set; }

        /// <summary>
        /// Nullable, so a log entry can have no user id.
        /// </summary>
        public System.Nullable<long> user { get; set; }

        /// <summary>
        /// This may be a combined value, such as FaceAndCard, which is 5 (Face 1 plus UserCard 4).
        /// </summary>
        public VerificationStatus status { get; set; }

        public System.DateTime time { get; set; }

        public bool has_photo { get; set; }

    }
}
