/*
 * A Xamarin.Forms page for writing a support message. The constructor lays out the form. It shows
 * the sender name and email fields only when no user is signed in, and sizes the editor to the
 * height the host page has left. The send handler disables the button, validates every field in
 * the page content, and then sends through the anonymous or the signed-in service call. On success
 * it navigates away. On failure it re-enables the button. While the page is visible it switches
 * the Android keyboard mode to Resize, and it switches back to Pan when the page disappears.
 */
using Pelnelio.Models;
using Pelnelio.Services;
using Pelnelio.Services.Core;
using Pelnelio.Views.Behaviors;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.Languages;

namespace Pelnelio.Views.Core
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewMessagePage : ContentPage
    {
        public NewMessagePage()
        {
            // The binding context is set before InitializeComponent so that XAML bindings resolve
            // against the page itself.
            BindingContext = this;
            InitializeComponent();

            MessageDate.Text = $"{DateTime.Now.ToShortTimeString()} {DateTime.Now.ToShortDateString()}";
            RecipientLabel.Text = ResValues.HomeMenuItemType_Support;
            MessageTextEditor.IsEnabled = true;
            SendMessageButton.Text = "\uf1d8";
            // A signed-in user is identified by the account, so the sender fields are only needed,
            // and later read, for anonymous sends.
            SenderInformationLayout.IsVisible = App.AuthenticatedUser?.User == null;
            var senderInformationLayoutHeight = SenderInformationLayout.IsVisible ? SenderInformationLayout.HeightRequest + 50 : 0;

            // The main page must be either a FlyoutPage or a NavigationPage, because any other
            // type makes the cast throw.
            var detailPageHeight = Application.Current.MainPage is FlyoutPage flypPage ? flypPage.Detail.ContainerArea.Height : ((NavigationPage)Application.Current.MainPage).CurrentPage.Height;
            // For example, a 700 detail height, a subject HeightRequest of 50 and a visible sender
            // layout of 150 + 50 give 700 - 130 - 50 - 200 = 320.
            MessageTextInputLayout.HeightRequest = this.MessageTextEditor.HeightRequest = detailPageHeight - 130 - this.MessageSubject.HeightRequest - senderInformationLayoutHeight; //OverallHeight - other controls height - required space 

            // Anonymous users and non-doctors get the patient explanation, and only doctors get
            // the doctor text.
            if (App.AuthenticatedUser?.User == null || App.AuthenticatedUser.User.IsDoctor() == false)
            {
                DisplayAlert(ResValues.NewSupportMessageTitle, ResValues.SupportDescriptionMessagePatient, ResValues.ConfirmOK);
            }
            else
            {
                DisplayAlert(ResValues.NewSupportMessageTitle, ResValues.SupportDescriptionMessageDoctor, ResValues.ConfirmOK);
            }
        }

        private async void SendMessageButton_Clicked(object sender, EventArgs e)
        {
            // Disabling the button first stops repeated taps from sending duplicates while
            // validation and the request run.
            Device.BeginInvokeOnMainThread(() =>
            {
                this.IsBusy = true;
                SendMessageButton.IsEnabled = false;
            });

            //Validate if All Fields has been Valid values
            IEnumerable<ValidationResult> validationResult = ValidationHelper.ValidateAll(this.Content);
            // Any validation result means a field failed, so the button is re-enabled and nothing
            // is sent.
            if (validationResult.Any())
            {
                DependencyService.Get<IToast>().Show(ResValues.Validation_CheckRequiredFields);

                Device.BeginInvokeOnMainThread(() =>
                {
                    this.IsBusy = false;
                    SendMessageButton.IsEnabled = true;
                });
                return;
            }

            string subject = this.MessageSubjectEntry.Text;
            string message = this.MessageTextEditor.Text;

            // Anonymous sends pass the typed email and full name plus two empty strings, while
            // signed-in sends let the service supply the sender.
            MethodResult<bool> sendResult = (App.AuthenticatedUser?.User == null) ?
                sendResult = await CoreService.Instance.SentSupportMessageAsync(subject, message, this.SenderEmailEntry.Text, this.SenderFullNameEntry.Text, string.Empty, string.Empty) :
                await CoreService.Instance.SentSupportMessageForCurrentUserAsync(subject, message);

            if (sendResult.Result == false)
            {
                // The service's exception text is preferred when present, with the generic error
                // as a fallback.
                string errorMessage = !string.IsNullOrEmpty(sendResult.Exception?.Message) ? sendResult.Exception.Message : ResValues.Error_CannotSendMessage;
                await DisplayAlert(ResValues.ErrorLabel, errorMessage, ResValues.ConfirmOK);
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.IsBusy = false;
                    SendMessageButton.IsEnabled = true;
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.IsBusy = false;
                    SendMessageButton.IsEnabled = true;
                });

                DependencyService.Get<IKeyboardHelper>().HideKeyboard();
                DependencyService.Get<IToast>().Show(ResValues.NewMessageSend_Success);

                //If User are Login go to default page on normal mode. Not root page. In other case close modal
                if (App.AuthenticatedUser?.User != null)
                {
                    await App.AuthenticatedUser.GetUserHandler().GoToDefaultPageAsync(this.Navigation, false);
                }
                else
                {
                    await this.Navigation.PopModalAsync();
                }
            }
        }

        /// <summary>
        /// Resize keeps the tall editor visible above the soft keyboard while this page is shown.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Set SoftInput mode for Android to Resize
            Xamarin.Forms.PlatformConfiguration.AndroidSpecific.Application.UseWindowSoftInputModeAdjust(
                Xamarin.Forms.Application.Current.On<Xamarin.Forms.PlatformConfiguration.Android>(),
                Xamarin.Forms.PlatformConfiguration.AndroidSpecific.WindowSoftInputModeAdjust.Resize);
        }

        protected override void OnDisappearing()
        {
            // Pan is restored on leaving so that other pages keep the default keyboard behaviour.
            base.OnDisappearing();

            // Set SoftInput mode for Android back to Pan
            Xamarin.Forms.PlatformConfiguration.AndroidSpecific.Application.UseWindowSoftInputModeAdjust(
                Xamarin.Forms.Application.Current.On<Xamarin.Forms.PlatformConfiguration.Android>(),
                Xamarin.Forms.PlatformConfiguration.AndroidSpecific.WindowSoftInputModeAdjust.Pan);
        }
    }
}
