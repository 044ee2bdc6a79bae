using System;

namespace Pelnelio.Models
{
    /// <summary>
    /// The icon glyph of a menu entry, put on the values of the menu enums.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class MenuItemAttribute : Attribute
    {
        public MenuItemAttribute(string icon)
        {
            Icon = icon;
        }

        public string Icon { get; }
    }

    public class HomeMenuItem : MenuItem<HomeMenuItemType>
    {
    }

    public class HistoryMenuItem : MenuItem<HistoryMenuItemType>
    {
    }

    public class UserPreferencesMenuItem : MenuItem<UserPreferencesMenuItemType>
    {
    }
}
