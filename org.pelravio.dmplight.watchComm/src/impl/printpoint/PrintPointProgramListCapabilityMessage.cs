using System;
using org.pelravio.dmplight.watchComm.api;

namespace org.pelravio.dmplight.watchComm.impl.printpoint
{
	/// <summary>
	/// This class represents the message that programs the list capability of printPoint
	/// </summary>
	internal class PrintPointProgramListCapabilityMessage : AbstractMessage
	{
		#region Constants
		/// <summary>
        /// This is the size of the data to program list capability
		/// </summary>
		public const int MESSAGE_SIZE = 2;		
		#endregion

		#region Local Data

        /// <summary>This is the data of the static list</summary>
        private Int32 _sizeList;
        private WatchProtocolType _protocolType;

		#endregion

		#region Constructors
		/// <summary>
		///This method constructs a new PrintPointProgramListCapabilityMessage object
		/// </summary>
		/// <param name="protocolType">Protocol type of the printPoint watch</param>
        public PrintPointProgramListCapabilityMessage(WatchProtocolType protocolType)
            : this()
		{
            this._protocolType = protocolType;

		}
		#endregion

		#region Properties
		/// <summary>
		/// This is the size of the static list.
		/// </summary>
		public Int32 SizeList
		{
			get { return _sizeList; }
			set 
            {
                // PrintPointIII and REPC accept up to six digits because they send three BCD
                // bytes; other models send two bytes and accept up to four digits.
                if (_protocolType == WatchProtocolType.PrintPointIII || _protocolType == WatchProtocolType.REPC)
                {
                    if (value < 0 || value > 999999)
                    {
                        throw new ArgumentException("The size of the credential must be informed of 0 to 999999.");
                    }
                }
                else
                {
                    if (value < 0 || value > 9999)
                    {
                        throw new ArgumentException("The size of the credential must be informed of 0 to 9999.");
                    }
                }

                _sizeList = value; 
            }
		}
		#endregion
        
        #region AbstractMessage Implementation
        /// <summary>
        /// This is the constructor of the ProgramListCapabilityMessage object.
        /// </summary>
        public PrintPointProgramListCapabilityMessage() 
            : base(MessageType.ProgramListCapability)
        { }

        public override Byte[] GetData()
        {
            int index = 0;
            byte[] data = new byte[GetSize()];

            byte[] contentAux;
            string prefix = "99";

            // Prefixes "99" and zero-pads the size to six digits, for example size 1234 becomes
            // 99001234, before BCD conversion.
            contentAux = Util.Int64ToBCD(Int64.Parse(prefix + this._sizeList.ToString().PadLeft(6, char.Parse("0"))));

            // Bytes are copied in reverse order from the BCD array; the three-byte form takes
            // indices 2 to 0, the two-byte form only 1 to 0.
            if (this._protocolType == WatchProtocolType.PrintPointIII || this._protocolType == WatchProtocolType.REPC)
            {
                data[index++] = contentAux[2];
                data[index++] = contentAux[1];
                data[index++] = contentAux[0];
            }
            else
            {

                data[index++] = contentAux[1];
                data[index++] = contentAux[0];
            }
            return data;
        }

        public override int GetSize()
        {

            // Must stay in step with GetData, which writes exactly this many bytes.
            if (this._protocolType == WatchProtocolType.PrintPointIII || this._protocolType == WatchProtocolType.REPC)
            {
                return 3;
            }
            else
            {
                return 2;
            }

        }

		#endregion
	}
}
