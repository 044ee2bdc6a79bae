/*
 * Holds the values one row of a user list binds to, whether the row shows a doctor result, a chat
 * partner or a patient; it is filled by setting its properties.
 */
using Pelnelio.Data.Core;
using Pelnelio.Models;
using Xamarin.Forms;

namespace Pelnelio.ViewModels
{
    /// <summary>
    /// A row of the user lists: search results, chats and patients.
    /// </summary>
    public class UserListItem
    {
        public DoctorResultItem DoctorResultItem { get; set; }
        public UserEntityBase User { get; set; }
        public int UserId { get; set; }
        public string UserFullName { get; set; }
        public string ShortDescription { get; set; }
        public double Rating { get; set; }
        public string RatingDescription { get; set; }
        public string Price { get; set; }
        public string VirtualPrice { get; set; }
        public string ExternalChatPrice { get; set; }
        public ImageSource PhotoImage { get; set; }
        /// <summary>
        /// Plain auto-properties raise no change events, so a value set after the row is shown does
        /// not refresh the view.
        /// </summary>
        public bool IsVisible { get; set; }
        public int ConnectionStatus { get; set; }
        public int ChatCount { get; set; }
        /// <summary>
        /// The same two-line tail truncation that history entries use.
        /// </summary>
        public int MaxDescriptionLines { get; set; } = 2;
        public LineBreakMode DescriptionLineBreakMode { get; set; } = LineBreakMode.TailTruncation;
    }
}
