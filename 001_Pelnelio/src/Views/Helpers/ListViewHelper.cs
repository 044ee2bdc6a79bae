/*
 * Builds menu items from enum members and keeps a Syncfusion ListView's selection and counters in
 * step with them. Each member becomes one item: its title comes from the resource file under the
 * key "EnumTypeName_MemberName" and its icon from its MenuItemAttribute. SetMenuItemsDataSource
 * passes the list through the signed-in user's type handler before binding. SetSelectedItem and
 * SetCounter then look items up by Id in the bound source, so they assume it holds the same item
 * type. The file also has helpers to walk up the element tree and read a list item's data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelnelio.Models;
using Syncfusion.ListView.XForms;
using System.Globalization;
using System.Reflection;
using System.Threading;
using Xamarin.Forms;
using Pelnelio.Languages;

namespace Pelnelio.Views.Helpers
{
    public static class ListViewHelper
    {
        public static void SetMenuItemsDataSource(this ListView listView)
        {
            var dataSource = GetItemsDataSource<HomeMenuItem, HomeMenuItemType>();

            // Apply global filtering, based on the UserType
            var userTypeHandler = App.AuthenticatedUser.GetUserHandler();
            // Whatever the handler returns is what gets bound, so entries can be removed or
            // changed per user type.
            dataSource = userTypeHandler.MenuItemsLoading(dataSource);

            listView.ItemsSource = dataSource;
        }

        public static IEnumerable<TMenuItem> GetItemsDataSource<TMenuItem, TEnum>() where TMenuItem : MenuItem<TEnum>, new() where TEnum : struct
        {
            // Obtain DataSource for the ListView objects, based on the TEnum generic type and a custom attribute as parameter data.
            var enumType = typeof(TEnum);
            var values = Enum.GetValues(enumType).Cast<TEnum>().ToArray();
            var list = new List<TMenuItem>();

            foreach (var enumValue in values)
            {
                TMenuItem menuItem = GetMenuItem<TMenuItem, TEnum>(enumType, enumValue);
                list.Add(menuItem);
            }

            return list;
        }

        public static void SetSelectedItem<TMenuItem, TEnum>(this ListView listView, TEnum selectedValue) where TMenuItem : MenuItem<TEnum>, new() where TEnum : struct
        {
            // Automatically highlight the selected MenuItem in the MenuList
            if (listView.ItemsSource == null) return;

            // First throws when no item has this Id, so the value must have survived the user-type
            // filtering. An unset source simply returns.
            listView.SelectedItem = ((IEnumerable<TMenuItem>)listView.ItemsSource).First(x => x.Id.Equals(selectedValue));
        }

        public static void SetCounter<TMenuItem, TEnum>(this ListView listView, TEnum value, int counter) where TMenuItem : MenuItem<TEnum>, new() where TEnum : struct
        {
            if (listView.ItemsSource == null) return;

            var selectedMenuItem = ((IEnumerable<TMenuItem>)listView.ItemsSource).FirstOrDefault(x => x.Id.Equals(value));
            // An item that is absent, for example filtered out for this user type, is ignored.
            if (selectedMenuItem != null)
            {
                selectedMenuItem.Counter = counter;
            }
        }

        private static TMenuItem GetMenuItem<TMenuItem, TEnum>(Type enumType, object enumValue)
            where TMenuItem : MenuItem<TEnum>, new()
            where TEnum : struct
        {
            // Get Icon from Attribute.
            var attr = (MenuItemAttribute)enumType.GetMember(((TEnum)enumValue).ToString()).First()
                .GetCustomAttributes(typeof(MenuItemAttribute), true).FirstOrDefault();

            // Get Title from Translate Resource file.
            string title = GetEnumTranslation(enumType, enumValue);

            // Id keeps the enum value so the selection and counter helpers can find this item
            // later. A member without the attribute gets a fixed fallback icon glyph.
            var menuItem = new TMenuItem
            {
                Id = (TEnum)enumValue,
                Title = title,
                Icon = attr?.Icon ?? "\uF111"
            };

            return menuItem;
        }

        private static string GetEnumTranslation(Type enumType, object enumValue)
        {
            string enumName = Enum.GetName(enumType, enumValue);
            // For example, HomeMenuItemType.Chat gives "HomeMenuItemType_Chat", which is swapped
            // for the ChatDr key when the user is a doctor.
            string key = enumType.Name + "_" + enumName;

            if (key == "HomeMenuItemType_Chat" && App.AuthenticatedUser.User.IsDoctor())
            {
                key = "HomeMenuItemType_ChatDr";
            }

            // Obtain translate from ResX file
            var translateExtension = new TranslateExtension();
            // The user's Idioma setting decides the culture. Setting it also changes the thread UI
            // culture and ResValues.Culture, so every menu item built here resets them and later
            // lookups on this thread use it.
            translateExtension.getCodeLanguage(App.AuthenticatedUser.User.Idioma);
            var cultureInfo = new CultureInfo(translateExtension.CodeLanguage);
            Thread.CurrentThread.CurrentUICulture = cultureInfo;
            ResValues.Culture = cultureInfo;
            var translate = ResValues.ResourceManager.GetString(key, ResValues.Culture);

            // A missing or empty translation shows as "[Missing:key]", so gaps are visible rather
            // than blank.
            if (string.IsNullOrEmpty(translate))
            {
                translate = $"[Missing:{key}]";
            }

            return translate;
        }

        /// <summary>
        /// Checks the element itself, then climbs through Parent recursively. It returns null when
        /// no ancestor is a TView, since TView is a reference type.
        /// </summary>
        public static TView GetParent<TView>(this Element view) where TView : Element
        {
            if (view is TView) return (TView)view;
            if (view.Parent is TView) return (TView)view.Parent;
            if (view.Parent != null) return GetParent<TView>(view.Parent);

            return default(TView);
        }

        public static TDataItem GetDataItem<TDataItem>(this ListViewItem listViewItem)
        {
            // The cast throws when the row's data is not a TDataItem.
            return (TDataItem)listViewItem.GetListViewItemInfo().ItemData;
        }

        /// <summary>
        /// The property is looked up by name on every call, and First throws if it does not exist.
        /// </summary>
        public static ListViewItemInfo GetListViewItemInfo(this ListViewItem listViewItem)
        {
            // Access internal property
            return (ListViewItemInfo)typeof(ListViewItem).GetRuntimeProperties().First(x => x.Name == "ListViewItemInfo").GetValue(listViewItem);
        }
    }
}
