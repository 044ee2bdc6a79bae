/*
 * Acts as the Xamarin.Forms application root. On construction it shows either the flyout main page
 * or a login page, depending on whether a user can be read from the persistent Properties store.
 * The signed-in user, the rating choice and a pending token validation are kept in that store as
 * JSON strings, and the signed-in user is also cached in a static field. Lifecycle hooks check
 * connectivity and the app version, report the user's absence to the server, and start a
 * one-minute timer that refreshes the profile. Several helpers locate the visible page so that
 * alerts and navigation target whatever the user currently sees.
 */
using Pelnelio.Models;
using Pelnelio.Services;
using Pelnelio.Services.Analytics;
using Pelnelio.Services.Core;
using Pelnelio.Services.Users;
using Pelnelio.Views;
using Newtonsoft.Json;
using Pelnelio.Languages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace Pelnelio
{
    public partial class App : Application
    {
        public const string FirebaseProjectId = "<firebase-project-id>";

        private const string AppSecret = "<app-secret>";
        /// <summary>
        /// Cached copy of the signed-in user. Null means either not yet loaded or signed out; the
        /// AuthenticatedUser getter fills it from Properties on first read.
        /// </summary>
        private static AuthenticatedUserModel _authenticatedUser;
        /// <summary>
        /// Valid only while MainPage is a MainPage. While the login NavigationPage is the root,
        /// this cast throws InvalidCastException, and so does IsDrawerVisible, which goes through
        /// it.
        /// </summary>
        public static MainPage RootPage => (MainPage)Current.MainPage;        
        public App()
        {
            InitializeComponent();
            // Builds the first page as soon as the XAML resources are loaded.
            ReloadMainPage();
        }        

        public static bool IsDrawerVisible
        {
            get
            {
                return RootPage.IsPresented;
            }
            set
            {
                RootPage.IsPresented = value;
            }
        }

        public void ReloadMainPage()
        {
            // Not awaited, so the version check runs alongside the page setup below; its alert
            // appears over whichever page is root when the result arrives.
            _ = CheckAppVersionAsync();

            if (AuthenticatedUser != null)
            {
                Current.MainPage = new MainPage();
                // A cached user with id 0 counts as an expired session: the main page is shown,
                // then the toast appears and a logout is started.
                if (AuthenticatedUser.UserId == 0)
                {
                    DependencyService.Get<IToast>().Show(ResValues.Error_SESSION_EXPIRED);
                    _ = LoginPage.LogoutAsync();
                }
                else
                {
                    // The payment check runs only for a user with a real id.
                    _ = CheckCurrentUserPaymentAsync();
                }
            }
            else
            {
                // The login page is wrapped in a NavigationPage so it can push further pages.
                Current.MainPage = new NavigationPage(new LoginPage());
            }
        }

        private async Task CheckAppVersionAsync()
        {
            var versions = await CoreService.Instance.GetLastAppVersionsAsync();
            // A null Result (for example a failed request) means no prompt at all.
            if (versions.Result != null)
            {
                var isUpToDate = DependencyService.Get<IAppCoreService>().CheckUpToDate(versions.Result);
                if (isUpToDate != UpToDateLevel.UpToDate)
                {
                    // DisplayAlert must run on the UI thread, and the code after the await may not
                    // be on it, so the alert is dispatched there.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        var message = isUpToDate == UpToDateLevel.NotUpToDate ? ResValues.NewVersionRequiredMessage : ResValues.NewVersionOptionalMessage;
                        var title = isUpToDate == UpToDateLevel.NotUpToDate ? ResValues.NewVersionRequiredTitle : ResValues.NewVersionOptionalTitle;
                        await Current.MainPage.DisplayAlert(title, message, ResValues.ConfirmOK);
                        // For a required update the app closes only after the user dismisses the
                        // alert; an optional update only shows the alert.
                        if (isUpToDate == UpToDateLevel.NotUpToDate)
                        {
                            DependencyService.Get<IAppCoreService>().CloseApp();
                        }
                    });
                }
            }
        }

        public static Type GetCurrentPageType()
        {
            return GetCurrentPage()?.GetType();
        }

        public static TPage GetCurrentPage<TPage>() where TPage : Page
        {
            // Throws InvalidCastException when the visible page is of another type; a null page
            // comes back as null.
            return (TPage)GetCurrentPage();
        }

        /// <summary>
        /// Finds the visible page. A modal on top always wins (the current page of a modal NavigationPage). Then the current page of a
        /// NavigationPage root, then the Detail page of a flyout root, then the last page on the
        /// plain navigation stack. Returns null only when none of these yields a page.
        /// </summary>
        public static Page GetCurrentPage()
        {
            // máximo prioritaria
            var page = Current.MainPage?.Navigation?.ModalStack?.LastOrDefault();
            if (page is NavigationPage modal) page = modal.CurrentPage;
            if (page == null) page = (Current.MainPage as NavigationPage)?.CurrentPage;
            if (page == null) page = ((Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage;
            if (page == null) page = Current.MainPage?.Navigation?.NavigationStack?.LastOrDefault();
            return page;
        }

        public async Task CheckCurrentUserPaymentAsync()
        {
            var result = await UserService.Instance.CheckCurrentUserPaymentAsync();
            // A failed check shows an error and signs the user out. A successful check returning
            // false sends the user to payment information instead.
            if (result.Exception != null)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Current.MainPage.DisplayAlert(ResValues.ErrorLabel, ResValues.Error_CannotCheckYourAccountPayment, ResValues.ConfirmOK);
                    await LoginPage.LogoutAsync();
                });
            }
            else
            {
                if (!result.Result)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Current.MainPage.DisplayAlert(ResValues.InformationLabel, ResValues.Error_PAYMENT_REQUIRED, ResValues.ConfirmOK);
                        // The current page is looked up when this dispatched code runs, so
                        // navigation happens on the page visible at that moment.
                        await AuthenticatedUser.GetUserHandler().GoToPaymentInformationAsync(GetCurrentPage().Navigation);
                    });
                }
            }
        }

        public async void UpdateAuthenticatedUser()
        {
            // Storing the cached user again serializes it, so changes made to it since are saved.
            AuthenticatedUser = AuthenticatedUser;
            // Properties changes reach disk only after SavePropertiesAsync, which is why this save
            // follows the reassignment.
            await Current.SavePropertiesAsync();
        }

        public static AuthenticatedUserModel AuthenticatedUser
        {
            get
            {
                // The store is read only while the cache is empty, so later edits to the stored
                // JSON are not picked up until the cache is cleared.
                if (_authenticatedUser == null && Current.Properties.ContainsKey("AuthenticatedUser"))
                {
                    // Uses the same converter as the setter, so a stored user reads back the way
                    // it was written.
                    _authenticatedUser = JsonConvert.DeserializeObject<AuthenticatedUserModel>((string)Current.Properties["AuthenticatedUser"], new UserEntityBaseClassConverter());
                    // A stored entry without a User is dropped from both the cache and the store,
                    // and the getter returns null. The removal is kept in memory only until a
                    // later save.
                    if (_authenticatedUser.User == null)
                    {
                        Current.Properties.Remove("AuthenticatedUser");
                        _authenticatedUser = null;
                    }
                }
                return _authenticatedUser;
            }
            private set
            {
                _authenticatedUser = value;
                // The setter never saves by itself. SetAuthenticatedUserAsync and
                // UpdateAuthenticatedUser save after it; SetAuthenticatedUser does not.
                if (value != null)
                {
                    var asJson = JsonConvert.SerializeObject(value, new UserEntityBaseClassConverter());
                    if (Current.Properties.ContainsKey("AuthenticatedUser"))
                    {
                        Current.Properties["AuthenticatedUser"] = asJson;
                    }
                    else
                    {
                        Current.Properties.Add("AuthenticatedUser", asJson);
                    }
                    // Listeners are told only when a user is stored; clearing the user notifies no
                    // one.
                    HandleUserUpdated();
                }
                else
                {
                    if (Current.Properties.ContainsKey("AuthenticatedUser"))
                    {
                        Current.Properties.Remove("AuthenticatedUser");
                    }
                }
            }
        }

        public static AppReviewChoice UserRatedApp
        {
            get
            {
                // Null means no choice has been recorded yet.
                if (Current.Properties.TryGetValue("UserRatedApp", out var stored))
                {
                    return JsonConvert.DeserializeObject<AppReviewChoice>((string)stored);
                }
                return null;
            }
            set
            {
                var asJson = JsonConvert.SerializeObject(value);
                if (!Current.Properties.ContainsKey("UserRatedApp"))
                {
                    Current.Properties.Add("UserRatedApp", asJson);
                }
                else
                {
                    Current.Properties["UserRatedApp"] = asJson;
                }
                // The save is started but not awaited, so the setter returns before the data
                // reaches disk.
                Current.SavePropertiesAsync();
            }
        }

        public static KeyValuePair<ValidationByTokenType?, string> PendingValidationByToken
        {
            get
            {
                if (Current.Properties.TryGetValue("PendingValidationByToken", out var stored))
                {
                    // Stored as JSON, as the properties store keeps only simple values. When
                    // nothing is stored, both parts come back null.
                    return JsonConvert.DeserializeObject<KeyValuePair<ValidationByTokenType?, string>>((string)stored);
                }
                return default;
            }
            set
            {
                var asJson = JsonConvert.SerializeObject(value);
                if (!Current.Properties.ContainsKey("PendingValidationByToken"))
                {
                    Current.Properties.Add("PendingValidationByToken", asJson);
                }
                else
                {
                    Current.Properties["PendingValidationByToken"] = asJson;
                }
                // Like UserRatedApp, this save is not awaited.
                Current.SavePropertiesAsync();
            }
        }

        public static void SetAuthenticatedUser(AuthenticatedUserModel authenticatedUser)
        {
            // Updates the cache and Properties without saving, so the change is lost if the app
            // ends before some later save.
            AuthenticatedUser = authenticatedUser;
        }

        private static void HandleUserUpdated()
        {
            (Current.MainPage as FlyoutPage)?.Flyout?.PerformActionIfTargetHandlesEvent<IUserUpdatedHandler>(h => h.UserUpdated());
            GetCurrentPage().PerformActionIfTargetHandlesEvent<IUserUpdatedHandler>(h => h.UserUpdated());
        }

        /// <summary>
        /// The getter uses the dictionary indexer, so reading before any value is set throws
        /// KeyNotFoundException. The setter adds or overwrites without saving.
        /// </summary>
        public static string DatabasePath { get => (string)Current.Properties["DatabasePath"]; set => Current.Properties["DatabasePath"] = value; }

        /// <summary>
        /// These screen metrics are plain static values, held in memory only and never written to
        /// Properties.
        /// </summary>
        public static int StatusBarHeight { get; set; }

        public static int ToolbarHeight { get; set; }

        public static int ScreenHeight { get; set; }

        public static int ScreenWidth { get; set; }

        public static int DensityDpi { get; set; }

        public static float ScaledDensity { get; set; }

        public static bool IsHightResolution { get; set; }

        public static event EventHandler OnStop;

        /// <summary>
        /// Each subscriber is called once, and then every handler is removed, so code that wants
        /// the next stop must subscribe again.
        /// </summary>
        public static void NotifyStop(object sender)
        {
            // Raise the event by using the () operator.
            OnStop?.Invoke(sender, EventArgs.Empty);
            // Delete the handlers.
            foreach (var del in OnStop?.GetInvocationList() ?? new Delegate[] { })
            {
                // Once every delegate in the list is removed, OnStop is null again.
                OnStop -= (EventHandler)del;
            }
        }

        public static async Task SetAuthenticatedUserAsync(AuthenticatedUserModel user)
        {
            AuthenticatedUser = user;
            // Unlike SetAuthenticatedUser, this waits for the data to be written.
            await Current.SavePropertiesAsync();
        }

        private static readonly Lazy<LoginPage> _loginPage = new Lazy<LoginPage>(() => new LoginPage());
        /// <summary>
        /// The static initializer reads Value as soon as the type is initialized, so this login
        /// page is created then rather than on first use. ReloadMainPage builds its own separate
        /// instance.
        /// </summary>
        public static LoginPage LoginPage = _loginPage.Value;

        /// <summary>
        /// Held in memory only and never persisted, so its contents are lost when the process ends.
        /// </summary>
        public static Dictionary<string, object> TemporaryStore = new Dictionary<string, object>();

        #region Device lifecycle

        protected override void OnStart()
        {
            // A null argument makes the check read the current network state, and a toast appears
            // if there is no internet.
            CheckInternetAccess(null, true);

            SetAbsentStatus(false);

            // Removing the handler before adding it keeps a repeated OnStart from registering it
            // twice.
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

            SetupUserProfileUpdating();

            // Identity is sent as null when no user is signed in.
            Analytics.TrackEvent("StartApp", new Dictionary<string, string> { { "AuthenticatedUser", AuthenticatedUser?.Identity } });
        }

        private static void SetupUserProfileUpdating()
        {
            // Returning true keeps the timer repeating every minute for the life of the process.
            // When offline, the tick is skipped silently because showMessage is false.
            Device.StartTimer(TimeSpan.FromMinutes(1), () =>
            {
                if (CheckInternetAccess(null, false))
                {
                    // The continuation runs whether or not the refresh succeeded, then reads the
                    // cached user's Rompio_Normas. The value "Si" triggers a logout, dispatched to
                    // the UI thread.
                    UserService.Instance.RefreshCurrentUserInformationAsync(false).ContinueWith(updateResult =>
                    {
                        if (AuthenticatedUser?.User?.Rompio_Normas == "Si")
                        {
                            Device.BeginInvokeOnMainThread(async () => await LoginPage.BrokeRulesLogoutAsync());
                        }
                    });
                }
                return true;
            });
        }

        public static bool CheckInternetAccess(NetworkAccess? networkAccess = null, bool showMessage = true)
        {
            // If the caller passes no state, the current one is read.
            networkAccess ??= Connectivity.NetworkAccess;
            // Any state other than Internet counts as offline. ConstrainedInternet returns false
            // with its own message; every other state shows NoInternetAccess.
            if (networkAccess != Xamarin.Essentials.NetworkAccess.Internet)
            {
                if (showMessage)
                {
                    DependencyService.Get<IToast>().Show(networkAccess == Xamarin.Essentials.NetworkAccess.ConstrainedInternet ? ResValues.ConstrainedInternet : ResValues.NoInternetAccess);

                }
                return false;
            }
            else
            {
                return true;
            }
        }

        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            CheckInternetAccess(e.NetworkAccess, true);
        }

        protected override void OnSleep()
        {
            base.OnSleep();
            // Going to sleep marks the user absent; OnResume and OnStart mark them present again.
            SetAbsentStatus(true);
        }

        protected override void OnResume()
        {
            base.OnResume();
            CheckInternetAccess(Connectivity.NetworkAccess, true);
            _ = CheckAppVersionAsync();
            SetAbsentStatus(false);
        }

        private static void SetAbsentStatus(bool absent)
        {
            // Nothing is sent when no user is signed in.
            if (AuthenticatedUser != null)
            {
                try
                {
                    // The call is started and not awaited.
                    _ = UserService.Instance.SetIsAbsentAsync(absent);
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex, new Dictionary<string, string> { { "AuthenticatedUser", AuthenticatedUser?.Identity }, { "Action", "SetAbsentStatus" } });
                }
            }
        }

        #endregion

        #region App global functions

        public static async Task<AppointmentType?> AskForAppointmentTypeAsync(Data.Doctor.DoctorEntity doctor)
        {
            string result = "";
            // A doctor skips all of this and always gets Physical.
            if (!AuthenticatedUser.User.IsDoctor())
            {
                var getPacienteResult = await UserService.Instance.GetPacienteAsync(AuthenticatedUser.User.Id);
                // Without the patient's country no choice can be offered: the error is shown and
                // nothing is chosen.
                if (getPacienteResult.Exception != null)
                {
                    await Current.MainPage.DisplayAlert(ResValues.ErrorLabel, getPacienteResult.Exception.Message, ResValues.ConfirmOK);
                    return null;
                }

                // The branches depend on the virtual and external-chat flags and on whether
                // patient and doctor share a country. Example: virtual true, chat false and
                // different countries returns Virtual with no prompt, while the same flags with
                // the same country ask between Virtual and Physical. The conditions exclude one
                // another, so at most one sheet is shown.
                if (doctor.AceptaCitaVirtual == false && doctor.AceptaChatExterno == false && getPacienteResult.Result.Fk_Id_Pais == doctor.Fk_Id_Pais)
                {
                    return AppointmentType.Physical;
                }
                if (doctor.AceptaCitaVirtual == true && doctor.AceptaChatExterno == false && getPacienteResult.Result.Fk_Id_Pais == doctor.Fk_Id_Pais)
                {
                    result = await Current.MainPage.DisplayActionSheet(ResValues.AppointmentTypeChoice, ResValues.ConfirmCancel, null, new string[] { ResValues.Virtual, ResValues.Physical });
                }
                if (doctor.AceptaCitaVirtual == true && doctor.AceptaChatExterno == false && getPacienteResult.Result.Fk_Id_Pais != doctor.Fk_Id_Pais)
                {
                    return AppointmentType.Virtual;
                }
                if (doctor.AceptaCitaVirtual == false && doctor.AceptaChatExterno == true && getPacienteResult.Result.Fk_Id_Pais == doctor.Fk_Id_Pais)
                {
                    result = await Current.MainPage.DisplayActionSheet(ResValues.AppointmentTypeChoice, ResValues.ConfirmCancel, null, new string[] { ResValues.ExternalChat, ResValues.Physical });
                }
                if (doctor.AceptaCitaVirtual == false && doctor.AceptaChatExterno == true && getPacienteResult.Result.Fk_Id_Pais != doctor.Fk_Id_Pais)
                {
                    return AppointmentType.ExternalChat;
                }
                if (doctor.AceptaCitaVirtual == true && doctor.AceptaChatExterno == true && getPacienteResult.Result.Fk_Id_Pais == doctor.Fk_Id_Pais)
                {
                    result = await Current.MainPage.DisplayActionSheet(ResValues.AppointmentTypeChoice, ResValues.ConfirmCancel, null, new string[] { ResValues.ExternalChat, ResValues.Virtual, ResValues.Physical });
                }
                if (doctor.AceptaCitaVirtual == true && doctor.AceptaChatExterno == true && getPacienteResult.Result.Fk_Id_Pais != doctor.Fk_Id_Pais)
                {
                    result = await Current.MainPage.DisplayActionSheet(ResValues.AppointmentTypeChoice, ResValues.ConfirmCancel, null, new string[] { ResValues.ExternalChat, ResValues.Virtual });
                }
                // Maps the chosen label back to its type. Cancel, a dismissed sheet, or a
                // combination no branch matched (result stays "") gives null.
                return result == ResValues.Physical ? AppointmentType.Physical : result == ResValues.Virtual ? AppointmentType.Virtual : result == ResValues.ExternalChat ? AppointmentType.ExternalChat : (AppointmentType?)null;
            }
            return AppointmentType.Physical;
        }

        #endregion

        #region Service managment

        public static async Task ReloadDoctorServicePaymentAsync()
        {
            // Only doctors are checked; for anyone else this does nothing.
            if (AuthenticatedUser?.User?.IsDoctor() == true)
            {
                var result = await UserService.Instance.ReloadDoctorPaymentStateAsync();

                if (result.Exception != null)
                {
                    Crashes.TrackError(result.Exception, new Dictionary<string, string>
                    {
                        { "AuthenticatedUser", AuthenticatedUser?.Identity },
                        { "Action", "ReloadDoctorPaymentStateAsync" },
                    });
                }
                else if (result.Result == "REDIRECT_TO_DOCTOR_PAYMENT")
                {
                    var page = GetCurrentPage();
                    // Exact type comparison: no redirect is made when the visible page is already
                    // a DefaultWebViewPage, while a subclass of it would still be redirected.
                    if (page.GetType() != typeof(DefaultWebViewPage))
                    {
                        await AuthenticatedUser?.GetUserHandler().GoToServicePaymentAsync(page);
                    }
                }
            }
        }

        #endregion
    }

}
