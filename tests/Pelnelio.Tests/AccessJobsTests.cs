using System.Linq;
using Pelnelio.Languages;
using Xunit;

namespace Pelnelio.Tests
{
    /// <summary>Start, sign in, sign out, new accounts and the forgotten password.</summary>
    [Collection("phone")]
    public class AccessJobsTests
    {
        private readonly PhoneFixture _fixture;

        public AccessJobsTests(PhoneFixture fixture) => _fixture = fixture;

        [Fact]
        public void StartRestoresTheStoredSessionAndExpiresOneWithoutUser()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            // Restarting while signed in shows the search page, not the login page, so the stored
            // session was read back at start.
            _fixture.Phone.RestartApp();
            _fixture.WaitForScreen("== SearchDoctors");

            _fixture.SignedOut();
            // The stored session is replaced, through the UI thread, by one whose UserId is 0
            // though its User has an Id. The save is waited on so the restart reads it, and the
            // app then drops that session with the expired-session toast.
            _fixture.Phone.UiThread.Invoke(() =>
            {
                Xamarin.Forms.Application.Current.Properties["AuthenticatedUser"] = "{\"UserId\":0,\"Token\":\"old\",\"Identity\":\"ana@example.com\",\"User\":{\"UserType\":1,\"Id\":101,\"Nombre\":\"Ana\",\"Idioma\":1},\"Paciente\":{\"Cedula\":\"101\"}}";
                Xamarin.Forms.Application.Current.SavePropertiesAsync().Wait();
            });
            _fixture.Phone.RestartApp();
            _fixture.WaitForScreen("== LoginPage");
            Assert.True(_fixture.ToastShown(nameof(ResValues.Error_SESSION_EXPIRED)));
        }

