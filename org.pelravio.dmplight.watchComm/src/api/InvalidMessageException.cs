using System;

namespace org.pelravio.dmplight.watchComm.api
{
    /// <summary>
    /// Thrown when the watch refuses a frame. FieldNumber and ParameterNumber, when above 0, name the
    /// field of the record and the record of the list the watch found wrong.
    /// </summary>
    public class InvalidMessageException : Exception
    {
        private readonly InvalidMessageType _invalidMessageType;
        private readonly int _fieldNumber;
        private readonly int _parameterNumber;

        public InvalidMessageException(InvalidMessageType invalidMessageType, int fieldNumber, int parameterNumber)
            : base("Watch has returned an Invalid Message response: " + invalidMessageType)
        {
            _invalidMessageType = invalidMessageType;
            _fieldNumber = fieldNumber;
            _parameterNumber = parameterNumber;
        }

        public InvalidMessageType InvalidMessageType
        {
            get { return _invalidMessageType; }
        }

        public int FieldNumber
        {
            get { return _fieldNumber; }
        }

        public int ParameterNumber
        {
            get { return _parameterNumber; }
        }
    }
}
