/*
 * Alarm record with id, active and acknowledged flags, body text and error code.
 */
using System;

namespace Web911.Core.Models
{
    public class MelvanorAlarmModel
    {
        public String Id { get; set; }

        public Boolean Active { get; set; }

        public Boolean Acked { get; set; }

        public String Body { get; set; }

        public int errcode { get; set; }

    }
}
