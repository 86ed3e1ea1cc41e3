/*
 * Display languages, numbered implicitly 0 and 1 in the order declared.
 */
namespace Selnenia.Device.FaceAccess {
    public enum Language {
        English,
        Portuguese,
    }
}
