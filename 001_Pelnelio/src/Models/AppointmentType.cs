/*
 * Appointment kinds numbered from 1, so the value 0 names no member.
 */
namespace Pelnelio.Models
{
    public enum AppointmentType
    {
        Physical = 1, Virtual = 2, ExternalChat = 3
    }
}
