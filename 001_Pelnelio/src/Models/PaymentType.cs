/*
 * Payment kinds 0 to 2; the numbers do not line up with AppointmentType.
 */
namespace Pelnelio.Models
{
    public enum PaymentType
    {
        VirtualAppointment, PhysicalAppointment, ExternalChat
    }
}
