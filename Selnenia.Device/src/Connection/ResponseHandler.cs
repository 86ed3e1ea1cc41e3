/*
 * Generic delegate that produces a T by reading from a BinaryReader.
 */
using System.IO;

namespace Selnenia.Device.Connection
{
    public delegate T ResponseHandler<T>(BinaryReader reader);
}
