/*
 * Static lists shared across the app, each created once and exposed read-only.
 */
using System.Collections.Generic;

namespace Pelnelio.Models
{
    /// <summary>
    /// Lists shared by every AuthenticatedUserModel; nothing fills them yet.
    /// </summary>
    public static class AppointmentsHandler
    {
        /// <summary>
        /// Get-only, so callers always see the same instance; the IReadOnlyList type offers them no
        /// way to add or remove items.
        /// </summary>
        public static IReadOnlyList<AppointmentModel> Appointments { get; } = new List<AppointmentModel>();
        public static IReadOnlyList<AppointmentModel> AppointmentsActive { get; } = new List<AppointmentModel>();
        public static IReadOnlyList<AppointmentModel> AppointmentsCompleted { get; } = new List<AppointmentModel>();
    }

    public static class MessagesHandler
    {
        public static IReadOnlyList<MessageModel> Messages { get; } = new List<MessageModel>();
        public static IReadOnlyList<MessageModel> MessagesStarred { get; } = new List<MessageModel>();
    }

    public static class PromotionsPagesHandler
    {
        public static IReadOnlyList<PromotionModel> Promotions { get; } = new List<PromotionModel>();
    }
}
