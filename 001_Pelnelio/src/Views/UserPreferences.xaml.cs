/*
 * Settings page that shows the signed-in user's account options and acts on taps. The option list
 * comes from a shared helper and is then trimmed and retitled based on whether the user is a
 * doctor, the doctor's account flags and whether the email is verified. Taps dispatch on the item
 * Id, mostly to navigation methods on the user handler. Enabling or disabling a doctor account and
 * deleting an account both ask for confirmation, call UserService, then refresh the menus or log
 * out.
 */
using Pelnelio.Models;
using Pelnelio.Services;
using Pelnelio.Services.Users;
using Pelnelio.Views.Components;
using Pelnelio.Views.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Pelnelio.Views
{
    using Pelnelio.Languages;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserPreferences : ContentPage
    {
        public UserPreferences()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The list is rebuilt on every appearance, so titles and visibility reflect changes
            // made on pages pushed from here, such as verifying an email.
            this.LoadUserPreferencesItems();
        }

        public void LoadUserPreferencesItems()
        {
            IEnumerable<UserPreferencesMenuItem> items = ListViewHelper.GetItemsDataSource<UserPreferencesMenuItem, UserPreferencesMenuItemType>();

            // First throws InvalidOperationException if the helper's data source has no item with
            // this Id; the other First lookups below follow the same rule.
            items.First(x => x.Id == UserPreferencesMenuItemType.DonateInformation).Title = ResValues.Donate;

            if (!App.AuthenticatedUser.User.IsDoctor())
            {
                // Non-doctors lose the three doctor-only entries. The filtered sequence is
                // materialized into an array before any titles are changed.
                items = items
                    .Where(x => x.Id != UserPreferencesMenuItemType.ChatOptions
                             && x.Id != UserPreferencesMenuItemType.ManageDocuments
                             && x.Id != UserPreferencesMenuItemType.PaymentInformation)
                    .ToArray();

                // Non-doctors get a different label for this entry, because tapping it shows an
                // information popup instead of toggling a status.
                items.First(x => x.Id == UserPreferencesMenuItemType.ChangeAccountStatus).Title = ResValues.EnabledAccount;
            }
            else
            {
                // The direct cast relies on IsDoctor having just returned true for the same user
                // object.
                Data.Doctor.DoctorEntity doctor = (Data.Doctor.DoctorEntity)App.AuthenticatedUser.User;

                // A deactivated doctor sees the alternate wording for the status entry, used for
                // the enabling direction.
                if (!doctor.CuentaActivada)
                {
                    items.First(x => x.Id == UserPreferencesMenuItemType.ChangeAccountStatus).Title = ResValues.UserPreferencesMenuItemType_ChangeAccountStatus2;
                }

                // The alternate ChatOptions title is used only when all three consultation flags
                // are false. If any one of them is true, the default title stays.
                if (!doctor.AceptaCitaFisicaConPayPal && !doctor.AceptaChatExterno && !doctor.AceptaCitaVirtual)
                {
                    items.First(x => x.Id == UserPreferencesMenuItemType.ChatOptions).Title = ResValues.UserPreferencesMenuItemType_ChatOptions2;
                }
            }

            // With an unverified email, the account status entry is hidden for doctors and
            // non-doctors alike.
            if (!App.AuthenticatedUser.GetUserHandler().IsEmailVerified())
            {
                items = items.Where(x => x.Id != UserPreferencesMenuItemType.ChangeAccountStatus);
            }

            // The entry reads as a confirm-email action until the address is verified, matching
            // the branch taken when it is tapped.
            items.First(x => x.Id == UserPreferencesMenuItemType.ChangeEmail).Title = App.AuthenticatedUser.GetUserHandler().IsEmailVerified() ? ResValues.UserPreferencesMenuItemType_ChangeEmail : ResValues.UserPreferencesMenuItemType_ChangeEmail_Confirm;

            this.ListViewUserPreferences.ItemsSource = items;
        }

        private async void ListViewUserPreferences_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null) return;

            switch ((e.Item as UserPreferencesMenuItem).Id)
            {
                case UserPreferencesMenuItemType.ChangePassword:
                    await App.AuthenticatedUser.GetUserHandler().GoToChangePasswordAsync(this.Navigation);
                    break;
                case UserPreferencesMenuItemType.ChangeEmail:
                    // An unverified user is sent to the change-email flow with EmailType.Main. A
                    // verified user gets the overload without an email type.
                    if (!App.AuthenticatedUser.GetUserHandler().IsEmailVerified()) await App.AuthenticatedUser.GetUserHandler().GoToChangeEmailAsync(this.Navigation, Models.EmailType.Main);
                    else await App.AuthenticatedUser.GetUserHandler().GoToChangeEmailAsync(this.Navigation);
                    break;
                case UserPreferencesMenuItemType.ChangeAccountStatus:
                    // Only doctors can toggle their status here. Other users see a one-button
                    // popup showing the enabled-account text.
                    if (App.AuthenticatedUser.User.IsDoctor())
                    {
                        await this.ChangeDoctorAccountStatusAsync();
                    }
                    else
                    {
                        var popup = new TermsAndConditionsPopup(ResValues.EnabledAccount, false);
                        popup.PopupView.AppearanceMode = Syncfusion.XForms.PopupLayout.AppearanceMode.OneButton;
                        popup.Show(true);
                    }
                    break;
                case UserPreferencesMenuItemType.UpdateUserAccountInformation:
                    await App.AuthenticatedUser.GetUserHandler().GoToEditUserInformationAsync(this.Navigation);
                    break;
                case UserPreferencesMenuItemType.ChatOptions:
                    await App.AuthenticatedUser.GetUserHandler().GoToChatOptionsAsync(this.Navigation);
                    break;
                case UserPreferencesMenuItemType.ManageDocuments:
                    await App.AuthenticatedUser.GetUserHandler().GoToManageDocumentsAsync(this.Navigation);
                    break;
                case UserPreferencesMenuItemType.PaymentInformation:
                    await App.AuthenticatedUser.GetUserHandler().GoToPaymentInformationAsync(this.Navigation);
                    break;
                case UserPreferencesMenuItemType.DonateInformation:
                    await App.AuthenticatedUser.GetUserHandler().GoToDonateInformationAsync(this.Navigation);
                    break;
                case UserPreferencesMenuItemType.ChangeLanguage:
                    await App.AuthenticatedUser.GetUserHandler().GoToChangeLanguageAsync(this.Navigation);
                    break;
                case UserPreferencesMenuItemType.RateApp:
                    // Rating goes through a platform service resolved from DependencyService
                    // instead of through the user handler.
                    DependencyService.Get<IAppCoreService>().RequestAppReview();
                    break;
            }
        }

        /// <summary>
        /// Toggles the doctor's activation through the service and gives feedback that depends on
        /// the direction of the change.
        /// </summary>
        private async Task ChangeDoctorAccountStatusAsync()
        {
            Data.Doctor.DoctorEntity doctor = App.AuthenticatedUser.User as Data.Doctor.DoctorEntity;

            // The direction is captured before the service call, so the feedback below still knows
            // whether this was a disable or an enable, even if the entity changes.
            bool willDisableAccount = doctor.CuentaActivada;

            // result stays null when the user declines the disable confirmation, and that skips
            // all of the feedback below.
            MethodResult<bool> result = null;

            if (willDisableAccount)
            {
                bool confirmResult = await this.DisplayAlert(ResValues.DisableAccount_Title, ResValues.DisableAccount_ConfirmMessage, ResValues.ConfirmYes, ResValues.ConfirmNo);

                if (confirmResult)
                {
                    result = await UserService.Instance.ChangeDoctorAccountStatusAsync();
                }
            }
            else
            {

                // Enabling is refused only when a registration date exists and the license is
                // unverified. A doctor with no registration date skips this check.
                if (doctor.FechaRegistro.HasValue && !doctor.IsCedulaVerificada)
                {
                    await this.DisplayAlert(ResValues.ChangeAccountStatus_Title, ResValues.Error_CannotEnableAccount_LicenseNotVerified, ResValues.ConfirmOK);
                    return;
                }

                result = await UserService.Instance.ChangeDoctorAccountStatusAsync();
            }

            // Failure is signalled by a non-null Exception on the result, not by its Result value.
            if (result != null)
            {
                if (result.Exception != null)
                {
                    await this.DisplayAlert(ResValues.ChangeAccountStatus_Title, ResValues.ChangeAccountStatus_ErrorMessage, ResValues.ConfirmOK);
                }
                else
                {
                    // Both this list and the root side menu are reloaded, so their titles reflect
                    // the new status.
                    LoadUserPreferencesItems();

                    App.RootPage.CurrentMenuPage.ReloadMenuItems();

                    // Enabling ends with a modal alert, while disabling ends with a brief toast.
                    if (!willDisableAccount)
                    {
                        await this.DisplayAlert(ResValues.ChangeAccountStatus_Title, ResValues.EnableAccount_ConfirmMessage, ResValues.ConfirmOK);
                    }
                    else
                    {
                        DependencyService.Get<IToast>().Show(ResValues.ChangeAccountStatusConfirm);
                    }
                }
            }
        }

        private async void DeleteButton_Clicked(object sender, EventArgs e)
        {
            // The button stays disabled for the whole confirm-and-delete flow to block repeat
            // taps. It is re-enabled at the end whether the user confirms or cancels.
            this.DeleteButton.IsEnabled = false;

            bool confirmResult = await this.DisplayAlert(ResValues.DeleteAccount_Title, ResValues.DeleteAccount_ConfirmMessage, ResValues.ConfirmYes, ResValues.ConfirmNo);

            if (confirmResult)
            {
                MethodResult<bool> result = await UserService.Instance.DeleteAccountAsync();

                if (result.Result)
                {
                    await this.DisplayAlert(ResValues.DeleteAccount_Title, ResValues.DeleteAccount_SuccessMessage, ResValues.ConfirmOK);

                    // Logout runs only after the success alert is dismissed, so the message is
                    // seen before the session ends.
                    await LoginPage.LogoutAsync(null);
                }
                else
                {

                    String errorMessage = "";
                    // The exception message is compared with localized resource strings. Any other
                    // message falls back to the generic delete error text.
                    if (result.Exception.Message == ResValues.Error_PENDING_PAYMENT)
                    { errorMessage = ResValues.Error_PENDING_PAYMENT; }
                    else if(result.Exception.Message == ResValues.Error_APPOINTMENTS_PENDING)
                    { errorMessage = ResValues.Error_APPOINTMENTS_PENDING; }
                    else { errorMessage = ResValues.DeleteAccount_ErrorMessage; }

                    await this.DisplayAlert(ResValues.ErrorLabel, errorMessage, ResValues.ConfirmOK);

                }
            }

            this.DeleteButton.IsEnabled = true;
        }
    }
}
