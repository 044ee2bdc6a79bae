/*
 * Read-only view of one history entry for display. It exposes an id and a HistoryType, plus
 * optional doctor and patient ids. It also gives display text, line-wrapping settings, and the
 * visibility, enabled state and color of its action buttons.
 */
using System;
using Xamarin.Forms;

namespace Pelnelio.Models
{
    public interface IHistoryItem
    {
        int Id { get; }
        HistoryType Type { get; }
        int? DoctorId { get; }
        int? PacienteId { get; }

        string DisplayDate { get; }
        string Title { get; }
        string Description { get; }
        LineBreakMode DescriptionLineBreakMode { get; }
        int MaxDescriptionLines { get; }

        bool DisplayNewAppointmentButton { get; }
        bool AllowNewAppointment { get; }
        string NewAppointmentButtonColor { get; }
        bool DisplayDeleteButton { get; }
    }
}
