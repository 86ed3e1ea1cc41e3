namespace Selnenia.Device.Common
{
    /// <summary>
    /// Each response code is its request code with bit 0x00010000 set, so a response can be matched
    /// to its request by clearing that bit.
    /// </summary>
    public class Command
    {
        // Commands for Application Tasks.

        public const uint StopJob = 0x10000000;
        public const uint StopJobResp = 0x10000000 | 0x00010000;

        /// <summary>
        /// Application task commands share the high nibble 0x1; the low bits count up from zero.
        /// </summary>
        public const uint QueryJobs = 0x10000001;
        public const uint QueryJobsResp = 0x10000001 | 0x00010000;

        public const uint ControlJob = 0x10000002;
        public const uint ControlJobResp = 0x10000002 | 0x00010000;

        public const uint GetTime = 0x10000003;
        public const uint GetTimeResp = 0x10000003 | 0x00010000;

        public const uint SetTime = 0x10000004;
        public const uint SetTimeResp = 0x10000004 | 0x00010000;

        public const uint GetVersion = 0x10000005;
        public const uint GetVersionResp = 0x10000005 | 0x00010000;

        // Commands for Initializer Task.

        public const uint WriteFirmware = 0x20000000;
        public const uint WriteFirmwareResp = 0x20000000 | 0x00010000;

        public const uint EraseAll = 0x20000001;
        public const uint EraseAllResp = 0x20000001 | 0x00010000;

        public const uint WriteGeneralFirmware = 0x20000002;
        public const uint WriteGeneralFirmwareResp = 0x20000002 | 0x00010000;

        public const uint RecreateDatabase = 0x20000003;
        public const uint RecreateDatabaseResp = 0x20000003 | 0x00010000;

        public const uint Shutdown = 0x20000004;
        public const uint ShutdownResp = 0x20000004 | 0x00010000;

        public const uint Restart = 0x20000005;
        public const uint RestartResp = 0x20000005 | 0x00010000;
    }
}
