/*
 * Runs a data-erase job on the unit. start sends the erase request and keeps the job id the unit
 * returns. check_status then polls that job and returns true once the unit reports it complete.
 * Both calls block through a private SynchronousTransaction with its default timeout.
 */
using System;
using System.IO;

using Selnenia.Device.Common;
using Selnenia.Device.Connection;

namespace Selnenia.Device.Util
{
    public class DataEraser
    {
        /// <summary>
        /// Sub-command written after the job id in a status poll; FirmwareWriter numbers its own
        /// sub-commands for the same message type.
        /// </summary>
        private const UInt32 CheckStatus = 0x00000001;

        private SecureTransport channel_;
        /// <summary>
        /// Stays zero until start succeeds, and check_status sends whatever is here, so start must
        /// run first.
        /// </summary>
        private UInt32 job_;
        private SynchronousTransaction sync_ = new SynchronousTransaction();

        public DataEraser(SecureTransport channel)
        {
            this.channel_ = channel;
        }

        public void start()
        {
            MessageBuilder command = new MessageBuilder();
            command.type = Command.EraseAll;
            MessageParser response = sync_.communicate(channel_, command, Command.EraseAllResp);
            BinaryReader reader = response.reader;
            job_ = reader.ReadUInt32();
        }

        public UInt32 job_id
        {
            get { return this.job_; }
        }

        public bool check_status()
        {
            MessageBuilder command = new MessageBuilder();
            command.type = Command.ControlJob;
            BinaryWriter writer = command.writer;
            writer.Write(this.job_);
            writer.Write(CheckStatus);
            writer.Flush();
            MessageParser response = sync_.communicate(
                channel_, 
                command, 
                Command.ControlJobResp);
            BinaryReader reader = response.reader;
            byte complete = reader.ReadByte();
            int err = reader.ReadInt32();
            int progress = reader.ReadInt32();
            // A non-Ok error code throws before the completion flag is looked at.
            if (err != DeviceException.Ok)
                throw new DeviceException(err);
            return (complete != 0);
        }
    }
}
