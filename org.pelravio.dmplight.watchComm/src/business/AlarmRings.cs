using System;
using System.Runtime.InteropServices;
using org.pelravio.dmplight.watchComm.api;

namespace org.pelravio.dmplight.watchComm.business
{
	/// <summary>
	/// This class represents an alarm ring for the watch.
	/// </summary>
	/// <seealso cref="AbstractAlarmRings"></seealso>
	[
    ClassInterface(ClassInterfaceType.AutoDual), 
    GuidAttribute("8C727E63-580D-4d5c-B2DE-A49CF67BEDD7")
	]
    public class AlarmRings : AbstractAlarmRings
	{
		/// <summary>
		/// This is type of ring to be set
		/// </summary>
		public enum TypeAlarm
		{
			Inside,
			Outside
		}

		/// <summary>
		/// This is the type of rings
		/// </summary>
		public enum TypeRinging
		{
			NoRing,
			Ring
		}

		#region Local Variables

		/// <summary> This is the time formated (hh:mm)where the alarm should ring </summary>
		private string _timeAlarm;
		/// <summary> This is the duration of the alarm ring. </summary>
		private byte _duration;
		/// <summary> This is the id of the ring. </summary>
		private byte _id;
		/// <summary> This variable tells if in Sunday the alarm rings or not. </summary>
		private TypeRinging _ringSunday;
		/// <summary> This variable tells if in Monday the alarm rings or not. </summary>
		private TypeRinging _ringMonday;	
		/// <summary> This variable tells if in Tuesday the alarm rings or not. </summary>
		private TypeRinging _ringTuesday;	
		/// <summary> This variable tells if in Wednesday the alarm rings or not. </summary>
		private TypeRinging _ringWednesday;	
		/// <summary> This variable tells if in Thursday the alarm rings or not. </summary>
		private TypeRinging _ringThursday;	
		/// <summary> This variable tells if in Friday the alarm rings or not. </summary>
		private TypeRinging _ringFriday;	
		/// <summary> This variable tells if in Saturday the alarm rings or not. </summary>
		private TypeRinging _ringSaturday;	
		/// <summary> This variable tells if in Holiday the alarm rings or not. </summary>
		private TypeRinging _ringHoliday;
		/// <summary> This is the alarm ring type (inside or outside). </summary>
		private TypeAlarm _typeRing;	
		#endregion

		#region Properties
		/// <summary>
        /// This property sets or retrieves the alarm ring type (inside or outside)
		/// </summary>
		public TypeAlarm TypeRing
		{
			get { 
				return (_typeRing); 
			}
			set { 
				_typeRing = value; 
			}
		}
		/// <summary>
		/// This propertie sets or retrieves the id of the ring.
		/// </summary>
		public byte Id
		{
			get { 
				return (_id); 
			}
			set { 
				_id = value; 
			}
		}
		
		/// <summary>
		/// This property sets or retrieves the time where the alarm ring should sound. If a time with 
		/// went format than hh:mm is passed as a parameter, it will not apply the value and the last
		/// value used will be preserved.
		/// </summary>
		public string TimeAlarm
		{
			get { 
				return (_timeAlarm); 
			}
			set { 
				// Values without a colon are ignored and the previous time is kept; a null value
				// throws NullReferenceException.
				string[] buffer = value.Split(new char[] {':'}); 
				if (buffer.Length > 1)
				{
					string hours 	= buffer[0];
					string minutes	= buffer[1];  
					// Stored without the colon, for example "7:5" becomes "0705"; parts are not
					// range-checked and longer parts are kept whole.
					value 	                = hours.PadLeft(2, '0') + minutes.PadLeft(2, '0');
					_timeAlarm 	        = value; 
				}
			}
		}
		
		/// <summary>
        /// This property sets or retrieves the duration of the ring. 
		/// </summary>
		public byte Duration
		{
			// Byte range 0 to 255; the unit is not defined here.
			get { return (_duration); }
			set { _duration = value; }
		}

		/// <summary>
        /// This property sets or retrieves if the watch rings on the Sunday or not.
		/// </summary>
		public TypeRinging RingSunday
		{
			get { return (_ringSunday); }
			set { _ringSunday = value; }
		}

		/// <summary>
        /// This property sets or retrieves if the watch rings on Monday or not.
		/// </summary>
		public TypeRinging RingMonday
		{
			get { return (_ringMonday); }
			set { _ringMonday = value; }
		}

		/// <summary>
        /// This property sets or retrieves if the watch rings on Tuesday or not.
		/// </summary>
		public TypeRinging RingTuesday
		{
			get { return (_ringTuesday); }
			set { _ringTuesday = value; }
		}

		/// <summary>
        /// This property sets or retrieves if the watch rings on Wednesday or not.
		/// </summary>
		public TypeRinging RingWednesday
		{
			get { return (_ringWednesday); }
			set { _ringWednesday = value; }
		}

		/// <summary>
        /// This property sets or retrieves if the watch rings on Thursday or not.
		/// </summary>
		public TypeRinging RingThursday
		{
			get { return (_ringThursday); }
			set { _ringThursday = value; }
		}

		/// <summary>
        /// This property sets or retrieves if the watch rings on Friday or not.
		/// </summary>
		public TypeRinging RingFriday
		{
			get { return (_ringFriday); }
			set { _ringFriday = value; }
		}

		/// <summary>
        /// This property sets or retrieves if the watch rings on Saturday or not.
		/// </summary>
		public TypeRinging RingSaturday
		{
			get { return (_ringSaturday); }
			set { _ringSaturday = value; }
		}

		/// <summary>
        /// This property sets or retrieves if the watch rings on Holiday or not.
		/// </summary>
		public TypeRinging RingHoliday
		{
			get { return (_ringHoliday); }
			set { _ringHoliday = value; }
		}
		#endregion
	}
}
