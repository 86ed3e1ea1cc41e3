/*
 * Exception that carries a device error code. Handlers throw it so the code is reported back, and
 * the receiving side rebuilds it from an ErrorResponse message. The code constants are negative
 * Int32 values in two groups. General failures count down from UnknownError at -1 to IoFailure at
 * -10. Command, flash, login, firmware, communication, database and resource failures count down
 * from InvalidCommand. They are static readonly rather than const, so they cannot serve as switch
 * case labels and must be compared with if.
 */
using System;
using Selnenia.Device.Common;

namespace Selnenia.Device.Connection
{
    /// <summary>
    /// 장비 관련 에러를 처리해주는 예외 처리 핸들러.
    /// </summary>
    public class DeviceException : Exception
    {
        /// <summary>
        /// Holds the code given to the constructor and is never changed afterwards.
        /// </summary>
        private int error_;

        /// <summary>
        /// 장비 예외 핸들러.
        /// </summary>
        /// <param name="error">에러가 발생할 시에 에러 값을 전달한다.</param>
        public DeviceException(int error) : base(string.Format("Device reported an error : {0}", error))
        {
            // The base message embeds the code in decimal, so UnknownError shows as -1.
            this.error_ = error;
        }

        /// <summary>
        /// 에러가 발생시 에러 값을 반환함.
        /// </summary>
        public int error
        {
            get { return this.error_; }
        }

        /// <summary>
        /// 메시지로부터 디바이스 에러 예외를 생성함.
        /// </summary>
        /// <param name="message">에러 응답 메시지.</param>
        /// <returns>생성된 예외를 반환.</returns>
        public static DeviceException from_message(MessageParser message)
        {
            // Always returns an exception rather than throwing. For example, an ErrorResponse body
            // of bytes FE FF FF FF is read little-endian as -2, which gives InvalidParameter.
            try
            {
                // Only an ErrorResponse carries a code in its body; any other type, including a
                // normal reply, falls through to UnknownError.
                if (message.type == MessageType.ErrorResponse)
                    return new DeviceException(message.reader.ReadInt32());
            }
            catch
            {
            }

            // Also reached when the body holds fewer than four bytes or message is null, because
            // the exception from either case is caught above.
            return new DeviceException(UnknownError);
        }

        #region -- Error Code Constants --

        /// <summary>
        /// 에러가 발생하지 않음.
        /// </summary>
        public static readonly int Ok = 0x00000000;

        /// <summary>
        /// 알 수 없는 에러.
        /// </summary>
        public static readonly int UnknownError = unchecked((int)0xFFFFFFFF);

        /// <summary>
        ///  잘못된 파라미터.
        /// </summary>
        public static readonly int InvalidParameter = unchecked((int)0xFFFFFFFE);

        /// <summary>
        /// 리소스가 부족한 경우.
        /// </summary>
        public static readonly int OutOfResource = unchecked((int)0xFFFFFFFD);

        /// <summary>
        /// 공유 위반이 발생한 경우.
        /// </summary>
        public static readonly int SharingViolation = unchecked((int)0xFFFFFFFC);

        /// <summary>
        /// 측정이 캔슬 되었을 때.
        /// </summary>
        public static readonly int Canceled = unchecked((int)0xFFFFFFFB);

        /// <summary>
        /// 현재 상태에서 수행할 수 없는 동작인 경우.
        /// </summary>
        public static readonly int InvalidOperation = unchecked((int)0xFFFFFFFA);

        /// <summary>
        /// 필요한 메모리를 확보하지 못한 경우.
        /// </summary>
        public static readonly int OutOfMemory = unchecked((int)0xFFFFFFF9);

        /// <summary>
        /// 시간 초과가 발생한 경우.
        /// </summary>
        public static readonly int TimeOut = unchecked((int)0xFFFFFFF8);

        /// <summary>
        /// 장치가 리셋된 경우.
        /// </summary>
        public static readonly int DeviceReset = unchecked((int)0xFFFFFFF7);

        /// <summary>
        /// 입출력 실패.
        /// </summary>
        public static readonly int IoFailure = unchecked((int)0xFFFFFFF6);

        /// <summary>
        /// 명령 타입 정의에서 확인할 수 없는 경우.
        /// </summary>
        public static readonly int InvalidCommand = unchecked((int)0xBFFFFFFF);

        /// <summary>
        /// 장치가 명령을 거부한 경우.
        /// </summary>
        public static readonly int CommandRejected = unchecked((int)0xBFFFFFFE);

        /// <summary>
        /// 올바른 구동 번호가 아닐 경우이다.
        /// </summary>
        public static readonly int InvalidJobId = unchecked((int)0xBFFFFFFD);

        /// <summary>
        /// 불량 플래시.
        /// </summary>
        public static readonly int BadFlash = unchecked((int)0xBFFFFFFC);

        /// <summary>
        /// 장치에 로그온시 실패가 일어났을 경우의 에러.
        /// </summary>
        public static readonly int LoginFailure = unchecked((int)0xBFFFFFFB);

        /// <summary>
        /// 펌웨어가 호환되지 않을 경우의 에러.
        /// </summary>
        public static readonly int FirmwareIncompatible = unchecked((int)0xBFFFFFFA);

        /// <summary>
        /// 통신상태가 정상적으로 작동하지 않을 경우의 에러.
        /// </summary>
        public static readonly int CommunicationError = unchecked((int)0xBFFFFFF9);

        /// <summary>
        /// 데이터 베이스가 손상되었을 경우의 에러.
        /// </summary>
        public static readonly int DatabaseCorrupt = unchecked((int)0xBFFFFFF8);

        /// <summary>
        /// 데이터 베이스 트랜잭션이 이미 시작되었을 경우의 에러.
        /// </summary>
        public static readonly int DbTransactionAlreadyStarted = unchecked((int)0xBFFFFFF7);

        /// <summary>
        /// 데이터 베이스 트랜잭션이 시작되지 않았을 때 발생하는 에러.
        /// </summary>
        public static readonly int DbTransactionNotStarted = unchecked((int)0xBFFFFFF6);

        /// <summary>
        /// 데이터 베이스 트랜잭션이 실패할 때 발생하는 에러.
        /// </summary>
        public static readonly int DbTransactionFailed = unchecked((int)0xBFFFFFF5);

        /// <summary>
        /// 데이터 베이스 트랜잭션에 시간 초과가 발생했을 경우에 일어나는 에러.
        /// </summary>
        public static readonly int DbTransactionTimedOut = unchecked((int)0xBFFFFFF4);

        /// <summary>
        /// 데이터 베이스 트랜잭션이 되돌려 지는 경우의 에러.
        /// </summary>
        public static readonly int DbTransactionRolledBack = unchecked((int)0xBFFFFFF3);

        /// <summary>
        /// 데이터 베이스 버전 충돌시 일어나는 에러.
        /// </summary>
        public static readonly int DbVersionConflict = unchecked((int)0xBFFFFFF2);

        /// <summary>
        /// 데이터 베이스에 로우가 존재하지 않을때 일어나는 에러.
        /// </summary>
        public static readonly int DbRowNotExists = unchecked((int)0xBFFFFFF1);

        /// <summary>
        /// 데이터 베이스의 최고 용량을 넘어갔을 경우에 일어나는 에러.
        /// </summary>
        public static readonly int DbCapacityLimitExceeded = unchecked((int)0xBFFFFFF0);

        /// <summary>
        /// 리소스가 손상되었을 경우에 반환되는 에러.
        /// </summary>
        public static readonly int ResourceCorrupt = unchecked((int)0xBFFFFFEF);

        #endregion
    }

}
