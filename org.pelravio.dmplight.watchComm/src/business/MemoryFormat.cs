using System;
using System.Runtime.InteropServices;

namespace org.pelravio.dmplight.watchComm.business
{
	/// <summary>
	/// This class is used to pack information about the watch currently connected. All these 
	/// information are obtained through a special operation.
	/// </summary>
    [Guid("DC98228F-4007-4180-8770-1A9AB4E297A2")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
	public class MemoryFormat
	{
		#region auxiliar variables

        /// <summary>Maximum number of digits of a pin/clock pin</summary>
		private byte _maxDigitCard;
		/// <summary>Maximum number of punches of a user</summary>
		private uint _quantityMaxCard;
		/// <summary>Maximum number of alternative id of a user</summary>
		private short _quantityMaxAlternativeId;
		/// <summary>Maximum number of weekly journeys of a user</summary>
		private short _quantityMaxWeeklyWork;
		/// <summary>Maximum number of monthly journeys of a user </summary>
		private short _quantityMaxMonthlyWork;
		/// <summary>Maximum number of periodic journeys of a user </summary>
		private short _quantityMaxPeriodicWork;
		/// <summary>Maximum number of shift tables of the watch</summary>
		private short _quantityMaxShiftTable;
		/// <summary>Maximum number of alarm rings of the watch</summary>
		private byte _quantityMaxAlarmRing;
		/// <summary>Maximum number of holidays of the watch</summary>
		private byte _quantityMaxHoliday;
		/// <summary>Maximum number of Fuctions of the watch</summary>
		private byte _quantityMaxFunction;
		/// <summary>Maximum number of message users</summary>
		private byte _maxMessageUser;

		/// <summary>
		/// The capability flags and limits here are plain values filled in by the caller from the
		/// connected watch; no field is validated, so zero means unset or unsupported as the caller
		/// decides.
		/// </summary>
		private bool _hasWork;
		private bool _hasMessage;
		private bool _hasWay;
		private bool _hasPassword;
        /// <summary>
        /// Together with MaxDigitCard gives the allowed pin length range; nothing checks that the
        /// minimum does not exceed the maximum.
        /// </summary>
        private byte _minDigitCard;

        /// <summary>
        /// Defaults to the enum's zero value until assigned.
        /// </summary>
        private TypeCheckCard _typeCheck;

        /// <summary>
        /// Stored as a single byte, so values above 255 cannot be represented.
        /// </summary>
        private byte _counterAccess;
		
		#endregion

        
		#region properties

        
        /// <summary>Minimum number of digits of a pin/clock pin</summary>
        public byte MinDigitCard
        {
            get { return _minDigitCard; }
            set { _minDigitCard = value; }
        }

        /// <summary>Maximum number of digits of a pin/clock pin</summary>
		public byte MaxDigitCard
        {
            get { return _maxDigitCard; }
            set { _maxDigitCard = value; }
        }

		/// <summary>Whether the watch has work journey tables</summary>
        public bool HasWork
        {
            get { return _hasWork; }
            set { _hasWork = value; }
        }

		/// <summary>Whether the watch has users messages</summary>
        public bool HasMessage
        {
            get { return _hasMessage; }
            set { _hasMessage = value; }
        }

		/// <summary>Whether the watch has lane options tables</summary>
        public bool HasWay
        {
            get { return _hasWay; }
            set { _hasWay = value; }
        }
        /// <summary>Counter access</summary>
        public byte CounterAccess
        {
            get { return _counterAccess; }
            set { _counterAccess = value; }
        }

		/// <summary>Whether the watch has per user password</summary>
		public bool HasPassword
		{
			get { return _hasPassword; }
            set { _hasPassword = value; }
		}
		
		/// <summary>Maximum number of punches of a user</summary>
		public uint QuantityMaxCard
		{
			// Unsigned, unlike the other quantity limits, which are short or byte.
			get { return _quantityMaxCard; }
			set { _quantityMaxCard = value; }
		}

		/// <summary>Maximum number of alternative id of a user</summary>
		public short QuantityMaxAlternativeId
		{
			get { return _quantityMaxAlternativeId; }
			set { _quantityMaxAlternativeId = value; }
		}

		/// <summary>Maximum number of weekly journeys of a user</summary>
		public short QuantityMaxWeeklyWork
		{
			get { return _quantityMaxWeeklyWork; }
			set { _quantityMaxWeeklyWork = value; }
		}

		/// <summary>Maximum number of monthly journeys of a user </summary>
		public short QuantityMaxMonthlyWork
		{
			get { return _quantityMaxMonthlyWork; }
			set { _quantityMaxMonthlyWork = value; }
		}
		
		/// <summary>Maximum number of periodic journeys of a user </summary>
        public short QuantityMaxPeriodicWork
		{
			get { return _quantityMaxPeriodicWork; }
			set { _quantityMaxPeriodicWork = value; }
		}

		/// <summary>Maximum number of alarm rings of the watch</summary>
        public byte QuantityMaxAlarmRing
		{
			get { return _quantityMaxAlarmRing; }
			set { _quantityMaxAlarmRing = value; }
		}
		
		/// <summary>Maximum number of shift tables of the watch</summary>
		public short QuantityMaxShiftTable
		{
			get { return _quantityMaxShiftTable; }
			set { _quantityMaxShiftTable = value; }
		}

		/// <summary>Maximum number of holidays of the watch</summary>
		public byte QuantityMaxHoliday
		{
			get { return _quantityMaxHoliday; }
			set { _quantityMaxHoliday = value; }
		}
		/// <summary>Maximum number of Fuctions of the watch</summary>
		public byte QuantityMaxFunction
		{
			get { return _quantityMaxFunction; }
			set { _quantityMaxFunction = value; }
		}
		
		/// <summary>Maximum number of message users</summary>
		public byte MaxMessageUser
		{
			get { return _maxMessageUser; }
			set { _maxMessageUser = value; }
		}

        /// <summary>Type recognition</summary>
        public TypeCheckCard TypeCheck
        {
            get { return _typeCheck; }
            set { _typeCheck = value; }
        }

		#endregion

		/// <summary>
		/// This is the default constructor of the MemoryFormat object.
		/// </summary>
		public MemoryFormat()
		{}
	}
}
