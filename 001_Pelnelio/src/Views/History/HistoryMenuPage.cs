/*
 * Lists the history kinds from ListViewHelper's data source for HistoryMenuItem and
 * HistoryMenuItemType, each row showing its Title, and pushes a HistoryPage for the tapped item.
 */
using Pelnelio.Models;
using Pelnelio.Views.Helpers;
using Xamarin.Forms;
using Pelnelio.Languages;

namespace Pelnelio.Views.History
{
    /// <summary>
    /// The kinds of history; a tap opens HistoryPage for that kind.
    /// </summary>
    public class HistoryMenuPage : ContentPage
    {
        public HistoryMenuPage()
        {
            Title = ResValues.HomeMenuItemType_History;
            var list = new ListView
            {
                ItemsSource = ListViewHelper.GetItemsDataSource<HistoryMenuItem, HistoryMenuItemType>(),
                ItemTemplate = new DataTemplate(() =>
                {
                    var cell = new TextCell();
                    cell.SetBinding(TextCell.TextProperty, "Title");
                    return cell;
                })
            };
            list.ItemTapped += async (sender, e) =>
            {
                // Clearing the selection keeps the row from staying highlighted when the user
                // comes back.
                list.SelectedItem = null;
                await Navigation.PushAsync(new HistoryPage((HistoryMenuItem)e.Item));
            };
            Content = list;
        }
    }
}
