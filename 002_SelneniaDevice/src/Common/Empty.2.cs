namespace Selnenia.Device.Common
{
    /// <summary>
    /// Has only a private constructor and no factory, so no instance can be created.
    /// </summary>
    public sealed class Empty
    {
        private Empty()
        {
        }
    }
}
