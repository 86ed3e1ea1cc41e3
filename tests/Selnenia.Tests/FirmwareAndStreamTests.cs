/*
 * Builds firmware images with FirmwareMetadata and loads them through a stream that returns short
 * reads. It drives FirmwareWriter and DataEraser against a StandIn device, polling each job's
 * status until it finishes or about five seconds pass. It also checks the metadata layout rules
 * directly, and round-trips data through CryptoOutputStream and CryptoInputStream with an AES
 * block transform supplied by the caller. Each device test opens its own StandIn and
 * FaceAccessDevice and disposes both, so the tests share no device state.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Selnenia.Crypto;
using Selnenia.Device.Connection;
using Selnenia.Device.FaceAccess;
using Selnenia.Device.Util;
using Xunit;

namespace Selnenia.Tests
{
    // Firmware upgrade, data erase and stream encryption through Selnenia.Crypto and Selnenia.Device, against stubs/facedevice.
    public class FirmwareAndStreamTests
    {
        /// <summary>
        /// Makes an image with a version section and a payload section in which byte i is i * 7
        /// truncated to a byte. It reads the image back through Chunked so from_stream must loop
        /// over short reads, and checks that the loaded data equals the built bytes before
        /// returning it.
        /// </summary>
        static Firmware image(uint version, int payload)
        {
            var meta = new FirmwareMetadata();
            meta.add_section(FirmwareMetadata.VersionTag, BitConverter.GetBytes(version));
            meta.add_section(0x4E494241, Enumerable.Range(0, payload).Select(i => (byte)(i * 7)).ToArray());
            byte[] bytes = meta.get_bytes();
            Firmware fw = Firmware.from_stream(new Chunked(bytes));
            Assert.Equal(bytes, fw.data);
            return fw;
        }

        class Chunked : MemoryStream // hands out at most 4096 bytes a read, as network streams do
        {
            public Chunked(byte[] b) : base(b) { }
            public override int Read(byte[] b, int o, int c) { return base.Read(b, o, Math.Min(c, 4096)); }
        }

        [Fact]
        public void Firmware_SentInChunks_IsWrittenAndReportedComplete()
        {
            using (var dev = new StandIn())
            using (var fa = dev.Open())
            {
                // The device is expected to report version 0x02030004 as "2.3.4". The payload
                // makes the image longer than two 4096-byte transfers.
                Firmware fw = image(0x02030004, 10000);
                var writer = new FirmwareWriter(fa.transport, fw);
                // Constructing the writer already registers a "firmware" job that query_jobs
                // lists.
                Assert.Contains(fa.query_jobs(), j => j.id == writer.job_id && j.name == "firmware");
                // start is refused while the image has not been fully transferred.
                Assert.Throws<InvalidOperationException>(() => writer.start());
                // calls also counts the transfer that returns true. The asserted 3 means two full
                // 4096-byte chunks and then a last, shorter one.
                int calls = 1;
                while (!writer.transfer(4096)) calls++;
                Assert.Equal(new[] { 3, fw.data.Length, fw.data.Length }, new[] { calls, writer.transferred, writer.total_length });
                Assert.True(writer.transfer_complete);
                writer.start();
                int progress = 0;
                // Polls at most 50 times at 100 ms and stops once check_status returns true;
                // progress keeps the last value reported.
                for (int i = 0; i < 50 && !writer.check_status(out progress); i++) Thread.Sleep(100);
                Assert.Equal(100, progress);
                // After the upgrade the device reports the version taken from the image's version
                // section.
                Assert.Equal("2.3.4", fa.get_version().version_string);
                byte[] page, spare;
                // The raw flash read at 0, 0 must return a page equal to the first 2048 bytes of
                // the image.
                new DeviceUtil().read_raw_flash(fa.transport, 0, 0, out page, out spare);
                Assert.Equal(fw.data.Take(2048), page);
                // write_to must emit exactly the bytes that were loaded.
                var copy = new MemoryStream();
                fw.write_to(copy);
                Assert.Equal(fw.data, copy.ToArray());
            }
        }

        [Fact]
        public void DataEraser_JobRunsToCompletion_AndEmptiesTheDevice()
        {
            using (var dev = new StandIn())
            using (var fa = dev.Open())
            {
                // The eraser is started before query_jobs runs, so its "erase" job is listed while
                // it runs.
                var eraser = new DataEraser(fa.transport);
                eraser.start();
                Assert.Contains(fa.query_jobs(), j => j.id == eraser.job_id && j.name == "erase");
                bool done = false;
                // done is assigned inside the condition so the last check_status result survives
                // the loop.
                for (int i = 0; i < 50 && !(done = eraser.check_status()); i++) Thread.Sleep(100);
                Assert.True(done);
                // Once the erase completes, no users remain and the finished job has left the job
                // list.
                Assert.Empty(fa.get_all_user_version());
                Assert.DoesNotContain(fa.query_jobs(), j => j.id == eraser.job_id);
            }
        }

        [Fact]
        public void FirmwareWriter_AnImageTheDeviceCannotRead_EndsWithItsError()
        {
            using (var dev = new StandIn())
            using (var fa = dev.Open())
            {
                // Loading and transferring this 100-byte image both succeed; the device's refusal
                // surfaces only through check_status after start.
                var writer = new FirmwareWriter(fa.transport, Firmware.from_stream(new MemoryStream(new byte[100])));
                writer.transfer(64);
                // transferred counts the bytes sent so far. The second call asks for 64 although
                // only 36 bytes remain.
                Assert.Equal(64, writer.transferred);
                writer.transfer(64);
                writer.start();
                int progress;
                // The loop only ends by throwing or after 50 polls. Record.Exception captures the
                // first throw, and Assert.IsType fails if nothing was thrown.
                var e = Record.Exception(() => { for (int i = 0; i < 50; i++) { writer.check_status(out progress); Thread.Sleep(100); } });
                Assert.Equal(DeviceException.FirmwareIncompatible, Assert.IsType<DeviceException>(e).error);
            }
        }

        [Fact]
        public void FirmwareMetadata_Sections_RoundTrip_Aligned_AndBadDataIsRefused()
        {
            // The section lengths 3 and 5 are not multiples of 4, so padding between and after the
            // sections is exercised.
            var meta = new FirmwareMetadata();
            meta.add_section(1, new byte[] { 1, 2, 3 });
            meta.add_section(2, new byte[] { 4, 5, 6, 7, 8 });
            byte[] bytes = meta.get_bytes();
            // The whole blob is padded to a multiple of 8, and the int32 at offset 4 holds its
            // total length.
            Assert.Equal(0, bytes.Length % 8);
            Assert.Equal(bytes.Length, BitConverter.ToInt32(bytes, 4));
            // The offset 12 + 12 + 4 treats both the header and one section-table entry as 12
            // bytes each.
            Assert.Equal(0, BitConverter.ToInt32(bytes, 12 + 12 + 4) % 4); // second section's offset
            // A trailing extra byte checks that from_stream reads exactly the declared length and
            // leaves the stream just past it.
            var trailing = new MemoryStream(bytes.Concat(new byte[] { 0xEE }).ToArray());
            FirmwareMetadata back = FirmwareMetadata.from_stream(trailing);
            Assert.Equal(bytes.Length, trailing.Position);
            byte[] s2;
            Assert.True(back.try_get_section(2, out s2));
            Assert.Equal(new byte[] { 4, 5, 6, 7, 8 }, s2);
            // A tag that was never added reports false instead of throwing.
            Assert.False(back.try_get_section(3, out s2));
            Assert.Equal(new uint[] { 1, 2 }, back.tags.OrderBy(t => t));

            byte[] bad = (byte[])bytes.Clone();
            // Flipping one bit of the first byte must make the data be refused as invalid.
            bad[0] ^= 1;
            Assert.Throws<InvalidDataException>(() => FirmwareMetadata.from_bytes(bad));
            bad = (byte[])bytes.Clone();
            bad[12 + 8] = 0xFF; // first section's length beyond the data
            Assert.Throws<InvalidDataException>(() => FirmwareMetadata.from_bytes(bad));
            // A stream one byte shorter than the declared length fails with IOException rather
            // than InvalidDataException.
            Assert.Throws<IOException>(() => FirmwareMetadata.from_stream(new MemoryStream(bytes, 0, bytes.Length - 1)));
        }

        // The caller's block cipher: AES-128 on one block, encrypting for the writer and decrypting for the reader.
        class AesBlock : BlockTransform
        {
            /// <summary>
            /// The transform is created once and reused for every block. ECB without padding maps
            /// each 16-byte block on its own, with no state carried between calls.
            /// </summary>
            readonly ICryptoTransform t_;
            public AesBlock(byte[] key, bool encrypt)
            {
                var aes = Aes.Create();
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                // The IV argument is null because ECB takes none.
                t_ = encrypt ? aes.CreateEncryptor(key, null) : aes.CreateDecryptor(key, null);
            }
            public int block_size { get { return 16; } }
            public void transform(byte[] source, int source_offset, byte[] dest, int dest_offset)
            {
                // Transforms exactly one 16-byte block from source_offset into dest at
                // dest_offset, so callers must supply whole blocks.
                t_.TransformBlock(source, source_offset, 16, dest, dest_offset);
            }
        }

        [Fact]
        public void CryptoStreams_WriteAndReadBack_ThroughTheCallersBlockTransform()
        {
            // The data is 5000 bytes of i mod 251; its length is not a multiple of 16, 777 or
            // 1000.
            byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)(i % 251)).ToArray();
            var sink = new MemoryStream();
            // The last argument is the stream's buffer size, and the 777-byte writes do not line
            // up with it.
            var output = new CryptoOutputStream(sink, new AesBlock(StandIn.Key, true), 1000);
            for (int p = 0; p < data.Length; p += 777)
                output.Write(data, p, Math.Min(777, data.Length - p));
            output.Flush();
            byte[] cipher = sink.ToArray();
            // The ciphertext is a whole number of 16-byte blocks, and no 16-byte window in it
            // equals the first plaintext block, so the data is not passed through in clear.
            Assert.Equal(0, cipher.Length % 16);
            Assert.DoesNotContain(Enumerable.Range(0, cipher.Length - 15), i => cipher.Skip(i).Take(16).SequenceEqual(data.Take(16)));

            // Reads in pieces of at most 300 bytes into a buffer 10 bytes larger than the data, so
            // the loop ends when Read returns 0 rather than when the buffer fills.
            var input = new CryptoInputStream(new MemoryStream(cipher), new AesBlock(StandIn.Key, false), 1000);
            var back = new byte[data.Length + 10];
            int n = 0, r;
            while ((r = input.Read(back, n, Math.Min(300, back.Length - n))) > 0) n += r;
            Assert.Equal(data, back.Take(n));

            // A key other than StandIn.Key must not recover the plaintext.
            var wrong = new CryptoInputStream(new MemoryStream(cipher), new AesBlock(new byte[16], false), 1000);
            Assert.NotEqual(data.Take(100), ReadSome(wrong, 100));
            var small = new CryptoInputStream(new MemoryStream(cipher), new AesBlock(StandIn.Key, false), 100);
            Assert.Empty(ReadSome(small, 100)); // a message longer than the reader's buffer ends the stream

            var closed = new MemoryStream();
            using (var last = new CryptoOutputStream(closed, new AesBlock(StandIn.Key, true), 1000))
                last.Write(data, 0, 100); // no Flush: disposing writes the last message
            Assert.Equal(data.Take(100), ReadSome(new CryptoInputStream(new MemoryStream(closed.ToArray()), new AesBlock(StandIn.Key, false), 1000), 100));
        }

        /// <summary>
        /// Makes a single Read call for up to n bytes and returns only what that call delivered, so
        /// an empty result means the stream reported its end at once.
        /// </summary>
        static byte[] ReadSome(Stream s, int n)
        {
            var b = new byte[n];
            return b.Take(s.Read(b, 0, n)).ToArray();
        }
    }
}
