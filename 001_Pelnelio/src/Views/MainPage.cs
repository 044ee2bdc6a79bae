/*
 * Hosts the signed-in user's main screen as a flyout page whose detail area is swapped by menu
 * item id, starting from the user handler's default item. Each time the page appears it checks
 * App.PendingValidationByToken and the user's email state, and at most one branch runs: open an
 * email change, show a reminder, or open the password change. When the detail is a NavigationPage,
 * its push and pop events are moved to each new detail page. This ensures that every navigation,
 * and construction itself, starts App.ReloadDoctorServicePaymentAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pelnelio.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.Languages;

namespace Pelnelio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : FlyoutPage
    {
        public MenuPage CurrentMenuPage => MenuPage;

        public MainPage()
        {
            InitializeComponent();

            // Bindings in the page's markup resolve against the page's own members.
            BindingContext = this;

            // Popover makes the flyout overlay the detail area instead of sitting beside it.
            FlyoutLayoutBehavior = FlyoutLayoutBehavior.Popover;

            var defaultMenuItem = App.AuthenticatedUser.GetUserHandler().DefaultMenuItem;

            // Invalid means the user has no default menu item, so the constructor does no menu
            // navigation.
            if (defaultMenuItem != HomeMenuItemType.Invalid)
            {
                // The enum is cast because menu navigation takes int ids, and the task is not
                // awaited, so the constructor carries on at once.
                NavigateFromMenuAsync((int)defaultMenuItem);
            }

            // Assigning Detail raises no Pushed event, so the first payment reload is started
            // directly.
            OnNavigated();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, so a validation token set while the page was hidden is
            // handled when the page is shown again.
            HandlePendingValidationsAsync();
        }

        private async Task HandlePendingValidationsAsync()
        {
            // The branches are tested in order and only the first match runs, so pending email
            // tokens take precedence over the reminders.
            if (App.PendingValidationByToken.Key == ValidationByTokenType.Email)
            {
                await App.AuthenticatedUser.GetUserHandler().GoToChangeEmailAsync(Detail.Navigation, EmailType.Main);
            }
            else if (App.PendingValidationByToken.Key == ValidationByTokenType.PayPalEmail)
            {
                await App.AuthenticatedUser.GetUserHandler().GoToChangeEmailAsync(Detail.Navigation, EmailType.Paypal);
            }
            // A pending password change skips the two reminders below and reaches its own branch.
            else if (App.AuthenticatedUser.GetUserHandler().IsEmailVerified() == false && !App.PendingValidationByToken.Key.HasValue)
            {
                if (!App.PendingValidationByToken.Key.HasValue)
                {
                    // The reminder alert is queued on the main thread rather than shown inline.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        var reminderMessage = App.AuthenticatedUser.User.IsDoctor() ? ResValues.DoctorAccount_EmailNotConfirmedReminder : ResValues.PacienteAccount_EmailNotConfirmedReminder;
                        await DisplayAlert(ResValues.Account_EmailNotConfirmed, reminderMessage, ResValues.ConfirmOK);
                    });
                }
            }
            else if (App.AuthenticatedUser.GetUserHandler().MustValidatePayPalEmail() && !App.PendingValidationByToken.Key.HasValue)
            {
                if (!App.PendingValidationByToken.Key.HasValue)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        var reminderMessage = ResValues.DoctorAccount_PayPalEmailNotConfirmedReminder;
                        // DisplayAlert with two buttons returns true only for ConfirmYes, so
                        // choosing ConfirmLater just closes the alert.
                        if (await DisplayAlert(ResValues.Account_EmailNotConfirmed, reminderMessage, ResValues.ConfirmYes, ResValues.ConfirmLater))
                        {
                            await App.AuthenticatedUser.GetUserHandler().GoToChangeEmailAsync(Detail.Navigation, EmailType.Paypal);
                        }
                    });
                }
            }
            else if (App.PendingValidationByToken.Key == ValidationByTokenType.PasswordChange)
            {
                await Detail.Navigation.PushAsync(new ChangeUserPassword(false, App.AuthenticatedUser.User.IsDoctor()));
            }
        }

        public async Task<bool> NavigateFromMenuAsync(int id)
        {
            try
            {
                var newPage = App.AuthenticatedUser.GetUserHandler().LoadItemMenu(id);

                // Returns false without changes when the handler yields no page or the page
                // already shown.
                if (newPage != null && Detail != newPage)
                {
                    // A page reused from an earlier placement still carries its old Parent, which
                    // is cleared before it becomes Detail.
                    if (newPage.Parent != null)
                        newPage.Parent = null;

                    //Unattach Navigation Events on last page
                    if (Detail is NavigationPage navigationPage)
                    {
                        // Detaching keeps the replaced navigation stack from raising reloads after
                        // it leaves the screen.
                        navigationPage.Pushed -= NavigationPage_Pushed;
                        navigationPage.Popped -= NavigationPage_Popped;
                        navigationPage.PoppedToRoot -= NavigationPage_PoppedToRoot;
                    }

                    Detail = newPage;

                    //Attach Navigation Events on new page
                    if (Detail is NavigationPage newNavigationPage)
                    {
                        newNavigationPage.Pushed += NavigationPage_Pushed;
                        newNavigationPage.Popped += NavigationPage_Popped;
                        newNavigationPage.PoppedToRoot += NavigationPage_PoppedToRoot;
                    }

                    // On Android only, the flyout is closed 100 ms after the detail swap.
                    if (Device.RuntimePlatform == Device.Android)
                        await Task.Delay(100);

                    IsPresented = false;

                    return true;
                }
            }
            catch (Exception ex)
            {
                // The error is logged with the user identity, which may be null, the action name
                // and the menu id, and then a generic alert is shown.
                Services.Analytics.Crashes.TrackError(ex, new Dictionary<string, string> { { "AuthenticatedUser", App.AuthenticatedUser?.Identity }, { "Action", "NavigateFromMenuAsync" }, { "MenuItem", id.ToString() } });

                await DisplayAlert(ResValues.ErrorLabel, ResValues.UnknownErrorMessage, ResValues.ConfirmOK);
            }

            return false;
        }

        private void NavigationPage_PoppedToRoot(object sender, NavigationEventArgs e)
        {
            OnNavigated();
        }

        private void NavigationPage_Popped(object sender, NavigationEventArgs e)
        {
            OnNavigated();
        }

        private void NavigationPage_Pushed(object sender, NavigationEventArgs e)
        {
            OnNavigated();
        }

        /// <summary>
        /// All three navigation events funnel here; the reload task is started but not awaited, so
        /// the handlers return immediately.
        /// </summary>
        private void OnNavigated()
        {
            OnNavigatedAsync();
        }

        private async Task OnNavigatedAsync()
        {
            // Each detail navigation change triggers this App-level reload.
            await App.ReloadDoctorServicePaymentAsync();
        }
    }
}
