/*
 * Callback with no arguments, raised when a person approaches the terminal.
 */
namespace Selnenia.Device.FaceAccess {
    public delegate void HumanApproachHandler();
}
