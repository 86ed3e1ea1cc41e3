using System;
using System.Runtime.InteropServices;
using org.pelravio.dmplight.watchComm.api;

namespace org.pelravio.dmplight.watchComm.business
{
    /// <summary>
    /// This style determines trough which days of the week that the journey will apply.
    /// </summary>
    [Guid("178117DF-1E72-4a5a-8F5F-8515F8A6CF64"), 
    ClassInterface(ClassInterfaceType.AutoDual)]
    public class WeeklyJourneyWorking : JourneyWorking
    {

        //security schedule indices
        private short sunday, monday, tuesday, wednesday, thursday, friday, saturday, holiday;

        /// <summary>
        /// Constructor for a weekly journey
        /// </summary>
        public WeeklyJourneyWorking() : base()
        {
            // Fixes the journey type so consumers read the eight per-day indices below.
            TypeWorking = TypeWorking.Weekly;
        }

        /// <summary>
        /// The j00 index
        /// </summary>
        public short Sunday
        {
            // Each day holds a security schedule index; the allowed range is not enforced here.
            get { return sunday; }
            set { sunday = value; }
        }

        /// <summary>
        /// The j01 index
        /// </summary>
        public short Monday
        {
            get { return monday; }
            set { monday = value; }
        }

        /// <summary>
        /// The j02 index
        /// </summary>
        public short Tuesday
        {
            get { return tuesday; }
            set { tuesday = value; }
        }

        /// <summary>
        /// The j03 index   
        /// </summary>
        public short Wednesday
        {
            get { return wednesday; }
            set { wednesday = value; }
        }

        /// <summary>
        /// The j04 index
        /// </summary>
        public short Thursday
        {
            get { return thursday; }
            set { thursday = value; }
        }

        /// <summary>
        /// The j05 index
        /// </summary>
        public short Friday
        {
            get { return friday; }
            set { friday = value; }
        }

        /// <summary>
        /// The j06 index
        /// </summary>
        public short Saturday
        {
            get { return saturday; }
            set { saturday = value; }
        }

        /// <summary>
        /// The j07 index
        /// </summary>
        public short Holiday
        {
            // Index applied on holidays instead of the weekday entry.
            get { return holiday; }
            set { holiday = value; }
        }
    }
}
