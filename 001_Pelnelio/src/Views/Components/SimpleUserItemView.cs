/*
 * Builds a list row in code whose views all bind by property name to the row's binding context: a
 * photo, a bold full name, a description with bound line limit and break mode, an online dot and
 * an unread badge. The dot and the badge use a private converter, and the badge text is the count
 * itself.
 */
using Xamarin.Forms;

namespace Pelnelio.Views.Components
{
    /// <summary>
    /// A UserListItem row: photo, name, description, the online dot and the unread badge.
    /// </summary>
    public class SimpleUserItemView : ContentView
    {
        public SimpleUserItemView()
        {
            var photo = new Image { WidthRequest = 48, HeightRequest = 48 };
            photo.SetBinding(Image.SourceProperty, "PhotoImage");
            var name = new Label { FontAttributes = FontAttributes.Bold };
            name.SetBinding(Label.TextProperty, "UserFullName");
            var description = new Label();
            description.SetBinding(Label.TextProperty, "ShortDescription");
            description.SetBinding(Label.MaxLinesProperty, "MaxDescriptionLines");
            description.SetBinding(Label.LineBreakModeProperty, "DescriptionLineBreakMode");
            var online = new Label { Text = "\u25CF", TextColor = AppColors.SuccessColor };
            // The dot is visible only when ConnectionStatus arrives as an int above zero; any
            // other type or value hides it.
            online.SetBinding(IsVisibleProperty, "ConnectionStatus", converter: new CountToVisibleConverter());
            var badge = new Label { TextColor = Color.White, BackgroundColor = AppColors.DangerColor };
            badge.SetBinding(Label.TextProperty, "ChatCount");
            badge.SetBinding(IsVisibleProperty, "ChatCount", converter: new CountToVisibleConverter());
            Content = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { photo, new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Children = { name, description } }, online, badge }
            };
        }

        /// <summary>
        /// Turns a bound value into a visibility flag for the dot and the badge.
        /// </summary>
        private class CountToVisibleConverter : IValueConverter
        {
            /// <summary>
            /// Null or a non-int value gives false, 0 gives false and 3 gives true.
            /// </summary>
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => value is int count && count > 0;
            /// <summary>
            /// Returns null; the IsVisible bindings here only flow from source to view.
            /// </summary>
            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => null;
        }
    }
}
