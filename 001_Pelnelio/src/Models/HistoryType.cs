/*
 * Four kinds of history entry, with implicit values 0 to 3.
 */
namespace Pelnelio.Models
{
    public enum HistoryType
    {
        Appointment, Videochat, DoctorServices, Payments
    }
}
