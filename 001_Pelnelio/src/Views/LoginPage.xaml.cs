/*
 * Code-behind for the login screen, which also holds the shared login and logout flows.
 * Login_Clicked disables the button and calls LoginAsync. LoginAsync asks UserService for a user
 * and stops with a toast on an exception or a rules-broken flag. On success it stores the user in
 * App, replaces MainPage, shows a welcome toast, tracks analytics and checks payment. LogoutAsync
 * runs the reverse steps and ends back on a LoginPage. The remaining handlers open
 * account-creation, password-reset and support pages, or switch the button text between patient
 * and doctor.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Markup;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.Languages;

namespace Pelnelio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        public IServiceProvider serviceProvider;

        public LoginPage()
        {
            InitializeComponent();
            // XAML bindings resolve against the page's own properties.
            BindingContext = this;
            LoginButton.BackgroundColor = Color.Accent;
            LoginButton.TextColor = Color.White;

            EmailLayout.LeadingView = new Components.FontAwesomeIcon("\uf0e0") { TextColor = Color.Accent, VerticalTextAlignment = TextAlignment.Center };
            PasswordLayout.LeadingView = new Components.FontAwesomeIcon("\uf023") { TextColor = Color.Accent, VerticalTextAlignment = TextAlignment.Center };
        }

        /// <summary>
        /// The button stays disabled while the login runs, so a second tap cannot start a parallel
        /// login.
        /// </summary>
        private async void Login_Clicked(object sender, EventArgs e)
        {
            IsBusy = true;
            LoginButton.IsEnabled = false;
            await LoginAsync(EmailEntry.Text, PasswordEntry.Text, ImADoctorEntry.IsChecked);
            // This runs whether LoginAsync returned true or false, clearing the password and
            // re-enabling the button even after MainPage has been replaced.
            Device.BeginInvokeOnMainThread(() =>
            {
                PasswordEntry.Text = string.Empty;
                LoginButton.IsEnabled = true;
                IsBusy = false;
            });
        }


        /// <summary>
        /// Returns true only after the user is stored and MainPage is swapped. Returns false on a
        /// service exception or a locked account. raw is passed through to the service unchanged.
        /// </summary>
        public static async Task<bool> LoginAsync(string email, string password, bool isDoctor, bool raw = true)
        {
            var authenticatedUserResult = await Services.Users.UserService.Instance.LoginAsync(email, password, isDoctor, raw);

            // On this failure path nothing in App is changed; only the exception message is shown.
            if (authenticatedUserResult.Exception != null)
            {
                DependencyService.Get<IToast>().Show(authenticatedUserResult.Exception.Message);
                return false;
            }

            // A "Si" flag sends the user through BrokeRulesLogoutAsync with no argument. That
            // method logs out App.AuthenticatedUser, which this login has not set yet, so it is
            // whatever user App held before, possibly null.
            if (authenticatedUserResult.Result.User.Rompio_Normas == "Si")
            {
                await BrokeRulesLogoutAsync();
                return false;
            }

            // This must come before the welcome message, which reads App.AuthenticatedUser to pick
            // the gendered format.
            await App.SetAuthenticatedUserAsync(authenticatedUserResult.Result);

            Application.Current.MainPage = new MainPage();

            // When IsMale is true the male format is used. Either format receives Nombre,
            // ApellidoPaterno and ApellidoMaterno as arguments 0, 1 and 2.
            string welcomeFormat = App.AuthenticatedUser.User.IsMale() ? ResValues.Login_WelcomeMessageFormat_Male : ResValues.Login_WelcomeMessageFormat_Female;
            DependencyService.Get<IToast>().Show(string.Format(welcomeFormat, authenticatedUserResult.Result.User.Nombre, authenticatedUserResult.Result.User.ApellidoPaterno, authenticatedUserResult.Result.User.ApellidoMaterno));

            Services.Analytics.Analytics.TrackEvent("Login", new Dictionary<string, string> {
                { "AuthenticatedUser", App.AuthenticatedUser?.Identity }
            });

            // The payment check is awaited last, after the new MainPage is already showing.
            await ((App)Application.Current).CheckCurrentUserPaymentAsync();

            return true;
        }

        /// <summary>
        /// Performs a full logout first, then shows the locked-account toast.
        /// </summary>
        public static async Task BrokeRulesLogoutAsync(Models.AuthenticatedUserModel authenticatedUser = null)
        {
            if (authenticatedUser == null)
                authenticatedUser = App.AuthenticatedUser;
            await LogoutAsync(authenticatedUser);
            DependencyService.Get<IToast>().Show(ResValues.Error_LOCKED_ACCOUNT);
        }
        /// <summary>
        /// The order is: clear the page cache, send analytics, set busy, end the session, log out
        /// the service and the role handler, clear App's user, and finally restore the login page.
        /// </summary>
        public static async Task LogoutAsync(Models.AuthenticatedUserModel authenticatedUser = null)
        {
            // remove static cache of user pages
            App.AuthenticatedUser?.GetUserHandler()?.ClearPagesCache();

            if (authenticatedUser == null)
                authenticatedUser = App.AuthenticatedUser;
            Services.Analytics.Analytics.TrackEvent("Logout", new Dictionary<string, string> {
                { "AuthenticatedUser", authenticatedUser?.Identity }
            });
            Device.BeginInvokeOnMainThread(() =>
            {
                Application.Current.MainPage.IsBusy = true;
            });
            // clear repo vs api
            await Task.Run(() => DependencyService.Get<Services.ISessionService>().Logout());

            // With no user at all, only the session is cleared and the login page restored.
            if (authenticatedUser != null)
            {
                // The handler is taken from the user being logged out, before App's user is set to
                // null.
                var userHandler = authenticatedUser?.GetUserHandler();
                await Services.Users.UserService.Instance.LogoutAsync();
                if (userHandler != null)
                {
                    await userHandler.LogoutAsync();
                }

                await App.SetAuthenticatedUserAsync(null);
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                Application.Current.MainPage.IsBusy = false;
                // A new NavigationPage with a fresh LoginPage is set unless MainPage is already a
                // NavigationPage showing App.LoginPage.
                if (Application.Current.MainPage as NavigationPage is null || ((Application.Current.MainPage) as NavigationPage).CurrentPage != App.LoginPage)
                    Application.Current.MainPage = new NavigationPage(new LoginPage());
            });
        }

        async void CreateAccountButton_Clicked(object sender, EventArgs e)
        {

            // The destructive button is null. Cancel or dismissing returns a value that matches
            // neither option, so nothing is pushed.
            string choice = await DisplayActionSheet(
                ResValues.Login_CreateAccountTitle,
                ResValues.ConfirmCancel,
                null,
                ResValues.Login_CreatePacienteAccount,
                ResValues.Login_CreateDoctorAccount
            );

            if (choice == ResValues.Login_CreatePacienteAccount)
            {
                await Navigation.PushAsync(new Views.Paciente.PacienteAccount());
            }
            else if (choice == ResValues.Login_CreateDoctorAccount)
            {
                await Navigation.PushAsync(new Views.Doctor.DoctorAccount());
            }
        }

        protected override void OnAppearing()
        {
            var i18n = new TranslateExtension();
            // Login page translations are reset before the base handler and the rest of the setup
            // run.
            i18n.ResetLoginPage();

            base.OnAppearing();
            // This message is paired with "allowLandScapePortrait", which OnDisappearing sends.
            MessagingCenter.Send<LoginPage>(this, "preventLandScape");
            Xamarin.Forms.PlatformConfiguration.AndroidSpecific.Application.UseWindowSoftInputModeAdjust(Application.Current.On<Xamarin.Forms.PlatformConfiguration.Android>(), Xamarin.Forms.PlatformConfiguration.AndroidSpecific.WindowSoftInputModeAdjust.Pan);
            // The margin is 35 on high-resolution devices and 10 otherwise.
            LoginFormLayout.Margin = App.IsHightResolution ? 35 : 10;

            Device.BeginInvokeOnMainThread(() =>
            {
            });
            Device.BeginInvokeOnMainThread(async () =>
            {
                // After a 100 ms wait, LoginBoxFrame fades to full opacity over 600 ms with linear
                // easing.
                await Task.Delay(100);
                await Task.WhenAll(
                    LoginBoxFrame.FadeTo(1, 600, Easing.Linear)
                );
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            MessagingCenter.Send<LoginPage>(this, "allowLandScapePortrait");
            Xamarin.Forms.PlatformConfiguration.AndroidSpecific.Application.UseWindowSoftInputModeAdjust(Application.Current.On<Xamarin.Forms.PlatformConfiguration.Android>(), Xamarin.Forms.PlatformConfiguration.AndroidSpecific.WindowSoftInputModeAdjust.Pan);
        }

        private async void SendSupportMessageButton_Clicked(object sender, EventArgs e)
        {
            var page = new Core.NewMessagePage();
            // The page and its content are both set to white before the modal push. The
            // NavigationPage wrapper gives the modal its own navigation stack.
            page.Content.BackgroundColor = page.BackgroundColor = Color.White;
            await Navigation.PushModalAsync(new NavigationPage(page));
        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // Flipping the checkbox fires ImADoctorEntry_CheckedChanged, which updates the button
            // text.
            ImADoctorEntry.IsChecked = !ImADoctorEntry.IsChecked;
        }

        private void ImADoctorEntry_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            LoginButton.Text = ImADoctorEntry.IsChecked ? ResValues.Login_LoginButton_Doctor : ResValues.Login_LoginButton_Patient;
        }

        private async void ForgotPasswordButton_Clicked(object sender, EventArgs e)
        {
            // The chosen role sets isDoctor for ChangeUserPassword, while forgotPassword is true
            // in both branches. Cancel does nothing.
            string choice = await DisplayActionSheet(
                ResValues.Login_ForgotPasswordTitle,
                ResValues.ConfirmCancel,
                null,
                ResValues.Paciente,
                ResValues.Doctor
            );

            if (choice == ResValues.Paciente)
            {
                var changePassword = new ChangeUserPassword(forgotPassword: true, isDoctor: false);
                changePassword.BackgroundColor = changePassword.Content.BackgroundColor = Color.White;
                await Navigation.PushModalAsync(new NavigationPage(changePassword));
            }
            else if (choice == ResValues.Doctor)
            {
                var changePassword = new ChangeUserPassword(forgotPassword: true, isDoctor: true);
                changePassword.BackgroundColor = changePassword.Content.BackgroundColor = Color.White;
                await Navigation.PushModalAsync(new NavigationPage(changePassword));
            }
        }
    }
}
