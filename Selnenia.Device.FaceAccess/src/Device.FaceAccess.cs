/*
 * Stores attendance windows and bell schedules as plain hour and minute fields, with minute-count
 * properties that check and split a whole-day value into those fields.
 */
using System;

namespace Selnenia.Device.FaceAccess
{
    public class AttendanceTimeSection
    {
        public bool enabled { get; set; }
        public AttendanceStatus status { get; set; }
        public int start_hour { get; set; }
        public int start_minute { get; set; }
        public int end_hour { get; set; }
        public int end_minute { get; set; }
        /// <summary>
        /// Computed from start_hour and start_minute on each read, so it follows direct field
        /// edits; those setters do no range check, so this can fall outside a day.
        /// </summary>
        public int start_time_in_minutes
        {
            get
            {
                return start_hour * 60 + start_minute;
            }
            set
            {
                if (value < 0 || value >= 60 * 24) throw new ArgumentOutOfRangeException("value");
                // Integer division and remainder split the count, e.g. 615 gives hour 10 and
                // minute 15; the check runs first, so a rejected value changes neither field.
                start_hour = value / 60;
                start_minute = value % 60;
            }
        }
        public int end_time_in_minutes
        {
            get
            {
                return end_hour * 60 + end_minute;
            }
            set
            {
                if (value < 0 || value >= 60 * 24) throw new ArgumentOutOfRangeException("value");
                end_hour = value / 60;
                end_minute = value % 60;
            }
        }
    }

    public class Bell
    {       
        int tone_;
        public static int NumTones { 
            get {
                return 5;
            }
        }
        public bool enabled { get; set; }
        public int tone {
            get {
                return tone_;
            }
            set {
                // Valid tones run from 0 to NumTones minus one, so 0 through 4.
                if(value < 0 || value >= NumTones) throw new ArgumentOutOfRangeException("value");
                tone_ = value;
            }
        }
        public int hour { get; set; }
        public int minute { get; set; }
        public int time_in_minutes {
            get {
                return hour*60 + minute;
            }
            set {
                // Same whole-day rule as the attendance windows: 0 through 1439.
                if(value < 0 || value >= 60*24) throw new ArgumentOutOfRangeException("value");
                hour = value / 60;
                minute = value % 60;
            }
        }
    }
        
    
}
