using Pelnelio.Data.Core;
using Pelnelio.Models;

namespace Pelnelio.ViewModels
{
    /// <summary>
    /// A chat message with the user on the other side of the chat.
    /// </summary>
    public class ChatMessageViewModel
    {
        public ChatMessageModel Message { get; set; }
        public UserEntityBase OtherUser { get; set; }
        public string DisplayDate => Message?.SendDate.ToLocalTime().ToString("g");
    }
}
