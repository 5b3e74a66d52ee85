/*
 * Describes a lock on one object: which class and object are locked, which user, login, machine
 * and process hold the lock, and when it was taken.
 */
using System;

namespace PririDex.Common.Objects
{
    public class ObjectLockInformation
    {
        public int? ClassId { get;  set;}
        public int? ObjectId { get; set; }
        public int? UserId { get; set; }
        public string? OsUser { get; set; }
        public string? Login { get; set;}
        public string? ClientMachine { get; set; }
        public DateTime? TimeStamp { get; set; }
        /// <summary>
        /// Formats TimeStamp as day.month.year with 24-hour time, or returns empty when it is
        /// unset. The setter discards assigned values, so the text always follows TimeStamp.
        /// </summary>
        public string TimeStampText
        {
            get
            {
                string result = String.Empty;
                if (TimeStamp.HasValue)
                {
                    result = TimeStamp.Value.ToString("dd.MM.yyyy HH:mm:ss");
                }
                return result;
            }
            set
            {
                // nothing to do here
            }
        }
        public int? ProcessId {get;set;}
    }
}
