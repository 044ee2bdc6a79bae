/*
 * Drives the app end to end on the simulated phone from PhoneFixture. Each test signs in, steps
 * through screens with text commands, and checks both the screen text and the fake server's
 * records in _fixture.Api. Tests in one xUnit collection run one after another and share a single
 * fixture instance, so server data that a test changes stays changed for later tests unless the
 * test sets it back. Menu items, toasts and alerts are named by their resource key through nameof,
 * not by a translated text.
 */
using System;
using System.IO;
using System.Linq;
using Pelnelio.Languages;
using Xunit;

namespace Pelnelio.Tests
{
    /// <summary>The doctor's tools, support, the web pages and the app in the background.</summary>
    [Collection("phone")]
    public class DoctorToolsJobsTests
    {
        /// <summary>
        /// The one fixture instance that xUnit hands to every test in the phone collection.
        /// </summary>
        private readonly PhoneFixture _fixture;

        public DoctorToolsJobsTests(PhoneFixture fixture) => _fixture = fixture;

        /// <summary>
        /// Signs in as the seeded doctor account and opens one preferences item, given by its
        /// resource key.
        /// </summary>
        private void DoctorPreferences(string item)
        {
            _fixture.SignIn("carlos@example.com", "Doctor#123", doctor: true);
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_Preferences));
            _fixture.TapText(item);
        }

        [Fact]
        public void ChatOptionsSaveTheExternalChatPrice()
        {
            DoctorPreferences(nameof(ResValues.UserPreferencesMenuItemType_ChatOptions));
            _fixture.WaitForScreen("ExternalChatPrice");
            // The price is typed only after the page has left its busy state.
            Assert.True(_fixture.Phone.WaitFor(x => !x.Contains("(busy)")));
            // A partly typed price counts as 0, which the save refuses.
            _fixture.Run("type ExternalChatPrice .");
            // The commission label follows the typed value without a save.
            Assert.Matches("ExternalChatPriceCommission[^\n]*: 0 ", _fixture.Phone.Screen.Text);
            _fixture.Run("tap icon 1");
            Assert.True(_fixture.Phone.WaitFor(x => _fixture.ToastShown(nameof(ResValues.Validation_InvalidPriceValue))));
            _fixture.Run("type ExternalChatPrice 210");
            // A price of 210 shows a commission of 21.0, a tenth of the price.
            Assert.Matches("ExternalChatPriceCommission[^\n]*: 21.0", _fixture.Phone.Screen.Text);
            _fixture.Run("tap icon 1");
            // The server stores the saved price as the text 210.
            Assert.True(_fixture.Phone.WaitFor(x => _fixture.Api.FindByEmail("carlos@example.com", true).Doctor.PrecioDeChat == "210"));
        }

        [Fact]
        public void PaymentChannelsNeedAVerifiedLicenceThenAVerifiedPayPalEmail()
        {
            // The live server record. Setting its fields here changes what the app loads on its
            // next sign-in, with no request from the app.
            var pablo = _fixture.Api.FindByEmail("pablo@example.com", true).Doctor;
            // Signs in with the given account, opens the chat options, and waits until loading
            // ends, dismissing each alert that appears on the way.
            void ChatOptionsOf(string email)
            {
                _fixture.SignIn(email, "Doctor#123", doctor: true);
                _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_Preferences));
                _fixture.TapText(nameof(ResValues.UserPreferencesMenuItemType_ChatOptions));
                _fixture.WaitForScreen("switch EnableVirtualAppointment");
                // The stored options come after the page, each check's alert before them.
                Assert.True(_fixture.Phone.WaitFor(x => { _fixture.DismissDialogs(); return !_fixture.Phone.Screen.Text.Contains("(busy)"); }));
            }
            // An unverified licence blocks the virtual appointment switch.
            pablo.CedulaVerificada = "No";
            ChatOptionsOf("pablo@example.com");
            _fixture.Run("toggle EnableVirtualAppointment");
            _fixture.WaitForText(nameof(ResValues.Error_CannotEnablePayService_LicenseNotVerified));
            _fixture.DismissDialogs();
            // The refused switch falls back to off.
            Assert.Matches("switch EnableVirtualAppointment[^\n]*: off", _fixture.Phone.Screen.Text);

            // The licence is set back to verified so that later tests in the shared fixture see
            // this account as before.
            pablo.CedulaVerificada = "Si";
            // Sofía has no PayPal e-mail at all.
            var sofia = _fixture.Api.FindByEmail("sofia@example.com", true).Doctor;
            (sofia.EmailPayPal, sofia.EmailPayPalVerificado) = (null, "No");
            // With no channel on, the refused switch is turned off once its alert is answered.
            sofia.AdmiteCitaFisica = "No";
            // An account with no PayPal e-mail gets the PayPal error when the switch is turned on.
            ChatOptionsOf("sofia@example.com");
            _fixture.Run("toggle EnableVirtualAppointment");
            _fixture.WaitForText(nameof(ResValues.Account_PayPalEmailNotConfirmedError));
            // Once physical appointments are accepted, the same refusal is followed by a
            // confirmation alert.
            sofia.AdmiteCitaFisica = "Si";
            ChatOptionsOf("sofia@example.com");
            _fixture.Run("toggle EnableVirtualAppointment");
            // Confirming that alert leads to the page for changing the e-mail.
            _fixture.Answer(nameof(ResValues.ConfirmOK));
            _fixture.WaitForScreen("== ChangeUserEmail");
        }

        [Fact]
        public void DaysOfMedicalCareAreSaved()
        {
            _fixture.SignIn("carlos@example.com", "Doctor#123", doctor: true);
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_MyAgenda));
            _fixture.WaitForScreen("switch Enable_Saturday");
            // Turning Saturday on and then tapping icon 1 saves the agenda.
            _fixture.Run("toggle Enable_Saturday", "tap icon 1");
            // The server keeps the Saturday flag as the text on.
            Assert.True(_fixture.Phone.WaitFor(x => _fixture.Api.FindByEmail("carlos@example.com", true).Doctor.At_Sabado == "on"));
            _fixture.WaitForText(nameof(ResValues.UpdateAccount_SuccessMessage));
            _fixture.DismissDialogs();
            // After the success alert is dismissed, the app returns to the chat main page.
            _fixture.WaitForScreen("== ChatMainPage");
        }

        [Fact]
        public void UploadADocumentWithThePassword()
        {
            DoctorPreferences(nameof(ResValues.UserPreferencesMenuItemType_ManageDocuments));
            // Alerts shown when the page opens are dismissed before the upload buttons are used.
            _fixture.WaitForScreen("ButtonUploadFrontDocument");
            _fixture.DismissDialogs();
            var image = Path.Combine(AppContext.BaseDirectory, "id-front.png");
            // Picks the same image for the front and the back, saving each one in the image
            // editor. The back's remove button appearing shows that both sides are set.
            void PickBothSides()
            {
                _fixture.Run("tap ButtonUploadFrontDocument", "answer " + image);
                _fixture.WaitForScreen("== ImageEditorPage");
                _fixture.Run("tap Save", "tap ButtonUploadBackDocument", "answer " + image, "tap Save");
                _fixture.WaitForScreen("ButtonRemoveBackDocument");
            }
            PickBothSides();
            _fixture.Run("tap SendDocuments");
            // One prompt a request; once the error is answered, nothing is left over the page.
            Assert.Single(_fixture.Phone.Screen.Text.Split('\n'), x => x.StartsWith("--- ") && PhoneFixture.Texts(nameof(ResValues.Preferences_Password)).Any(x.Contains));
            // A wrong password is refused with the unknown-credentials error.
            _fixture.Run("answer wrong");
            _fixture.WaitForText(nameof(ResValues.Error_UNKNOWN_CREDENTIALS));
            _fixture.Answer(nameof(ResValues.ConfirmOK));
            // Both sides are picked again before the second send, this time with the right
            // password.
            PickBothSides();
            _fixture.Run("tap SendDocuments", "answer Doctor#123");
            // Read once; the waits below reread this same dictionary, so they depend on the server
            // updating it in place.
            var documents = _fixture.Api.FindByEmail("carlos@example.com", true).Documents;
            // Status 1 on both sides marks a pair that is under review.
            Assert.True(_fixture.Phone.WaitFor(x => documents.Values.Any(d => d.FrontStatus == 1 && d.BackStatus == 1)));

            // A side under review is removed with the password.
            _fixture.DismissDialogs();
            _fixture.Run("tap ButtonRemoveBackDocument", "answer Doctor#123");
            // Removing the back resets only its status to 0; the front keeps 1.
            Assert.True(_fixture.Phone.WaitFor(x => documents.Values.Any(d => d.FrontStatus == 1 && d.BackStatus == 0)));

            // The official photo is taken on the web while it is not accepted.
            _fixture.DismissDialogs();
            _fixture.Run("tap GoToTakePhoto");
            // Answers a permission prompt only if one is shown.
            _fixture.AllowIfAsked();
            _fixture.DismissDialogs();
            _fixture.WaitForScreen("Tomar-Foto?IdDoctor=1");
            // The web photo page sets the front status of the official-photo entry to 1.
            Assert.True(_fixture.Phone.WaitFor(x => documents.TryGetValue("OfficialPhotoDoctor", out var photo) && photo.FrontStatus == 1));
        }

        [Fact]
        public void SupportMessageAsAGuest()
        {
            // A guest's support form also asks for a name and an e-mail.
            _fixture.SignedOut();
            _fixture.Run("tap SendSupportMessageButton");
            _fixture.WaitForScreen("SenderEmailEntry");
            _fixture.DismissDialogs();
            _fixture.Run("tap SendMessageButton");
            // Sending the empty form is refused with a toast.
            Assert.True(_fixture.ToastShown(nameof(ResValues.Validation_CheckRequiredFields)));
            _fixture.Run("type SenderFullNameEntry Invitado Gil", "type SenderEmailEntry invitado@example.com", "type MessageSubjectEntry Ayuda",
                "type MessageTextEditor No puedo entrar", "tap SendMessageButton");
            // The guest's e-mail is carried in the body of the sent message.
            Assert.True(_fixture.Phone.WaitFor(x => _fixture.Api.Outbox.Any(m => m.Subject == "Ayuda" && m.Body.Contains("invitado@example.com"))));

            _fixture.SignIn("ana@example.com", "Paciente#123");
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_Support));
            _fixture.WaitForScreen("MessageSubjectEntry");
            _fixture.DismissDialogs();
            // The signed-in form has no sender fields; the characters &, % and # must pass through
            // unchanged.
            _fixture.Run("type MessageSubjectEntry Consulta & cita", "type MessageTextEditor Gracias 100% #1", "tap SendMessageButton");
            // The body is the typed text followed by a part that opens with a bracket, and the
            // account's e-mail appears in the body.
            Assert.True(_fixture.Phone.WaitFor(x => _fixture.Api.Outbox.Any(m => m.Subject == "Consulta & cita" && m.Body.StartsWith("Gracias 100% #1 (") && m.Body.Contains("ana@example.com"))));
        }

        [Fact]
        public void BlogAndSurveyPagesFailAsOffline()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_Blog));
            // The blog opens the portal page, which the offline phone cannot reach.
            _fixture.WaitForScreen("https://health.portal.example/");
            _fixture.WaitForScreen("cannot reach the page");
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_Survey));
            // The survey is another web page, opened from the same menu.
            _fixture.WaitForScreen("encuesta-paciente");
        }

        [Fact]
        public void BackgroundAbsenceNetworkToastsAndLockedAccount()
        {
            _fixture.SignIn("diego@example.com", "Paciente#123");
            // The patient record on the server; its Absent flag follows the app going to the
            // background and back.
            var diego = _fixture.Api.FindByEmail("diego@example.com", false);
            _fixture.Run("home");
            Assert.True(_fixture.Phone.WaitFor(x => diego.Absent));
            _fixture.Run("open");
            Assert.True(_fixture.Phone.WaitFor(x => !diego.Absent));
            _fixture.Run("network off");
            // Losing the network shows a toast.
            Assert.True(_fixture.ToastShown(nameof(ResValues.NoInternetAccess)));
            _fixture.Run("network on");
            // The flag is set back in finally, so later tests can use the shared account even if
            // an assertion fails.
            try
            {
                diego.User.Rompio_Normas = "Si";
                // Advancing the phone clock one minute is enough for the app to notice the lock
                // and return to the login page.
                _fixture.Phone.Clock.Advance(TimeSpan.FromMinutes(1));
                _fixture.WaitForScreen("== LoginPage");
                Assert.True(_fixture.ToastShown(nameof(ResValues.Error_LOCKED_ACCOUNT)));
            }
            finally
            {
                diego.User.Rompio_Normas = "No";
            }
        }
    }
}
