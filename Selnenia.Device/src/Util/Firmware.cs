/*
 * Wraps a firmware image as one byte array read from a stream, which must report its Length. The
 * metadata property reparses the whole image as FirmwareMetadata on every access, so the image
 * must begin with that container.
 */
using System.IO;

namespace Selnenia.Device.Util
{
    public class Firmware
    {
        private byte[] data_;

        private Firmware() { }

        public static Firmware from_stream(Stream stream)
        {
            Firmware firmware = new Firmware();
            int total_length = (int)stream.Length;
            firmware.data_ = new byte[total_length];
            int read = 0, n;
            while (read < total_length && (n = stream.Read(firmware.data_, read, total_length - read)) > 0)
                read += n;
            return firmware;
        }

        public void write_to(Stream stream)
        {
            int total_length = data_.Length;
            if (data_ == null || total_length == 0)
                return;
            stream.Write(data_, 0, total_length);
        }

        public byte[] data
        {
            // Returns the stored array, not a copy.
            get { return data_; }
        }

        public FirmwareMetadata metadata
        {
            get { return FirmwareMetadata.from_bytes(data_); }
        }
    }
}
