/*
 * Models the history entries the API returns, with the row texts and button states the list binds
 * to. Each subclass fixes only the Type, and ToHistoryType maps a history menu tab to the type it
 * lists.
 */
using System;
using Xamarin.Forms;

namespace Pelnelio.Models
{
    /// <summary>
    /// A history entry as the API sends it; the subclasses give its kind.
    /// </summary>
    public abstract class HistoryItemBase : IHistoryItem
    {
        public int Id { get; set; }
        public abstract HistoryType Type { get; }
        public int? DoctorId { get; set; }
        public int? PacienteId { get; set; }
        public DateTime Date { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool AllowNewAppointment { get; set; }

        /// <summary>
        /// The "g" format prints the short date and time in the current culture.
        /// </summary>
        public string DisplayDate => Date.ToString("g");
        public LineBreakMode DescriptionLineBreakMode => LineBreakMode.TailTruncation;
        public int MaxDescriptionLines => 2;

        /// <summary>Patients book again from entries that name a doctor.</summary>
        public bool DisplayNewAppointmentButton => DoctorId.HasValue && App.AuthenticatedUser?.User?.IsDoctor() == false;
        /// <summary>
        /// The button is shown whenever DisplayNewAppointmentButton holds; AllowNewAppointment only
        /// picks its color, as a hex string.
        /// </summary>
        public string NewAppointmentButtonColor => AllowNewAppointment ? AppColors.SuccessColor.ToHex() : AppColors.DisabledColor.ToHex();
        public bool DisplayDeleteButton => true;
    }

    public class AppointmentHistoryViewModel : HistoryItemBase
    {
        public override HistoryType Type => HistoryType.Appointment;
    }

    public class VideochatHistoryItem : HistoryItemBase
    {
        public override HistoryType Type => HistoryType.Videochat;
    }

    public class DoctorServicesHistoryItem : HistoryItemBase
    {
        public override HistoryType Type => HistoryType.DoctorServices;
    }

    public class DoctorPaymentHistoryItem : HistoryItemBase
    {
        public override HistoryType Type => HistoryType.Payments;
    }

    public static class HistoryMenuItemTypeExtensions
    {
        public static HistoryType ToHistoryType(this HistoryMenuItemType menuItemType)
        {
            switch (menuItemType)
            {
                case HistoryMenuItemType.AppointmentHistory: return HistoryType.Appointment;
                case HistoryMenuItemType.VideochatHistory: return HistoryType.Videochat;
                case HistoryMenuItemType.DoctorServicesHistory: return HistoryType.DoctorServices;
                // Every tab not named above, including any value added later, maps to Payments.
                default: return HistoryType.Payments;
            }
        }
    }
}
