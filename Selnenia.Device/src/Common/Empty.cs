/*
 * Sealed with a private constructor, so no instance can ever exist.
 */
namespace Selnenia.Device.Common
{
    /// <summary>
    /// 비어있는 명령에 대해 사용하는 클래스.
    /// </summary>
    public sealed class Empty
    {
        private Empty()
        {
        }
    }
}
