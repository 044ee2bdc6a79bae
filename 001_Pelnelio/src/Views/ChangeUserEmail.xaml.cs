/*
 * Code-behind for a page where the user changes or confirms their main or PayPal email, in two
 * steps: submit the address with a password, then enter a code to validate it. The page switches
 * between the two forms by toggling layouts and the toolbar glyph. The toolbar handler reads that
 * glyph to decide whether it cancels or submits. On open, a pending validation stored on App, or
 * an unverified forced main email, skips straight to the code form. A valid code either logs the
 * user out (main email) or closes the page (PayPal).
 */
using Pelnelio.Models;
using Pelnelio.Services.Users;
using Pelnelio.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.Languages;

namespace Pelnelio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangeUserEmail : ContentPage
    {
        /// <summary>
        /// When set, the email type is fixed and the type picker stays hidden; the
        /// pending-validation branches set it even when the caller passed null.
        /// </summary>
        private EmailType? _forcedEmailType;

        public ChangeUserEmail(EmailType? forcedEmailType = null)
        {
            InitializeComponent();

            Title = ResValues.Preferences_ChangeEmailTitle;

            // Capitalizes entered characters so typed codes come out in upper case.
            TokenEntry.Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeCharacter);

            _forcedEmailType = forcedEmailType;

            // Not awaited, so everything after the method's first await, including the picker
            // setup, runs after the constructor has returned.
            HandlePendingValidationAsync();
        }

        private async Task HandlePendingValidationAsync()
        {
            // A pending token saved on App takes priority over the forcedEmailType argument, so
            // reopening the page resumes code entry for the stored address.
            if (App.PendingValidationByToken.Key == Models.ValidationByTokenType.Email)
            {
                _forcedEmailType = Models.EmailType.Main;
                NewEmailEntry.Text = App.PendingValidationByToken.Value;

                if (!App.AuthenticatedUser.GetUserHandler().IsEmailVerified())
                {
                    Title = ResValues.AccountEmailConfirmationTitle;
                }

                ShowValidationCodeInput();
            }
            else if (App.PendingValidationByToken.Key == Models.ValidationByTokenType.PayPalEmail)
            {
                _forcedEmailType = Models.EmailType.Paypal;
                NewEmailEntry.Text = App.PendingValidationByToken.Value;

                ShowValidationCodeInput();
            }
            else if (_forcedEmailType == EmailType.Main && !App.AuthenticatedUser.GetUserHandler().IsEmailVerified())
            {
                NewEmailEntry.Text = App.AuthenticatedUser.User.Email;
                Title = ResValues.AccountEmailConfirmationTitle;

                ShowValidationCodeInput();

                // Request email verification
                var saveEmailRequestResult = await UserService.Instance.RequestEmailAsync(new NewEmailRequest
                {
                    EmailType = EmailType.Main,
                    Identity = App.AuthenticatedUser.Identity,
                    NewEmail = App.AuthenticatedUser.User.Email
                });

                // This branch checks Exception, whereas the save handler checks Result; a failure
                // alerts the user and leaves the page.
                if (saveEmailRequestResult.Exception != null)
                {
                    var errorMessage = string.IsNullOrEmpty(saveEmailRequestResult.Exception?.Message)
                        ? ResValues.Preferences_ErrorChangingEmailMessage
                        : saveEmailRequestResult.Exception?.Message;

                    await DisplayAlert(
                        ResValues.Preferences_ErrorChangingEmailTitle,
                        errorMessage,
                        ResValues.ConfirmOK);

                    await this.Navigation.PopAsync();
                    // Returning here skips the picker setup below, which is harmless because the
                    // page is being popped.
                    return;
                }

                await DisplayAlert(
                    ResValues.Preferences_NewEmail,
                    ResValues.VerificationEmailSent,
                    ResValues.ConfirmOK);
            }

            // Each item's Key supplies the EmailType for the request and its Value is the label;
            // index 0 selects Main by default.
            EmailTypePicker.ItemsSource = new List<KeyValuePair<EmailType, string>>()
            {
                new KeyValuePair<EmailType, string>(EmailType.Main, ResValues.EmailType_Main),
                new KeyValuePair<EmailType, string>(EmailType.Paypal, ResValues.EmailType_Paypal)
            };
            EmailTypePicker.SelectedIndex = 0;
            // Hidden whenever a type is forced, so the SelectedItem cast in the save handler only
            // matters when the user could choose.
            EmailTypeLayout.IsVisible = !_forcedEmailType.HasValue;
        }

        private async void SaveToolbarItem_Clicked(object sender, EventArgs e)
        {
            // User clicked the cancel button
            if (SaveToolbarItem.FontIcon == "\uF00D")
            {
                var cancelConfirmation = await DisplayAlert(
                    ResValues.ConfirmCancel,
                    ResValues.CancelEmailValidationMessage,
                    ResValues.ConfirmYes,
                    ResValues.ConfirmNo);

                if (cancelConfirmation)
                {
                    // A default pair has a null key, which matches neither token branch, so the
                    // next visit starts at the email form; the properties are persisted before
                    // leaving.
                    App.PendingValidationByToken = new KeyValuePair<ValidationByTokenType?, string>();
                    await Application.Current.SavePropertiesAsync();

                    await this.Navigation.PopAsync();
                }

                return;
            }

            // User clicked the confirmation button
            if (Pelnelio.Views.Behaviors.ValidationHelper.IsValid(NewEmailEntry)
                && Pelnelio.Views.Behaviors.ValidationHelper.IsValid(PasswordEntry))
            {
                ((ToolbarItem)sender).IsEnabled = false;

                var newEmailRequest = new NewEmailRequest
                {
                    Identity = App.AuthenticatedUser.Identity,
                    NewEmail = NewEmailEntry.Text,
                    Password = PasswordEntry.Text,
                    EmailType = _forcedEmailType ?? ((KeyValuePair<EmailType, string>)EmailTypePicker.SelectedItem).Key
                };

                var saveEmailRequestResult = await UserService.Instance.RequestEmailAsync(newEmailRequest);

                if (saveEmailRequestResult.Result)
                {
                    await this.DisplayAlert(
                        ResValues.Preferences_NewEmail,
                        ResValues.VerificationEmailSent,
                        ResValues.ConfirmOK);

                    ShowValidationCodeInput();
                }
                else
                {
                    var errorMessage = string.IsNullOrEmpty(saveEmailRequestResult.Exception?.Message)
                        ? ResValues.Preferences_ErrorChangingEmailMessage
                        : saveEmailRequestResult.Exception?.Message;

                    await this.DisplayAlert(
                        ResValues.Preferences_ErrorChangingEmailTitle,
                        errorMessage,
                        ResValues.ConfirmOK);

                    // Also clears any typed code and restores the submit glyph.
                    ShowEmailInput();
                }

                ((ToolbarItem)sender).IsEnabled = true;
            }
        }

        private void ShowEmailInput()
        {
            // Clears an old code so it isn't submitted against a newly requested one.
            TokenEntry.Text = string.Empty;
            SaveToolbarItem.FontIcon = "\uF00C";
            NewInformationLayout.IsVisible = true;
            ValidateTokenLayout.IsVisible = false;
        }

        private void ShowValidationCodeInput()
        {
            SaveToolbarItem.FontIcon = "\uF00D";
            NewInformationLayout.IsVisible = false;
            ValidateTokenLayout.IsVisible = true;
        }

        private async void ValidateTokenButton_Clicked(object sender, EventArgs e)
        {
            // Only the token is sent; the returned ValidationType, not this page's state, decides
            // whether the main or PayPal address was confirmed.
            var result = await UserService.Instance.UpdateEmailAsync(TokenEntry.Text);

            if (result.Exception == null)
            {
                if (result.Result.ValidationType == ValidationByTokenType.Email)
                {
                    DependencyService.Get<IToast>().Show(ResValues.UpdateAccountLoginRequired_SuccessMessage);
                    // A confirmed main email changes the login, so the session is ended rather
                    // than the page closed.
                    await LoginPage.LogoutAsync();
                }
                else
                {
                    DependencyService.Get<IToast>().Show(ResValues.VerifyPayPalEmail_SuccessMessage);
                    await this.Navigation.PopAsync();
                }
            }
            else
            {
                await this.DisplayAlert(
                    ResValues.Preferences_ErrorChangingEmailTitle,
                    ResValues.Preferences_ErrorChangingEmailCheckTokenMessage,
                    ResValues.ConfirmOK);
            }
        }

        /// <summary>
        /// Returns to the email form instead of calling the service, so a new code needs the
        /// address and password to be submitted again.
        /// </summary>
        private void ResendCode_Clicked(object sender, EventArgs e)
        {
            ShowEmailInput();
        }
    }
}
