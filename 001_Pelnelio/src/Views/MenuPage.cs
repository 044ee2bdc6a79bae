/*
 * Builds the flyout with the user's photo and name at the top, the role's menu list and a logout
 * button. UserUpdated, from IUserUpdatedHandler, refreshes the name and photo from
 * App.AuthenticatedUser. ReloadMenuItems refills the list through SetMenuItemsDataSource. A tapped
 * item is first checked against the user's account status: a disabled item raises an alert, and
 * any other item goes to App.RootPage by its numeric Id. Logout asks for confirmation first.
 */
using Pelnelio.Models;
using Pelnelio.Services.Users;
using Pelnelio.Views.Helpers;
using Pelnelio.Languages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Pelnelio.Views
{
    /// <summary>
    /// The flyout: the signed-in user, the role's menu and the logout.
    /// </summary>
    public class MenuPage : ContentPage, IUserUpdatedHandler
    {
        private readonly Image _userPhoto = new Image { WidthRequest = 70, HeightRequest = 70 };
        private readonly Label _userName = new Label { FontAttributes = FontAttributes.Bold };
        private readonly ListView _menuList;

        public MenuPage()
        {
            Title = ResValues.Pelnelio;
            _menuList = new ListView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    var cell = new TextCell();
                    cell.SetBinding(TextCell.TextProperty, "Title");
                    return cell;
                })
            };
            _menuList.ItemTapped += MenuList_ItemTapped;
            // The first text comes through TranslateExtension, as the XAML pages' texts do: it sets
            // the user's language and, when that changed, drops the cached pages of the old one.
            var logoutButton = new Button { Text = (string)((IMarkupExtension)new TranslateExtension { Text = nameof(ResValues.Login_Logout) }).ProvideValue(null) };
            logoutButton.Clicked += LogoutButton_Clicked;
            // Fills the menu before the layout is assembled; UserUpdated then fills the header.
            ReloadMenuItems();
            Content = new StackLayout { Children = { _userPhoto, _userName, _menuList, logoutButton } };
            UserUpdated();
        }

        public void ReloadMenuItems() => _menuList.SetMenuItemsDataSource();

        public void UserUpdated()
        {
            var user = App.AuthenticatedUser?.User;
            // With no signed-in user the current name and photo stay as they are, empty on first
            // build.
            if (user == null) return;
            _userName.Text = user.FullName;
            _userPhoto.Source = UserService.Instance.GetCachedPhoto(user);
        }

        private async void MenuList_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var menuItem = (HomeMenuItem)e.Item;
            // The status check comes first, so a disabled item never reaches
            // NavigateFromMenuAsync.
            if (App.AuthenticatedUser.GetUserHandler().IsItemDisabledForAccountStatus(menuItem.Id))
            {
                await DisplayAlert(ResValues.EnabledAccount, ResValues.EnabledAccountRequiredMessage, ResValues.ConfirmOK);
                return;
            }
            // The item's Id is passed as its int value.
            await App.RootPage.NavigateFromMenuAsync((int)menuItem.Id);
        }

        private async void LogoutButton_Clicked(object sender, System.EventArgs e)
        {
            // The dialog returns true only for the Yes choice, and only then does logout run.
            if (await DisplayAlert(ResValues.Login_LogoutConfirmTitle, ResValues.Login_LogoutConfirmMessage, ResValues.ConfirmYes, ResValues.ConfirmNo))
                await LoginPage.LogoutAsync();
        }
    }
}
