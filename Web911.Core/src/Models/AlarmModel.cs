/*
 * Alarm record passed to web clients. The default constructor marks an alarm as new. The copy
 * constructor copies the fifteen descriptive fields but not errcode or IsNewAlarm.
 */
using System;

namespace Web911.Core.Models
{
    public class AlarmModel
    {
        public String Id { get; set; }

        public Boolean Active { get; set; }

        public Boolean Acked { get; set; }

        public String Description { get; set; }

        public String Date { get; set; }

        public String Time { get; set; }

        public String Group { get; set; }

        public String TagName { get; set; }

        public String Value { get; set; }

        public String Limit { get; set; }

        public String Units { get; set; }

        public String Priority { get; set; }

        public String Event { get; set; }

        public String AckedByName { get; set; }

        public String RowType { get; set; }

        public int errcode { get; set; }

        // Unique variables specific to mobile-911
        public Boolean IsNewAlarm { get; set; }

        public AlarmModel()
        {
            IsNewAlarm = true;
        }

        /// <summary>
        /// This constructor does not chain to the default one. A copy therefore has IsNewAlarm
        /// false and errcode 0, whatever the source holds.
        /// </summary>
        public AlarmModel(AlarmModel other)
        {
            Id = other.Id;
            Active = other.Active;
            Acked = other.Acked;
            Description = other.Description;
            Date = other.Date;
            Time = other.Time;
            Group = other.Group;
            TagName = other.TagName;
            Value = other.Value;
            Limit = other.Limit;
            Units = other.Units;
            Priority = other.Priority;
            Event = other.Event;
            AckedByName = other.AckedByName;
            RowType = other.RowType;
        }

    }
}
