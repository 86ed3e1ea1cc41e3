using System;

namespace Selnenia.Device.Common
{
    /// <summary>
    /// 들어오는 명령의 타입에 대한 값들을 가진다.
    /// </summary>
    public class Command
    {
        /// <summary>
        /// 구동 정지를 나타내는 값이다.
        /// </summary>
        public const UInt32 StopJob = 0x10000000;
        /// <summary>
        /// 구동 정지에 대한 응답 타입이다.
        /// </summary>
        public const UInt32 StopJobResp = 0x10010000;

        /// <summary>
        /// 구동 목록을 조회하는 값이다
        /// </summary>
        public const UInt32 QueryJobs = 0x10000001;
        /// <summary>
        /// 구동 목록 조회시 응답받는 타입이다.
        /// </summary>
        public const UInt32 QueryJobsResp = 0x10010001;

        /// <summary>
        /// 구동 상태를 조작하는 명령의 타입이다
        /// </summary>
        public const UInt32 ControlJob = 0x10000002;
        /// <summary>
        /// 구동 상태 조작 명령에 대한 응답 타입이다.
        /// </summary>
        public const UInt32 ControlJobResp = 0x10010002;

        /// <summary>
        /// 현재 설비가 가진 시간을 조회한다
        /// </summary>
        public const UInt32 GetTime = 0x10000003;
        /// <summary>
        /// 설비에서 받는 현재 설비가 가진 시간에 대한 응답이다.
        /// </summary>
        public const UInt32 GetTimeResp = 0x10010003;

        /// <summary>
        /// 설비에 입력받은 시간으로 설정한다.
        /// </summary>
        public const UInt32 SetTime = 0x10000004;
        /// <summary>
        /// 설비가 입력된 시간으로 설정된후 응답하는 타입이다.
        /// </summary>
        public const UInt32 SetTimeResp = 0x10010004;

        /// <summary>
        /// 펌웨어 버전을 조회한다.
        /// </summary>
        /// <value>
        /// 펌웨어 버전을 조회하는 타입.
        /// </value>
        public const UInt32 GetVersion = 0x10000005;
        /// <summary>
        /// 설비에서 펌웨어 버전에 대한 응답이 들어온다.
        /// </summary>
        /// <value>
        /// 펌웨어 버전에 대한 응답을 받는 타입.
        /// </value>
        public const UInt32 GetVersionResp = 0x10010005;

        /// <summary>
        /// 펌웨어를 쓰도록 하는 명령 타입.
        /// </summary>
        public const UInt32 WriteFirmware = 0x20000000;
        /// <summary>
        /// 펌웨어 쓰기의 응답 타입.
        /// </summary>
        public const UInt32 WriteFirmwareResp = 0x20010000;

        /// <summary>
        /// 플래시 메모리를 초기화한다.
        /// </summary>
        public const UInt32 EraseAll = 0x20000001;
        /// <summary>
        /// 플래시 메모리 초기화에 대한 응답 타입.
        /// </summary>
        public const UInt32 EraseAllResp = 0x20010001;

        /// <summary>
        /// 일반 펌웨어 영역에 프로그램을 넣음.
        /// </summary>
        public const UInt32 WriteGeneralFirmware = 0x20000002;
        /// <summary>
        /// 일반 펌웨어 영역에 프로그램을 넣은 응답 타입. 
        /// </summary>
        public const UInt32 WriteGeneralFirmwareResp = 0x20010002;

        /// <summary>
        /// 데이터 베이스를 재 생성함.
        /// </summary>
        public const UInt32 RecreateDatabase = 0x20000003;
        /// <summary>
        /// 데이터 베이스를 재 생성함에 대한 응답을 받는 타입.
        /// </summary>
        public const UInt32 RecreateDatabaseResp = 0x20010003;

        /// <summary>
        /// 디바이스 운용 종료함.
        /// </summary>
        public const UInt32 Shutdown = 0x20000004;
        /// <summary>
        /// 디바이스 운용 종료에 대한 응답을 받는 타입.
        /// </summary>
        public const UInt32 ShutdownResp = 0x20010004;

        /// <summary>
        /// 운용을 종료하고 운용을 다시 시작함.
        /// </summary>
        public const UInt32 Restart = 0x20000005;
        /// <summary>
        /// 운용을 종료하고 운용을 다시 시작함에 대한 응답을 받는 타입.
        /// </summary>
        public const UInt32 RestartResp = 0x20010005;

        /// <summary>
        /// 디바이스의 플래시 원시 데이터를 읽음.
        /// </summary>
        public const UInt32 ReadRawFlash = 0x20000006;
        /// <summary>
        /// 플래시 원시 데이터 읽기에 대한 응답 타입.
        /// </summary>
        public const UInt32 ReadRawFlashResp = 0x20010006;

        /// <summary>
        /// 시리얼 번호를 조회하는 명령.
        /// </summary>
        public const UInt32 GetSerialNumber = 0x20000007;
        /// <summary>
        /// 시리얼 번호 조회에 대한 응답 타입.
        /// </summary>
        public const UInt32 GetSerialNumberResp = 0x20010007;
    }
}
