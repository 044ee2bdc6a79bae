/*
 * A Xamarin.Forms page for changing or resetting a password in two steps. Saving validates the
 * entries and asks the user service to send a verification token; the page then switches to a
 * token entry, and submitting the token finalises the new password. In forgot-password mode the
 * email entry supplies the identity and a successful reset logs the user in; otherwise the
 * signed-in identity is used and the user is logged out. The toolbar icon value tells the save
 * handler which step is showing.
 */
using System;
using System.Collections.Generic;
using Pelnelio.Languages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Pelnelio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangeUserPassword : ContentPage
    {
        readonly bool _forgotPassword = false;
        readonly bool _isDoctor = false;
        /// <summary>
        /// Defaults to the signed-in change-password mode, with the doctor flag taken from the
        /// authenticated user.
        /// </summary>
        public ChangeUserPassword() : this(false, App.AuthenticatedUser.User.IsDoctor())
        {
        }

        public ChangeUserPassword(bool forgotPassword, bool isDoctor)
        {
            InitializeComponent();
            _forgotPassword = forgotPassword;
            Title = _forgotPassword ? ResValues.ForgotPasswordTitle : ResValues.Preferences_ChangePasswordTitle;
            _isDoctor = isDoctor;
            // The chained assignment shows the email entry only when resetting a forgotten
            // password and the old-password entry only otherwise.
            OldPasswordLayout.IsVisible = !(EmailLayout.IsVisible = _forgotPassword);
            TokenEntry.Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeCharacter);

            // A null pending type becomes the enum's default through GetValueOrDefault, so only a
            // stored PasswordChange reopens the token step.
            if (App.PendingValidationByToken.Key.GetValueOrDefault() == Models.ValidationByTokenType.PasswordChange)
            {
                ShowValidateTokenInput();
            }
        }

        async void SaveToolbarItem_Clicked(object sender, EventArgs e)
        {
            // This icon value is set only by ShowValidateTokenInput, so here the toolbar item
            // cancels the token step instead of saving.
            if (SaveToolbarItem.FontIcon == "\uF00D")
            {
                var cancelChangingPassword = await DisplayAlert(ResValues.ConfirmCancel, ResValues.CancelEmailValidationMessage, ResValues.ConfirmYes, ResValues.ConfirmNo);
                if (cancelChangingPassword)
                {
                    // Clears the pending token state and persists the application properties so a
                    // restart does not reopen the token step.
                    App.PendingValidationByToken = default(System.Collections.Generic.KeyValuePair<Models.ValidationByTokenType?, string>);
                    await Application.Current.SavePropertiesAsync();
                    await Navigation.PopAsync();
                }
            }
            else if ((_forgotPassword && Pelnelio.Views.Behaviors.ValidationHelper.IsValid(EmailEntry) || !_forgotPassword && Pelnelio.Views.Behaviors.ValidationHelper.IsValid(OldPasswordEntry)) && Pelnelio.Views.Behaviors.ValidationHelper.IsValid(NewPasswordEntry) && Pelnelio.Views.Behaviors.ValidationHelper.IsValid(NewPasswordRepeatEntry))
            {
                ((ToolbarItem)sender).IsEnabled = false;
                var newPasswordRequest = new Models.NewPasswordRequest()
                {
                    Identity = GetCurrentEmail(),
                    NewPassword = NewPasswordEntry.Text,
                    OldPassword = OldPasswordEntry.Text,
                };
                var savePasswordRequestResult = await Services.Users.UserService.Instance.RequestPasswordAsync(newPasswordRequest, _isDoctor, _forgotPassword);
                if (savePasswordRequestResult.Result)
                {
                    //Show next step
                    var messageSentConfirmation = (_forgotPassword || !App.AuthenticatedUser.GetUserHandler().IsEmailVerified()) ? ResValues.VerificationEmailSentIfExists : ResValues.VerificationEmailSent;
                    await DisplayAlert(ResValues.Preferences_NewPassword, messageSentConfirmation, ResValues.ConfirmOK);
                    ShowValidateTokenInput();
                }
                else
                {
                    //Display error
                    string errorMessage = !string.IsNullOrEmpty(savePasswordRequestResult.Exception?.Message) ? savePasswordRequestResult.Exception?.Message : ResValues.Preferences_ErrorChangingPasswordMessage;
                    await DisplayAlert(ResValues.Preferences_ErrorChangingPasswordTitle, errorMessage, ResValues.ConfirmOK);
                    // Also re-enables the save item.
                    ShowPasswordInput();
                }
                ((ToolbarItem)sender).IsEnabled = true;
            }
        }

        private void ShowValidateTokenInput()
        {
            SaveToolbarItem.FontIcon = "\uF00D";
            PasswordsLayout.IsVisible = false;
            ValidateTokenLayout.IsVisible = true;
        }

        private void ShowPasswordInput()
        {
            SaveToolbarItem.FontIcon = "\uF00C";
            SaveToolbarItem.IsEnabled = true;
            PasswordsLayout.IsVisible = true;
            ValidateTokenLayout.IsVisible = false;
        }

        string GetCurrentEmail()
        {
            // In signed-in mode a null authenticated user yields a null identity.
            return _forgotPassword ? EmailEntry.Text : App.AuthenticatedUser?.Identity;
        }

        private async void ValidateTokenButton_Clicked(object sender, EventArgs e)
        {
            var savePasswordResult = await Services.Users.UserService.Instance.UpdatePasswordAsync(GetCurrentEmail(), TokenEntry.Text, _isDoctor);
            // Success is judged only by the absence of an exception.
            if (savePasswordResult.Exception == null)
            {
                if (_forgotPassword)
                {
                    // The value returned by the update is passed straight into the login; if that
                    // login fails the session is cleared.
                    var result = await LoginPage.LoginAsync(GetCurrentEmail(), savePasswordResult.Result, _isDoctor, false);
                    if (!result)
                    {
                        await LoginPage.LogoutAsync(null);
                    }
                }
                else
                {
                    //Inform user password has changed, login is required
                    DependencyService.Get<IToast>().Show(ResValues.UpdateAccountLoginRequired_SuccessMessage);
                    // A changed password ends the current session, so the user must sign in again.
                    await LoginPage.LogoutAsync(null);
                }
            }
            else
            {
                await DisplayAlert(ResValues.Preferences_ErrorChangingPasswordTitle, ResValues.Preferences_ErrorChangingPasswordCheckTokenMessage, ResValues.ConfirmOK);
            }
        }

        private void ResendCode_Clicked(object sender, EventArgs e)
        {
            // Resetting the icon first makes the save handler take its request branch and resend
            // using the still-filled entries instead of the cancel branch.
            ShowPasswordInput();
            //send password email
            SaveToolbarItem_Clicked(SaveToolbarItem, EventArgs.Empty);
        }
    }
}
