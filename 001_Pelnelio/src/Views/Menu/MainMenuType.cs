using Pelnelio.Models;

namespace Pelnelio.Views.Menu
{
    public enum MainMenuType
    {
        /// <summary>
        /// A finished video call goes back to the chats.
        /// </summary>
        Videocall = HomeMenuItemType.Chat
    }
}
