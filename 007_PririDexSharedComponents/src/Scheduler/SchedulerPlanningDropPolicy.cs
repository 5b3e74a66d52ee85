/*
 * Turns a dropped item into an appointment for the target slot, copying the item's class and
 * object ids and the room. The end time is stretched when the item carries a parsable duration.
 */
using System.Globalization;
using PririDex.Common.Objects;

namespace PririDex.SharedComponents.Scheduler
{
    public static class SchedulerPlanningDropPolicy
    {
        public const string DurationField = "K14108_CN_CHAR_20_5";

        public static AppointmentDto CreateAppointment(
            SeltavanItem item,
            DateTime slotStart,
            DateTime slotEnd,
            string roomId)
        {
            ArgumentNullException.ThrowIfNull(item);

            var appointment = new AppointmentDto
            {
                ClassId = item.GetClassId(),
                Id = item.GetObjectId(),
                Start = slotStart,
                End = slotEnd,
                RoomId = roomId ?? string.Empty
            };

            // Parsing uses the current culture, and a missing or unparsable field keeps the slot's
            // own end. Example: a value of 1.5 ends the appointment twelve hours after the slot
            // start.
            if (item.TryGetValue(DurationField, out var rawDuration)
                && double.TryParse(
                    rawDuration?.ToString(),
                    NumberStyles.Any,
                    CultureInfo.CurrentCulture,
                    out var duration))
            {
                // The duration is counted in eight-hour shifts.
                appointment.End = appointment.Start.AddHours(duration * 8.0);
            }

            return appointment;
        }
    }
}
