using System;
using org.pelravio.dmplight.watchComm.api;

namespace org.pelravio.dmplight.watchComm.impl.printpoint
{
    /// <summary>
    /// A PrintPoint packet: start byte, address, function, data size (two bytes, high first), data,
    /// checksum and stop byte. The checksum is the XOR of address, function, size and data bytes,
    /// masked to 7 bits.
    /// </summary>
    internal class PrintPointPacket
    {
        public const byte START_ID = 0xFE;
        public const byte STOP_ID = 0xF0;
        /// <summary>Start, address, function and the two size bytes.</summary>
        public const int HEADER_SIZE = 5;
        private const byte CHECK_SUM_AUX_VALUE = 0x7F;

        private readonly byte _address;
        private readonly PrintPointFunction _function;
        private readonly byte[] _data;

        public PrintPointPacket(byte address, PrintPointFunction function, byte[] data)
        {
            _address = address;
            _function = function;
            _data = data ?? new byte[0];
        }

        public byte Address
        {
            get { return _address; }
        }

        public PrintPointFunction Function
        {
            get { return _function; }
        }

        public byte[] Data
        {
            get { return _data; }
        }

        public static byte CheckSum(byte[] packet, int count)
        {
            byte aux = 0;
            for (int i = 1; i < count; i++)
            {
                aux ^= packet[i];
            }
            return (byte)(aux & CHECK_SUM_AUX_VALUE);
        }

        public byte[] GetPacket()
        {
            byte[] packet = new byte[HEADER_SIZE + _data.Length + 2];
            packet[0] = START_ID;
            packet[1] = _address;
            packet[2] = (byte)_function;
            packet[3] = (byte)(_data.Length >> 8);
            packet[4] = (byte)_data.Length;
            Array.Copy(_data, 0, packet, HEADER_SIZE, _data.Length);
            packet[packet.Length - 2] = CheckSum(packet, packet.Length - 2);
            packet[packet.Length - 1] = STOP_ID;
            return packet;
        }

        /// <summary>
        /// Reads one packet from the link, waiting for all its bytes.
        /// </summary>
        public static PrintPointPacket Receive(IComm comm, out byte[] packet)
        {
            byte[] header = ReadExactly(comm, HEADER_SIZE);
            if (header[0] != START_ID)
            {
                throw new InvalidMessageException(InvalidMessageType.REP_NON_STANDARD_MESSAGE, 0, 0);
            }
            int size = (header[3] << 8) | header[4];
            byte[] rest = ReadExactly(comm, size + 2);
            packet = new byte[HEADER_SIZE + rest.Length];
            Array.Copy(header, packet, HEADER_SIZE);
            Array.Copy(rest, 0, packet, HEADER_SIZE, rest.Length);
            if (packet[packet.Length - 1] != STOP_ID || packet[packet.Length - 2] != CheckSum(packet, packet.Length - 2))
            {
                throw new InvalidMessageException(InvalidMessageType.REP_NON_STANDARD_MESSAGE, 0, 0);
            }
            byte[] data = new byte[size];
            Array.Copy(rest, data, size);
            return new PrintPointPacket(header[1], (PrintPointFunction)header[2], data);
        }

        private static byte[] ReadExactly(IComm comm, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                byte[] part = new byte[count - read];
                int n = comm.Receive(part);
                if (n <= 0)
                {
                    throw new DeviceConnectionException("The watch has not answered.");
                }
                Array.Copy(part, 0, buffer, read, n);
                read += n;
            }
            return buffer;
        }
    }
}
