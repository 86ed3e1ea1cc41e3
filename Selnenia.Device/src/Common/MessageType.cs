using System;

namespace Selnenia.Device.Common
{
    /// <summary>
    /// 네트워크 통신에 사용하는 메시지 타입 값들을 저장하는 클래스.
    /// </summary>
    public class MessageType
    {

        /// <summary>
        /// 연결 상태를 확인한다.
        /// </summary>
        public const UInt32 CheckConnection = 0;

        /// <summary>
        /// 연결 확인에 대한 응답이다.
        /// </summary>
        public const UInt32 CheckConnectionResponse = 1;

        /// <summary>
        /// 에러일 경우에 보내는 헤드의 값이다.
        /// </summary>
        public const UInt32 ErrorResponse = 2;
    }

    
}
