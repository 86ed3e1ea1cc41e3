/*
 * Holds tagged binary sections and converts them to and from a little-endian container. The
 * container has a 12-byte header (magic, total size, section count), then a table of 12-byte
 * entries (tag, offset, length), then the section bodies. Each body is padded to 4 bytes and the
 * whole container to 8. get_bytes writes this layout, and from_bytes checks the magic and the
 * bounds of each entry before copying its body. from_stream reads the size field first, so it
 * knows how many bytes to buffer before calling from_bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selnenia.Device.Util
{
    public class FirmwareMetadata
    {
        private const UInt32 Magic = 0x444D5746;
        private const int SectionHeaderLen = 12;

        public static UInt32 VersionTag
        {
            get { return 0x00524556; }
        }

        public void add_section(UInt32 tag, byte[] data)
        {
            // Stores the caller's array itself; Dictionary.Add throws ArgumentException if the tag
            // is already present.
            sections_.Add(tag, data);
        }

        public void remove_section(UInt32 tag)
        {
            sections_.Remove(tag);
        }

        public bool try_get_section(UInt32 tag, out byte[] data)
        {
            byte[] section;
            if (!sections_.TryGetValue(tag, out section))
            {
                data = null;
                return false;
            }
            // Hands out a copy, so callers cannot alter the stored section through it.
            data = new byte[section.Length];
            Array.Copy(section, data, section.Length);
            return true;
        }

        public IEnumerable<UInt32> tags
        {
            get { return sections_.Keys; }
        }

        public byte[] get_bytes()
        {
            MemoryStream memory = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(memory);
            writer.Write(FirmwareMetadata.Magic);
            writer.Write((UInt32)0);
            writer.Write(sections_.Count);
            long header_offset = memory.Position;
            // Skips past the section table so bodies start after it; each table entry is
            // back-filled once its body's offset is known.
            memory.Position = header_offset + FirmwareMetadata.SectionHeaderLen * sections_.Count;
            int section_i = 0;
            foreach (var pair in sections_)
            {
                UInt32 section_offset = (UInt32)memory.Position;
                memory.Position = header_offset + FirmwareMetadata.SectionHeaderLen * (section_i++);
                writer.Write(pair.Key);
                writer.Write(section_offset);
                writer.Write((UInt32)pair.Value.Length);
                memory.Position = section_offset;
                writer.Write(pair.Value);
                while (memory.Position % 4 != 0)
                    writer.Write((byte)0);
            }
            // Example: sections of 5 and 8 bytes start at 36 and 44. The data ends at 52 and is
            // padded to 56, which is then written as the size.
            while (memory.Position % 8 != 0)
                writer.Write((byte)0);
            UInt32 file_size = (UInt32)memory.Position;
            // Overwrites the zero placeholder at offset 4 with the final length.
            memory.Position = 4;
            writer.Write(file_size);
            return memory.ToArray();
        }

        public void write_to(Stream dest)
        {
            byte[] bytes = get_bytes();
            dest.Write(bytes, 0, bytes.Length);
        }

        public static FirmwareMetadata from_bytes(byte[] data)
        {
            FirmwareMetadata meta = new FirmwareMetadata();
            try
            {
                MemoryStream memory = new MemoryStream(data, false);
                BinaryReader reader = new BinaryReader(memory);
                UInt32 magic = reader.ReadUInt32();
                if (magic != FirmwareMetadata.Magic)
                    throw new InvalidDataException("Firmware metadata is not in a valid format.");
                UInt32 file_size = reader.ReadUInt32();
                int num_sections = reader.ReadInt32();
                for (int i = 0; i < num_sections; ++i)
                {
                    UInt32 section_tag = reader.ReadUInt32();
                    UInt32 section_offset = reader.ReadUInt32();
                    int section_length = reader.ReadInt32();
                    // Offset and length are checked against the whole buffer in long arithmetic,
                    // so a large offset cannot wrap; a section count of zero or less yields empty
                    // metadata.
                    if (section_length < 0 ||
                        section_offset > (UInt32)data.Length ||
                        section_length > data.Length - (long)section_offset)
                        throw new InvalidDataException("Firmware metadata is not in a valid format.");
                    long cpos = memory.Position;
                    memory.Position = section_offset;
                    byte[] section_data = reader.ReadBytes(section_length);
                    meta.add_section(section_tag, section_data);
                    memory.Position = cpos;
                }
            }
            catch (Exception ex)
            {
                // Every failure is rethrown as InvalidDataException with the cause attached,
                // including a header cut short or a repeated tag.
                throw new InvalidDataException("Firmware metadata is not in a valid format.", ex);
            }
            return meta;
        }

        public static FirmwareMetadata from_stream(Stream source)
        {
            BinaryReader reader = new BinaryReader(source);
            byte[] bytes = reader.ReadBytes(8);
            if (bytes.Length != 8)
                throw new IOException("Unexpected end of stream reached.");
            // Assembles the little-endian size field from bytes 4 to 7, the position get_bytes
            // patches.
            int file_size = bytes[4] | (bytes[5] << 8) | (bytes[6] << 16) | (bytes[7] << 24);
            // A size smaller than the eight bytes already read cannot describe a container.
            if (file_size < bytes.Length)
                throw new InvalidDataException("Firmware metadata is not in a valid format.");
            MemoryStream memory = new MemoryStream();
            memory.Write(bytes, 0, bytes.Length);
            byte[] buffer = new byte[4096];
            int remaining = file_size - bytes.Length;
            while (remaining > 0)
            {
                // Reads in chunks of up to 4096 bytes and never asks for more than the remaining
                // size.
                int read = reader.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                if (read <= 0)
                    throw new IOException("Unexpected end of stream reached.");
                memory.Write(buffer, 0, read);
                remaining -= read;
            }
            return from_bytes(memory.ToArray());
        }

        private Dictionary<UInt32, byte[]> sections_ = new Dictionary<uint,byte[]>();
    }
}
