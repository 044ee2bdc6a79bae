/*
 * Entries of the history menu, each carrying a MenuItem attribute with a string argument.
 */
using Pelnelio.Languages;

namespace Pelnelio.Models
{
    public enum HistoryMenuItemType
    {
        [MenuItem("\uF481")] AppointmentHistory,
        [MenuItem("\uF03D")] VideochatHistory,
        [MenuItem("\uF4C0")] DoctorServicesHistory,
        [MenuItem("\uF571")] PaymentsHistory,
    }
}
