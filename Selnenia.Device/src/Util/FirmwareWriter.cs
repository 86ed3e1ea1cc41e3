/*
 * Uploads a firmware image and applies it as a job on the unit, using the inherited blocking
 * communicate for each step. Constructing the writer already contacts the unit: it sends the image
 * length and keeps the returned job id. Callers then repeat transfer until it returns true, call
 * start, and poll check_status until it reports completion. Every later message carries the job id
 * and a sub-command.
 */
using System;
using System.IO;

using Selnenia.Device.Common;
using Selnenia.Device.Connection;

namespace Selnenia.Device.Util
{
    public class FirmwareWriter : SynchronousTransaction
    {
        /// <summary>
        /// Sub-commands written after the job id in the shared job message type; DataEraser sends 1
        /// for its own status check.
        /// </summary>
        private const UInt32 Receive = 0x00000001;
        private const UInt32 StartWrite = 0x00000002;
        private const UInt32 CheckStatus = 0x00000003;

        private SecureTransport channel_;
        private Firmware firmware_;
        private UInt32 job_;
        private int transfer_pos_;

        public FirmwareWriter(SecureTransport channel, Firmware firmware)
        {
            this.channel_ = channel;
            this.firmware_ = firmware;

            MessageBuilder command = new MessageBuilder();
            command.type = Command.WriteGeneralFirmware;
            BinaryWriter writer = command.writer;
            writer.Write(firmware_.data.Length);
            writer.Flush();
            // A timeout or error response here throws from the constructor, so no writer is
            // created.
            MessageParser response = communicate(channel_, command, Command.WriteGeneralFirmwareResp);
            BinaryReader reader = response.reader;
            job_ = reader.ReadUInt32();
            transfer_pos_ = 0;
        }

        public bool transfer(int length)
        {
            // The chunk is clipped to what is left. For 10000 bytes, transfer(4096) sends 4096,
            // 4096, then 1808, and only the third call returns true. Later calls send an empty
            // chunk.
            int send_size = Math.Min(length, firmware_.data.Length - transfer_pos_);
            MessageBuilder command = new MessageBuilder();
            command.type = Command.ControlJob;
            BinaryWriter writer = command.writer;
            writer.Write(job_);
            writer.Write(Receive);
            writer.Write(transfer_pos_);
            writer.Write(send_size);
            writer.Write(firmware_.data, transfer_pos_, send_size);
            writer.Flush();
            communicate(
                channel_,
                command, 
                Command.ControlJobResp);
            // The position advances only after the unit acknowledges, so a failed call can be
            // retried with the same chunk.
            transfer_pos_ += send_size;
            return transfer_pos_ >= firmware_.data.Length;
        }

        public int transferred
        {
            get { return transfer_pos_; }
        }

        public int total_length
        {
            get { return firmware_.data.Length; }
        }

        public bool transfer_complete
        {
            get { return transfer_pos_ >= firmware_.data.Length; }
        }

        public UInt32 job_id
        {
            get { return job_; }
        }
        
        public void start()
        {
            if (transfer_pos_ < firmware_.data.Length)
                throw new InvalidOperationException("Firmware data have not been completely transferred.");
            MessageBuilder command = new MessageBuilder();
            command.type = Command.ControlJob;
            BinaryWriter writer = command.writer;
            writer.Write(job_);
            writer.Write(StartWrite);
            writer.Flush();
            communicate(
                channel_,
                command,
                Command.ControlJobResp);
        }

        public bool check_status(out int progress)
        {
            MessageBuilder command = new MessageBuilder();
            command.type = Command.ControlJob;
            BinaryWriter writer = command.writer;
            writer.Write(job_);
            writer.Write(CheckStatus);
            writer.Flush();
            MessageParser response = communicate(
                channel_,
                command,
                Command.ControlJobResp);
            BinaryReader reader = response.reader;
            byte complete = reader.ReadByte();
            int err = reader.ReadInt32();
            // progress is set from the reply before the error check, so it holds the unit's value
            // even when a DeviceException follows.
            progress = reader.ReadInt32();
            if (err != DeviceException.Ok)
                throw new DeviceException(err);
            return (complete != 0);
        }
    }
}
