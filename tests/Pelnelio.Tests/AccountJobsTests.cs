/*
 * Drives the Preferences pages as patients and doctors: password and e-mail changes confirmed by
 * mailed tokens, profile edits, language, account state, deletion, store rating, donation and the
 * doctor's payment page. Most tests edit the fake Api's records first, then act through the app
 * and check those records afterwards. Texts are mostly named by resource key, through the
 * fixture's TapText, WaitForText and Answer, and PhoneFixture.Texts gives every text of a key. The
 * Preferences helper signs in and opens the preferences page, so each check starts from there.
 */
using System.Linq;
using Pelnelio.Data.Doctor;
using Pelnelio.Languages;
using Xunit;

namespace Pelnelio.Tests
{
    /// <summary>The account and the preferences.</summary>
    [Collection("phone")]
    public class AccountJobsTests
    {
        private readonly PhoneFixture _fixture;

        public AccountJobsTests(PhoneFixture fixture) => _fixture = fixture;

        /// <summary>
        /// Patients share the default password; a doctor must pass both Doctor#123 and doctor:
        /// true.
        /// </summary>
        private void Preferences(string email, string password = "Paciente#123", bool doctor = false)
        {
            _fixture.SignIn(email, password, doctor);
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_Preferences));
            _fixture.WaitForScreen("== UserPreferences");
        }

        [Fact]
        public void ChangePasswordWithTheMailedTokenAfterARestart()
        {
            // An address with a plus sign, not yet verified: the pending change still comes first.
            var pablo = _fixture.Api.FindByEmail("pablo.ortiz@example.com", false).User;
            (pablo.Email, pablo.EmailVerificado) = ("pablo.ortiz+citas@example.com", "No");
            // The record was changed in the fake Api first, so the app signs in with the plus-sign
            // address.
            Preferences("pablo.ortiz+citas@example.com");
            _fixture.TapText(nameof(ResValues.UserPreferencesMenuItemType_ChangePassword));
            _fixture.Run("type OldPasswordEntry Paciente#123", "type NewPasswordEntry Pablo#2027", "type NewPasswordRepeatEntry Pablo#2027", "tap SaveToolbarItem");
            _fixture.Answer(nameof(ResValues.ConfirmOK));
            // After the restart the app asks for the token before anything else, so the pending
            // change was kept.
            _fixture.Phone.RestartApp();
            _fixture.WaitForScreen("TokenEntry");
            _fixture.Run("type TokenEntry " + _fixture.LastToken("pablo.ortiz+citas@example.com"), "tap ValidateTokenButton");
            // A confirmed change sends the user back to the login page, where the new password
            // must work.
            _fixture.WaitForScreen("== LoginPage");
            _fixture.SignIn("pablo.ortiz+citas@example.com", "Pablo#2027");
        }

        [Fact]
        public void VerifyTheMainEmailAndTheDoctorsPayPalEmail()
        {
            // keepDialogs leaves the start dialogs to the test, here the reminder that Marta's
            // address is unconfirmed.
            _fixture.SignIn("marta@example.com", "Paciente#123", keepDialogs: true);
            _fixture.WaitForText(nameof(ResValues.PacienteAccount_EmailNotConfirmedReminder));
            _fixture.Answer(nameof(ResValues.ConfirmOK));
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_Preferences));
            _fixture.TapText(nameof(ResValues.UserPreferencesMenuItemType_ChangeEmail_Confirm));
            _fixture.Answer(nameof(ResValues.ConfirmOK));
            _fixture.Run("type TokenEntry " + _fixture.LastToken("marta@example.com"), "tap ValidateTokenButton");
            _fixture.WaitForScreen("== LoginPage");
            // "Si" marks the address verified in the Api.
            Assert.Equal("Si", _fixture.Api.FindByEmail("marta@example.com", false).User.EmailVerificado);

            Preferences("sofia@example.com", "Doctor#123", doctor: true);
            _fixture.TapText(nameof(ResValues.UserPreferencesMenuItemType_ChangeEmail));
            // The picker is given whichever text of the PayPal e-mail type is on screen.
            _fixture.Run("pick EmailTypePicker " + FirstShown(nameof(ResValues.EmailType_Paypal)), "type PasswordEntry Doctor#123", "type NewEmailEntry sofia.pay@example.com", "tap SaveToolbarItem");
            _fixture.Answer(nameof(ResValues.ConfirmOK));
            _fixture.Run("type TokenEntry " + _fixture.LastToken("sofia.pay@example.com"), "tap ValidateTokenButton");
            // Polled, since the Api is updated some time after the token is validated.
            Assert.True(_fixture.Phone.WaitFor(x => _fixture.Api.FindByEmail("sofia@example.com", true).User.EmailPayPalVerificado == "Si"));
        }

        /// <summary>
        /// Returns the first of the key's texts that the screen contains; First throws when none is
        /// shown.
        /// </summary>
        private string FirstShown(string key) => PhoneFixture.Texts(key).First(x => _fixture.Phone.Screen.Text.Contains(x));

        [Fact]
        public void EditOwnProfileAsPatientAndAsDoctor()
        {
            Preferences("diego@example.com");
            _fixture.TapText(nameof(ResValues.UserPreferencesMenuItemType_UpdateUserAccountInformation));
            _fixture.WaitForScreen("== PacienteAccount");
            // The regions load after the country is picked, hence the wait for Madrid before
            // picking it.
            _fixture.Run("type Phone 5599990000", "pick Country España");
            _fixture.WaitForScreen("Madrid");
            _fixture.Run("pick CountryRegion Madrid", "tap icon 1");
            _fixture.WaitForText(nameof(ResValues.UpdateAccount_SuccessMessage));
            var diego = _fixture.Api.FindByEmail("diego@example.com", false).User;
            // Spain and Madrid are stored as country 2 and region 3.
            Assert.Equal((2, 3), (diego.Fk_Id_Pais, diego.Fk_Id_EstadoProvinciaDepartamento));

            Preferences("teresa@example.com", "Doctor#123", doctor: true);
            _fixture.TapText(nameof(ResValues.UserPreferencesMenuItemType_UpdateUserAccountInformation));
            _fixture.WaitForScreen("picker PriceCurrency");
            _fixture.Run("type ConsultingRoomName Clínica Vidal", "pick Country España");
            // The currency list follows the picked country, so EUR appears only once Spain is
            // chosen.
            _fixture.WaitForScreen("EUR");
            _fixture.Run("pick CountryRegion Madrid", "pick PriceCurrency EUR");
            _fixture.TapText(nameof(ResValues.Send));
            _fixture.WaitForText(nameof(ResValues.Error_CANNOT_CHANGE_LOCATION));
            _fixture.Answer(nameof(ResValues.ConfirmOK));
            // When the location change is refused, the page shows México again and the Api keeps
            // country 1.
            Assert.Matches("picker Country .*: México", _fixture.Phone.Screen.Text);
            Assert.Equal(1, _fixture.Api.FindByEmail("teresa@example.com", true).User.Fk_Id_Pais);

            // A refused region change leaves Mateo's Spain and region as they were for the next save.
            Preferences("mateo@example.com", "Doctor#123", doctor: true);
            _fixture.TapText(nameof(ResValues.UserPreferencesMenuItemType_UpdateUserAccountInformation));
            _fixture.WaitForScreen("Cataluña");
            _fixture.Run("pick CountryRegion Madrid");
            _fixture.TapText(nameof(ResValues.Send));
            _fixture.WaitForText(nameof(ResValues.Error_CANNOT_CHANGE_LOCATION));
            _fixture.Answer(nameof(ResValues.ConfirmOK));
            // The second Send goes through and stores country 2 with region 4.
            _fixture.TapText(nameof(ResValues.Send));
            _fixture.WaitForText(nameof(ResValues.UpdateAccount_SuccessMessage));
            var mateo = _fixture.Api.FindByEmail("mateo@example.com", true).User;
            Assert.Equal((2, 4), (mateo.Fk_Id_Pais, mateo.Fk_Id_EstadoProvinciaDepartamento));
        }

        [Fact]
        public void ChangeTheLanguage()
        {
            Preferences("elisa@example.com");
            _fixture.TapText(nameof(ResValues.UserPreferencesMenuItemType_ChangeLanguage));
            // The picker lists both languages before one is picked.
            _fixture.WaitForScreen("{Español | English}");
            _fixture.Run("pick Language English", "tap SaveToolbarItem");
            // The success message is expected in English, so the app switched language before
            // showing it.
            _fixture.WaitForScreen(ResValues.ResourceManager.GetString("UpdateLanguage_SuccessMessage", new System.Globalization.CultureInfo("en")));
            // Idioma becomes 2 once English is saved.
            Assert.Equal(2, _fixture.Api.FindByEmail("elisa@example.com", false).User.Idioma);
            // Every page reached afterwards speaks English, the search page she saw in Spanish too.
            _fixture.DismissDialogs();
            // The title must be the key's first text.
            _fixture.WaitForScreen("== SearchDoctors: " + PhoneFixture.Texts(nameof(ResValues.SearchDoctors_Title))[0]);
        }

        [Fact]
        public void SwitchTheDoctorAccountOffAndOn()
        {
            Preferences("ramon@example.com", "Doctor#123", doctor: true);
            _fixture.TapText(nameof(ResValues.UserPreferencesMenuItemType_ChangeAccountStatus));
            _fixture.Answer(nameof(ResValues.ConfirmYes));
            // Polled until the Api holds the doctor account as switched off after Yes.
            Assert.True(_fixture.Phone.WaitFor(x => !_fixture.Api.FindByEmail("ramon@example.com", true).Doctor.CuentaActivada));
            _fixture.Phone.WaitForQuiet();
            while (_fixture.Phone.Screen.TopDialog != null) _fixture.Run("back");
            _fixture.TapText(nameof(ResValues.UserPreferencesMenuItemType_ChangeAccountStatus2));
            _fixture.WaitForText(nameof(ResValues.EnableAccount_ConfirmMessage));
            // Switching back on needs no question: the confirm message shows and the Api already
            // has the account active.
            Assert.True(_fixture.Api.FindByEmail("ramon@example.com", true).Doctor.CuentaActivada);

            Preferences("mateo@example.com", "Doctor#123", doctor: true);
            _fixture.TapText(nameof(ResValues.UserPreferencesMenuItemType_ChangeAccountStatus2));
            // Mateo's licence is not verified, so switching on is refused and the account stays
            // off.
            _fixture.WaitForText(nameof(ResValues.Error_CannotEnableAccount_LicenseNotVerified));
            Assert.False(_fixture.Api.FindByEmail("mateo@example.com", true).Doctor.CuentaActivada);

            Preferences("ana@example.com");
            _fixture.TapText(nameof(ResValues.EnabledAccount));
            // For a patient, the account-state item shows the patient terms instead.
            _fixture.WaitForText(nameof(ResValues.TermsAndConditionsPaciente));
        }

        [Fact]
        public void DeleteTheAccountOrTheRefusals()
        {
            Preferences("ana@example.com");
            _fixture.Run("tap DeleteButton");
            _fixture.Answer(nameof(ResValues.ConfirmYes));
            // Ana has pending appointments, so her deletion is refused.
            _fixture.WaitForText(nameof(ResValues.Error_APPOINTMENTS_PENDING));

            Preferences("jorge@example.com", "Doctor#123", doctor: true);
            _fixture.Run("tap DeleteButton");
            _fixture.Answer(nameof(ResValues.ConfirmYes));
            // Jorge owes a payment, so his deletion is refused.
            _fixture.WaitForText(nameof(ResValues.Error_PENDING_PAYMENT));

            Preferences("clara@example.com");
            _fixture.Run("tap DeleteButton");
            _fixture.Answer(nameof(ResValues.ConfirmYes));
            _fixture.WaitForText(nameof(ResValues.DeleteAccount_SuccessMessage));
            _fixture.Answer(nameof(ResValues.ConfirmOK));
            _fixture.WaitForScreen("== LoginPage");
            // Clara has neither, so her account is deleted, she is signed out and FindByEmail
            // finds nothing.
            Assert.Null(_fixture.Api.FindByEmail("clara@example.com", false));
        }

        [Fact]
        public void RateTheAppOpensTheStore()
        {
            Preferences("ana@example.com");
            _fixture.TapText(nameof(ResValues.UserPreferencesMenuItemType_RateApp));
            // Rating opens a market intent for the app's package.
            Assert.True(_fixture.Phone.WaitFor(x => _fixture.Phone.Screen.OpenedIntents.Any(i => i.Data.ToString() == "market://details?id=com.pelnelio.app")));
        }

        [Fact]
        public void DonationInformationThenTheDonationPage()
        {
            Preferences("ana@example.com");
            _fixture.TapText(nameof(ResValues.UserPreferencesMenuItemType_DonateInformation));
            _fixture.WaitForScreen("== DonateInformationPage");
            _fixture.Run("tap DonateButton");
            _fixture.WaitForScreen("paypal.com/donate");
            _fixture.WaitForScreen("cannot reach the page");
        }

        [Fact]
        public void DoctorPaymentInformationAndTheServicePaymentRedirect()
        {
            _fixture.SignedOut();
            // Ticking ImADoctorEntry signs Lucía in as a doctor, and her unpaid service brings the
            // payment-required message.
            _fixture.Run("type EmailEntry lucia@example.com", "type PasswordEntry Doctor#123", "tap ImADoctorEntry", "tap LoginButton");
            _fixture.WaitForText(nameof(ResValues.Error_PAYMENT_REQUIRED));
            _fixture.Answer(nameof(ResValues.ConfirmOK));
            _fixture.WaitForScreen("== DefaultWebViewPage");
            _fixture.WaitForScreen("PagoPayPal?IdDoctor=2");
            // One payment page, though the payment check and the payment-state refresh both lead there.
            _fixture.Phone.WaitForQuiet();
            // Counted on the UI thread in the detail page's navigation stack: exactly one web view
            // page, though two paths open it.
            Assert.Equal(1, _fixture.Phone.UiThread.Invoke(() => Pelnelio.App.RootPage.Detail.Navigation.NavigationStack.Count(x => x is Pelnelio.Views.DefaultWebViewPage)));
            _fixture.Run("back");
            _fixture.WaitForText(nameof(ResValues.ConfirmCloseDoctorPaymentPage));
            _fixture.Answer(nameof(ResValues.ConfirmYes));
            _fixture.Phone.WaitForQuiet();
            // After leaving asks for confirmation and Yes is answered, the screen still shows the
            // payment address.
            Assert.Contains("PagoPayPal?IdDoctor=2", _fixture.Phone.Screen.Text);
        }
    }
}
