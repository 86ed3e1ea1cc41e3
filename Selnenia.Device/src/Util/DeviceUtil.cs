/*
 * Issues the unit's one-shot commands, each as a single blocking exchange through the inherited
 * communicate. Each method builds a request of one message type, writes any arguments, waits for
 * the paired response type, then reads the reply fields in wire order. A timeout, null reply or
 * mismatched reply type throws from communicate before parsing starts. One instance can serve any
 * channel passed in, and its timeout property applies to every call.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Selnenia.Device.Common;
using Selnenia.Device.Connection;

namespace Selnenia.Device.Util
{
    public class DeviceUtil : SynchronousTransaction
    {
        public void ping(SecureTransport channel)
        {
            MessageBuilder command = new MessageBuilder();
            command.type = MessageType.CheckConnection;
            // Neither message carries a payload; success only means the expected response type
            // came back within the timeout.
            communicate(channel, command, MessageType.CheckConnectionResponse);
        }

        public VersionInfo get_version(SecureTransport channel)
        {
            MessageBuilder command = new MessageBuilder();
            command.type = Command.GetVersion;
            MessageParser response = communicate(channel, command, Command.GetVersionResp);
            BinaryReader reader = response.reader;
            // Object initializers run in source order, so the model string is read before the
            // version number, matching the reply layout.
            return new VersionInfo() { 
                model = SerializeUtil.sm_read_utf8(reader), 
                version_number = reader.ReadUInt32() 
            };
        }

        public void stop_job(SecureTransport channel, UInt32 id)
        {
            MessageBuilder command = new MessageBuilder();
            command.type = Command.StopJob;
            BinaryWriter writer = command.writer;
            writer.Write(id);
            communicate(channel, command, Command.StopJobResp);
        }

        public Job[] query_jobs(SecureTransport channel)
        {
            MessageBuilder command = new MessageBuilder();
            command.type = Command.QueryJobs;
            MessageParser response = communicate(channel, command, Command.QueryJobsResp);
            BinaryReader reader = response.reader;
            int num_jobs = reader.ReadInt32();
            // A negative count is rejected; zero yields an empty array.
            if (num_jobs < 0)
                throw new DeviceException(DeviceException.CommunicationError);
            List<Job> jobs = new List<Job>();
            for (int i = 0; i < num_jobs; ++i)
            {
                UInt32 job_id = reader.ReadUInt32();
                string job_name = SerializeUtil.sm_read_utf8(reader);
                jobs.Add(new Job(job_id, job_name));
            }
            return jobs.ToArray();
        }

        /// <summary>
        /// Shared zero point for get_time and set_time; the clock travels as an unsigned 64-bit
        /// count from it.
        /// </summary>
        static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        public DateTime get_time(SecureTransport channel)
        {
            MessageBuilder command = new MessageBuilder();
            command.type = Command.GetTime;
            MessageParser response = communicate(channel, command, Command.GetTimeResp);
            BinaryReader reader = response.reader;
            UInt64 time_ms = reader.ReadUInt64();
            // The count is added as milliseconds: a reading of 1500 gives Epoch plus 1.5 seconds.
            return Epoch.AddMilliseconds(time_ms);
        }

        public void set_time(SecureTransport channel, DateTime time)
        {
            MessageBuilder command = new MessageBuilder();
            command.type = Command.SetTime;
            // The cast drops fractional milliseconds, so 1500.7 ms after Epoch is sent as 1500.
            command.writer.Write((UInt64)(time - Epoch).TotalMilliseconds);
            communicate(channel, command, Command.SetTimeResp);
        }

        public void clear_data(SecureTransport channel)
        {
            MessageBuilder command = new MessageBuilder();
            command.type = Command.RecreateDatabase;
            communicate(channel, command, Command.RecreateDatabaseResp);
        }

        public void shutdown(SecureTransport channel)
        {
            MessageBuilder request = new MessageBuilder();
            request.type = Command.Shutdown;
            communicate(channel, request, Command.ShutdownResp);
        }

        public void restart(SecureTransport channel)
        {
            MessageBuilder request = new MessageBuilder();
            request.type = Command.Restart;
            communicate(channel, request, Command.RestartResp);
        }

        /// <summary>
        /// Block and page go out as two little-endian Int32 values. The reply holds the page data
        /// followed by its spare area, each read with sm_read_binary in that order.
        /// </summary>
        public void read_raw_flash(SecureTransport channel, int block, int page, out byte[] data, out byte[] spare)
        {
            MessageBuilder request = new MessageBuilder();
            request.type = Command.ReadRawFlash;
            BinaryWriter writer = request.writer;
            writer.Write(block);
            writer.Write(page);
            MessageParser response = communicate(channel, request, Command.ReadRawFlashResp);
            data = SerializeUtil.sm_read_binary(response.reader);
            spare = SerializeUtil.sm_read_binary(response.reader);
        }

        public string get_serial_number(SecureTransport channel)
        {
            MessageBuilder request = new MessageBuilder();
            request.type = Command.GetSerialNumber;
            MessageParser response = communicate(channel, request, Command.GetSerialNumberResp);
            // Read with sm_read_utf16, whereas the version and job replies use sm_read_utf8.
            return SerializeUtil.sm_read_utf16(response.reader);
        }
    }
}
