using System;
using System.IO;
using System.Linq;
using AndroidStandIn;
using PelnelioApi;
using Xunit;
using Pelnelio.Languages;

namespace Pelnelio.Tests
{
    /// <summary>
    /// One phone for all the job tests, started through the app's launcher as a person would,
    /// against the replacement API on a free port of 127.0.0.1; the tests take turns on it.
    /// </summary>
    public class PhoneFixture
    {
        private static Store _api;

        /// <summary>
        /// The API starts before any test runs, so the app's settings point at it from the first
        /// use of its API client.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void StartApi()
        {
            var (_, store, address) = Server.Start(0);
            _api = store;
            Environment.SetEnvironmentVariable("PELNELIO_API_URL", address);
            Environment.SetEnvironmentVariable("PELNELIO_PAYMENT_URL", address);
        }

        private static readonly Lazy<Phone> SharedPhone = new Lazy<Phone>(() =>
        {
            var phone = Phone.Boot(typeof(Pelnelio.Droid.MainActivity).Assembly, Path.Combine(Path.GetTempPath(), "pelnelio-phone-" + Guid.NewGuid().ToString("N")));
            phone.WaitUntilLaunched();
            return phone;
        });

        public Phone Phone => SharedPhone.Value;

        public Store Api => _api;

        public void WaitForScreen(string text, int timeoutMilliseconds = 20000) =>
            Assert.True(Phone.WaitFor(x => x.Contains(text), timeoutMilliseconds), $"'{text}' never showed; the screen:\n{Phone.Screen.Text}");

        /// <summary>A text of the app in English and in Spanish, the two languages it speaks.</summary>
        public static string[] Texts(string key) => new[] { "en", "es" }
            .Select(x => ResValues.ResourceManager.GetString(key, new System.Globalization.CultureInfo(x))).ToArray();

        /// <summary>Waits until the screen shows the app's text, in either language.</summary>
        public void WaitForText(string key, int timeoutMilliseconds = 20000) =>
            Assert.True(Phone.WaitFor(x => Texts(key).Any(x.Contains), timeoutMilliseconds), $"'{key}' never showed; the screen:\n{Phone.Screen.Text}");

        /// <summary>Taps the app's text (a button, a row), in the language the screen shows.</summary>
        public void TapText(string key) => Run("tap " + Shown(key).Trim());

        /// <summary>Answers the open dialog with the app's text.</summary>
        public void Answer(string key) => Run("answer " + Shown(key));

        /// <summary>Opens the menu, then taps its item when one is named.</summary>
        public void OpenMenu(string key = null)
        {
            // The main page closes its menu once it has shown its first page: open it again then.
            for (var attempt = 0; attempt < 5 && !Phone.Screen.Text.StartsWith("== MenuPage"); attempt++)
            {
                if (Phone.Screen.TopDialog == null) Run("menu");
                Phone.WaitForQuiet(500);
            }
            if (key != null) TapText(key);
        }

        private string Shown(string key)
        {
            WaitForText(key);
            return Texts(key).First(x => Phone.Screen.Text.Contains(x));
        }

        /// <summary>Puts aside the dialogs a page shows on arrival.</summary>
        public void DismissDialogs()
        {
            Phone.WaitForQuiet();
            while (Phone.Screen.TopDialog != null) Run("back");
        }

        /// <summary>Allows the phone's permission question when the app asks one (it asks only once).</summary>
        public void AllowIfAsked()
        {
            Phone.WaitForQuiet();
            if (Phone.Screen.TopDialog?.Text.StartsWith("permission") == true) Run("answer allow");
        }

        /// <summary>Waits for the new appointment page with the appointment type decided for it.</summary>
        public void WaitForNewAppointment(string typeKey)
        {
            WaitForScreen("== NewAppointment");
            Assert.Contains(Texts(typeKey), Phone.Screen.Text.Contains);
        }

        public bool ToastShown(string key) => Phone.Screen.ToastHistory.Any(x => Texts(key).Contains(x));

        /// <summary>Runs console commands; each must be understood by the screen.</summary>
        public void Run(params string[] commands)
        {
            foreach (var command in commands)
            {
                var error = Phone.Run(command);
                // A page that is still loading: its element shows within a few seconds.
                for (var wait = 0; error != null && error.StartsWith("no '") && wait < 40; wait++)
                {
                    System.Threading.Thread.Sleep(250);
                    error = Phone.Run(command);
                }
                Assert.True(error == null, $"{command}: {error}\n{Phone.Screen.Text}");
            }
        }

        /// <summary>The app on its login page, nobody signed in.</summary>
        public void SignedOut()
        {
            WaitForScreen("==");
            if (Phone.UiThread.Invoke(() => App.AuthenticatedUser != null))
            {
                Phone.UiThread.Invoke(() => { _ = Pelnelio.Views.LoginPage.LogoutAsync(); });
                WaitForScreen("== LoginPage");
            }
            Phone.WaitForQuiet();
            if (Phone.Screen.TopDialog != null || Phone.IsAppClosed || !Phone.Screen.Text.StartsWith("== LoginPage"))
            {
                Phone.RestartApp();
                WaitForScreen("== LoginPage");
            }
            // The login page comes back in the phone's language, which may replace it once more.
            Phone.WaitForQuiet(1000);
        }

        public void SignIn(string email, string password, bool doctor = false, bool keepDialogs = false)
        {
            SignedOut();
            // The login page may still be replaced by one in the phone's language: type again then.
            for (var attempt = 0; attempt < 3 && (attempt == 0 || !Phone.Screen.Text.Contains($": {email}")); attempt++)
            {
                Run($"type EmailEntry {email}", $"type PasswordEntry {password}");
                Phone.WaitForQuiet(800);
            }
            if (Phone.Screen.Text.Contains("check ImADoctorEntry : on") != doctor) Run("tap ImADoctorEntry");
            Run("tap LoginButton");
            WaitForScreen("== " + (doctor ? "ChatMainPage" : "SearchDoctors"));
            Phone.WaitForQuiet();
            // Reminders that the main page shows on arrival are put aside.
            while (!keepDialogs && Phone.Screen.TopDialog != null) Run("back");
        }

        /// <summary>The token of the newest e-mail the API sent to the address.</summary>
        public string LastToken(string email) =>
            Api.Outbox.Last(x => x.To == email).Body.Split(' ').Last();
    }

    [CollectionDefinition("phone")]
    public class PhoneCollection : ICollectionFixture<PhoneFixture>
    {
    }
}