        [Fact]
        public void AnExpiredSessionSignsOut()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            // The menu opens first: the main page's own requests would otherwise meet the expired session before it.
            _fixture.OpenMenu();
            // Done under the Api lock, since the app's requests use the same table on other
            // threads. With no sessions left, the token just issued is unknown, so the inbox
            // request is refused and the app signs out.
            lock (_fixture.Api) _fixture.Api.Sessions.Clear();
            _fixture.TapText(nameof(ResValues.HomeMenuItemType_Inbox));
            _fixture.WaitForScreen("== LoginPage");
            Assert.True(_fixture.ToastShown(nameof(ResValues.Error_SESSION_EXPIRED)));
        }

        [Fact]
        public void VersionCheckAsksForTheUpdateAndClosesWhenRequired()
        {
            _fixture.SignedOut();
            // The live dictionary of the fake Api. Raising the latest Android version to 12 brings
            // the optional update prompt, whose OK leaves the app open. Raising the minimum to 11
            // as well brings the required prompt, whose OK closes the app.
            var versions = _fixture.Api.AppVersions;
            try
            {
                versions["Android"] = 12;
                _fixture.Phone.RestartApp();
                _fixture.WaitForScreen(ResValues.NewVersionOptionalTitle);
                _fixture.Run("answer " + ResValues.ConfirmOK);
                Assert.False(_fixture.Phone.IsAppClosed);

                versions["MinAndroid"] = 11;
                _fixture.Phone.RestartApp();
                _fixture.WaitForScreen(ResValues.NewVersionRequiredTitle);
                _fixture.Run("answer " + ResValues.ConfirmOK);
                // Polled, because the app closes some time after the dialog is answered.
                Assert.True(_fixture.Phone.WaitFor(x => _fixture.Phone.IsAppClosed));
            }
            finally
            {
                // Putting back 10 and 5 and restarting leaves the next test with no update prompt.
                versions["Android"] = 10;
                versions["MinAndroid"] = 5;
                _fixture.Phone.RestartApp();
            }
        }

        [Fact]
        public void SignInAsPatientOrDoctorAndRefusals()
        {
            _fixture.SignedOut();
            // A wrong password for a known address gives the unknown-credentials message. The
            // right password on a locked account is refused too, and the app stays on the login
            // page.
            _fixture.Run("type EmailEntry ana@example.com", "type PasswordEntry wrong", "tap LoginButton");
            _fixture.WaitForScreen(ResValues.Error_UNKNOWN_CREDENTIALS);
            _fixture.Run("type EmailEntry bruno@example.com", "type PasswordEntry Paciente#123", "tap LoginButton");
            _fixture.WaitForScreen(ResValues.Error_LOCKED_ACCOUNT);
            Assert.Contains("== LoginPage", _fixture.Phone.Screen.Text);

            _fixture.SignIn("ana@example.com", "Paciente#123");
            // The welcome toast after signing in carries the patient's full name.
            Assert.Contains("Ana Pérez Luna", _fixture.Phone.Screen.ToastHistory.Last());
            _fixture.OpenMenu();
            Assert.Contains(ResValues.HomeMenuItemType_MyDoctors, _fixture.Phone.Screen.Text);
            // A patient's menu has My doctors but not My agenda; the doctor's menu checked next
            // has My agenda.
            Assert.DoesNotContain(ResValues.HomeMenuItemType_MyAgenda, _fixture.Phone.Screen.Text);

            _fixture.SignIn("carlos@example.com", "Doctor#123", doctor: true);
            _fixture.OpenMenu();
            Assert.Contains(ResValues.HomeMenuItemType_MyAgenda, _fixture.Phone.Screen.Text);
            // Carlos has no outstanding payment, so no payment-required message shows after his
            // sign-in.
            Assert.DoesNotContain(ResValues.Error_PAYMENT_REQUIRED, _fixture.Phone.Screen.Text);
        }

        [Fact]
        public void SignOutFromTheMenu()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            _fixture.OpenMenu(nameof(ResValues.Login_Logout));
            _fixture.Run("answer " + ResValues.ConfirmYes);
            _fixture.WaitForScreen("== LoginPage");
            // The restart still lands on the login page, so signing out also removed the stored
            // session.
            _fixture.Phone.RestartApp();
            _fixture.WaitForScreen("== LoginPage");
        }

        [Fact]
        public void CreatePatientAccountAfterTheTerms()
        {
            _fixture.SignedOut();
            _fixture.Run("tap CreateAccountButton", "answer " + ResValues.Login_CreatePacienteAccount);
            _fixture.WaitForScreen("== PacienteAccount");
            // Counted before sending, so declining the terms can be shown to create no account.
            var accounts = _fixture.Api.Accounts.Count;
            // Sending the empty form marks FirstName invalid on screen.
            _fixture.Run("tap icon 1");
            Assert.Matches("entry FirstName .* :  \\(invalid\\)", _fixture.Phone.Screen.Text);
            _fixture.Run("type FirstName Rosa", "type LastName1 Gil", "type LastName2 Sol", "pick Gender Female", "type PasswordEntry Rosa#1234",
                "type PasswordEntryRepeat Rosa#1234", "type YouMeetPelnelio Radio", "type Email rosa@example.com", "tap icon 1");
            // Cancel on the terms leaves the Api's account count as it was.
            _fixture.Run("tap " + ResValues.ConfirmCancel);
            Assert.Equal(accounts, _fixture.Api.Accounts.Count);
            _fixture.Run("tap icon 1", "tap " + ResValues.ConfirmOK);
            _fixture.WaitForScreen(ResValues.NewAccount_CreateSuccessMessage);
            _fixture.Run("answer " + ResValues.ConfirmOK);
            // Signing in with the new address and password proves the account exists.
            _fixture.SignIn("rosa@example.com", "Rosa#1234");
        }

        [Fact]
        public void CreateDoctorAccount()
        {
            _fixture.SignedOut();
            _fixture.Run("tap CreateAccountButton", "answer " + ResValues.Login_CreateDoctorAccount);
            _fixture.WaitForScreen("== DoctorAccount");
            // Sending the empty form keeps the Specialty picker on screen and toasts the
            // required-fields reminder.
            _fixture.Run("tap " + ResValues.Send);
            Assert.Contains("picker Specialty", _fixture.Phone.Screen.Text);
            Assert.Contains(ResValues.Validation_CheckRequiredFields, _fixture.Phone.Screen.ToastHistory.Last());
            _fixture.Run("pick Prefix Dra.", "type FirstName Nora", "type LastName1 Paz", "type License CED777", "type Email nora@example.com",
                "type PasswordEntry Nora#1234", "type \"" + ResValues.AccountCreation_PasswordRepeat + "\" Nora#1234", "pick Specialty Pediatría", "type Phone 5511112222",
                "type AppointmentTime 30", "tap " + ResValues.Send);
            // The terms show over the page, which keeps what was picked when they are declined.
            _fixture.Run("tap " + ResValues.ConfirmCancel, "tap " + ResValues.Send);
            _fixture.Run("tap " + ResValues.ConfirmOK);
            _fixture.WaitForScreen(ResValues.NewAccount_CreateSuccessMessage);
            // The newest account's User is the doctor just created. Its prefix and specialty,
            // picked before the terms were first declined, must still match.
            var doctor = (Pelnelio.Data.Doctor.DoctorEntity)_fixture.Api.Accounts.Last().User;
            Assert.Equal(("nora@example.com", "Dra.", "Pediatría"), (doctor.Email, doctor.Prefijo, doctor.Especialidad));
        }

        [Fact]
        public void ForgottenPasswordWithTheMailedToken()
        {
            _fixture.SignedOut();
            _fixture.Run("tap ForgotPasswordButton", "answer " + ResValues.Paciente);
            _fixture.WaitForScreen("== ChangeUserPassword");
            _fixture.Run("type EmailEntry luis@example.com", "type NewPasswordEntry Luis#2027", "type NewPasswordRepeatEntry Luis#2027", "tap SaveToolbarItem");
            _fixture.WaitForScreen(ResValues.VerificationEmailSentIfExists);
            // LastToken reads from the fake Api the token last mailed to that address.
            _fixture.Run("answer " + ResValues.ConfirmOK, "type TokenEntry " + _fixture.LastToken("luis@example.com"), "tap ValidateTokenButton");
            // A valid token leads straight into the app; signing in again proves the new password
            // is stored.
            _fixture.WaitForScreen("== SearchDoctors");
            _fixture.SignIn("luis@example.com", "Luis#2027");
        }
    }
}
