/*
 * Drives search, messaging, booking and history flows on the simulated phone, checking the screen
 * text and the fake server's lists. All tests share one PhoneFixture through the phone collection,
 * and each one starts by signing in. The seeded server data fixes the counts asserted, such as
 * eleven results for a combined search. A test that adds or removes server data directly locks
 * _fixture.Api first. Rows counts list rows by their marker in the screen text.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Pelnelio.Languages;
using Xunit;

namespace Pelnelio.Tests
{
    /// <summary>Search doctors and patients, a doctor's detail, booking, the inbox and the history.</summary>
    [Collection("phone")]
    public class SearchJobsTests
    {
        private readonly PhoneFixture _fixture;

        public SearchJobsTests(PhoneFixture fixture) => _fixture = fixture;

        /// <summary>
        /// Counts the row markers in the current screen text. It is reread on each use, so inside a
        /// wait it sees the list grow.
        /// </summary>
        private int Rows => Regex.Matches(_fixture.Phone.Screen.Text, "- row:").Count;

        [Fact]
        public void SearchDoctorsTenAtATimeAndOpenOne()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            _fixture.Run("tap ExternalChatOrPhysicalRadio", "tap ButtonSearchAppointmentType");
            _fixture.WaitForScreen("Load more");
            // The first page holds ten rows.
            Assert.Equal(10, Rows);
            Assert.Contains("500 MXN", _fixture.Phone.Screen.Text);
            _fixture.Run("tap Load more");
            // The next page adds one more result, 11 in all.
            Assert.True(_fixture.Phone.WaitFor(x => Rows == 11));
            _fixture.Run("tap Load more");
            // Once every result is loaded, the Load more button goes away.
            Assert.True(_fixture.Phone.WaitFor(x => !x.Contains("Load more")));

            _fixture.Run("tap ShowCollapseSearchLayoutButton", "tap VirtualChatRadio", "tap ButtonSearchAppointmentType");
            // Switching to virtual chat replaces the listed prices: 300 MXN shows and 500 MXN is
            // gone.
            _fixture.WaitForScreen("300 MXN");
            Assert.DoesNotContain("500 MXN", _fixture.Phone.Screen.Text);

            _fixture.Run("tap ShowCollapseSearchLayoutButton", "tap SearchByNameButton", "type FirstName Zoe", "tap ButtonSearchByName");
            _fixture.WaitForText(nameof(ResValues.NoResults));
            // A name with no match shows the no-results text and no rows.
            Assert.Equal(0, Rows);
            _fixture.Run("tap ShowCollapseSearchLayoutButton", "type FirstName Carlos", "tap ButtonSearchByName");
            _fixture.WaitForScreen("Dr. Carlos Méndez Ruiz");
            // None of the no-results texts remain once a match is found.
            Assert.DoesNotContain(PhoneFixture.Texts(nameof(ResValues.NoResults)), _fixture.Phone.Screen.Text.Contains);
            _fixture.Run("tap Dr. Carlos Méndez Ruiz");
            _fixture.WaitForScreen("== DoctorDetail");
            Assert.Contains("Consultorio Méndez", _fixture.Phone.Screen.Text);
        }

        [Fact]
        public void SimpleSearchBySpecialty()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            _fixture.Run("pick Specialty Pediatría", "tap ExternalChatOrPhysicalRadio", "tap ButtonSearchAppointmentType");
            _fixture.WaitForScreen("Dra. Lucía Fernández Soto");
            // The specialty filter leaves three doctors and no other specialty.
            Assert.Equal(3, Rows);
            Assert.DoesNotContain("Cardiología", _fixture.Phone.Screen.Text);
        }

        [Fact]
        public void AdvancedSearchByCountryAndRegion()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            // The price range shows in the country's currency; text that is not a number sets no bound.
            var (min, max) = (PhoneFixture.Texts(nameof(ResValues.MinPrice)), PhoneFixture.Texts(nameof(ResValues.MaxPrice)));
            _fixture.Run("tap AdvancedSearchButton", "pick Country España");
            // The price field is typed by its full label, so the label variant that carries the
            // EUR suffix is first found on screen. With that country, one doctor remains.
            _fixture.Run($"type \"{min.First(x => _fixture.Phone.Screen.Text.Contains(x + " (EUR)"))} (EUR)\" abc", "tap ButtonSearchAppointmentType");
            _fixture.WaitForScreen("Dra. Elena García Pardo");
            Assert.Equal(1, Rows);

            _fixture.Run("tap ShowCollapseSearchLayoutButton", "pick Country México", "tap ExternalChatOrPhysicalRadio", "pick CountryRegion Jalisco");
            // A maximum of 450 MXN drops the doctor priced at 500 MXN and leaves one row in the
            // region.
            _fixture.Run($"type \"{max.First(x => _fixture.Phone.Screen.Text.Contains(x + " (MXN)"))} (MXN)\" 450", "tap ButtonSearchAppointmentType");
            _fixture.WaitForScreen("Dra. Lucía Fernández Soto");
            Assert.DoesNotContain("Dr. Carlos Méndez Ruiz", _fixture.Phone.Screen.Text);
            Assert.Equal(1, Rows);
        }

        [Fact]
        public void NewMessagesToADoctorUntilTheLimitWithoutAnAppointment()
        {
            _fixture.SignIn("hugo@example.com", "Paciente#123");
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_MyDoctors));
            _fixture.WaitForText(nameof(ResValues.NoResults));

            // Received messages come ten at a time.
            lock (_fixture.Api)
                for (var i = 1; i <= 11; i++)
                    _fixture.Api.Messages.Add(new PelnelioApi.Message { Id = _fixture.Api.NextId(), From = 10, To = 109, Text = $"Aviso {i}", Date = DateTime.Now.AddMinutes(-i) });
            // The eleven messages above are added under a lock on the server object. Message i is
            // dated i minutes back, so Aviso 11 is the oldest and appears only after loading the
            // second page.
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_Inbox));
            _fixture.WaitForScreen("Aviso 10");
            Assert.Equal(10, Rows);
            _fixture.Run("tap Load more");
            Assert.True(_fixture.Phone.WaitFor(x => x.Contains("Aviso 11") && Rows == 11));

            _fixture.Run("tap icon f303");
            // This answer leads to a search over any doctor rather than only known ones.
            _fixture.Answer(nameof(ResValues.SearchDoctorType_SearchOther));
            _fixture.Run("tap SearchByNameButton", "type FirstName Elena", "tap ButtonSearchByName", "tap Dra. Elena García Pardo");
            _fixture.Run("type MessageTextEditor Buenas tardes, doctora.", "tap SendMessageButton");
            _fixture.TapText(nameof(ResValues.SentMessages));
            // The first message to a doctor without an appointment is sent.
            _fixture.WaitForScreen("Buenas tardes, doctora.");

            // My doctors of the last month: Elena now; a second message to her needs an appointment.
            _fixture.Run("tap icon f303");
            _fixture.Answer(nameof(ResValues.SearchDoctorType_MyDoctors));
            _fixture.Run("tap Dra. Elena García Pardo");
            // Opening the doctor again shows the limit warning before anything is typed.
            _fixture.WaitForText(nameof(ResValues.Message_LimitationWithoutAppointment));
            _fixture.DismissDialogs();
            _fixture.Run("type MessageTextEditor Otra pregunta.", "tap SendMessageButton");
            _fixture.WaitForText(nameof(ResValues.Error_TAKE_A_APPOINTMENT_FOR_MORE_MESSAGES_TO_DOCTORS));
            // The refused message never reaches the server's list.
            Assert.DoesNotContain(_fixture.Api.Messages, x => x.Text == "Otra pregunta.");
        }

        [Fact]
        public void FromAMessageTheDoctorsPageAndANewAppointment()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_Inbox));
            _fixture.WaitForScreen("Sí, a partir de las 9.");
            // Opens the sending doctor's page from the message.
            _fixture.Run("tap ShowDoctorPage");
            _fixture.WaitForScreen("Consultorio Méndez");
            // The page loads Carlos's rating, which the message does not carry, and prices read as prices.
            Assert.True(_fixture.Phone.WaitFor(x => x.Contains("(11) votos 4") && !x.Contains("(busy)")), _fixture.Phone.Screen.Text);
            Assert.Contains("Presencial: 500 MXN", _fixture.Phone.Screen.Text);
            _fixture.Run("back", "tap NewAppointmentButton");
            // Carlos, in Ana's country, takes all three kinds: she is asked.
            _fixture.Answer(nameof(ResValues.Physical));
            _fixture.WaitForScreen("== NewAppointment: Solicitar una cita");
            // The chosen kind carries into the new appointment form.
            Assert.Contains("Tipo de cita: Presencial", _fixture.Phone.Screen.Text);
        }

        [Fact]
        public void MyDoctorsListsTheDoctorsThePatientKnows()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_MyDoctors));
            _fixture.WaitForScreen("Dr. Carlos Méndez Ruiz");
            // One doctor is listed for this patient.
            Assert.Equal(1, Rows);
        }

        [Fact]
        public void BookAnAppointmentThenLeaveThePaymentPage()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            // A doctor in another country who takes only virtual appointments: virtual, unasked.
            _fixture.Run("tap SearchByNameButton", "type FirstName Elena", "tap ButtonSearchByName", "tap Dra. Elena García Pardo");
            _fixture.TapText(nameof(ResValues.ScheduleAppointment));
            _fixture.WaitForNewAppointment(nameof(ResValues.Virtual));
            // No dialog asked for the appointment type.
            Assert.Null(_fixture.Phone.Screen.TopDialog);
            _fixture.Run("back", "back");

            _fixture.Run("tap ShowCollapseSearchLayoutButton", "type FirstName Carlos", "tap ButtonSearchByName", "tap Dr. Carlos Méndez Ruiz");
            _fixture.TapText(nameof(ResValues.ScheduleAppointment));
            _fixture.Answer(nameof(ResValues.Virtual));
            _fixture.WaitForScreen("== NewAppointment");
            // Scheduling opens a date range picker.
            _fixture.TapText(nameof(ResValues.ScheduleAppointment));
            _fixture.WaitForScreen("== DateRangePicker");
            _fixture.Run("pick StartDatePicker 2030-01-10", "tap icon 1");
            // Picking a start date and tapping icon 1 opens the web payment page for a virtual
            // appointment.
            _fixture.WaitForScreen("Pago?IdDoctor=1&IdPaciente=101&TipoPago=VirtualAppointment");
            _fixture.Run("back");
            // Leaving the payment page asks for confirmation; yes cancels and shows the PayPal
            // cancellation text.
            _fixture.Answer(nameof(ResValues.ConfirmYes));
            _fixture.WaitForText(nameof(ResValues.Appointment_Cancel_From_Paypal));
        }

        [Fact]
        public void DoctorSearchesPatientsAndWritesToOne()
        {
            _fixture.SignIn("carlos@example.com", "Doctor#123", doctor: true);
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_Search));
            _fixture.WaitForScreen("== SearchPatients");
            // Country, region and city narrow the patients to one row.
            _fixture.Run("tap AdvancedSearchButton", "pick Country España", "pick CountryRegion Madrid", "pick City Madrid", "tap ButtonSearch");
            _fixture.WaitForScreen("Luis Martín Gómez");
            Assert.Equal(1, Rows);
            _fixture.Run("tap ShowCollapseSearchLayoutButton", "tap SearchByNameButton", "type FirstName Zoe", "tap ButtonSearchByName");
            _fixture.WaitForText(nameof(ResValues.NoResults));
            _fixture.Run("tap ShowCollapseSearchLayoutButton", "type FirstName Elisa", "tap ButtonSearchByName");
            _fixture.WaitForScreen("Elisa Mora");
            Assert.DoesNotContain(PhoneFixture.Texts(nameof(ResValues.NoResults)), _fixture.Phone.Screen.Text.Contains);
            _fixture.Run("tap NewMessageButton");
            _fixture.Run("type MessageTextEditor Hola Elisa, le escribe el doctor.", "tap SendMessageButton");
            // Signing in as the patient shows whether the doctor's message reached the inbox.
            _fixture.SignIn("elisa@example.com", "Paciente#123");
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_Inbox));
            _fixture.WaitForScreen("Hola Elisa, le escribe el doctor.");
        }

        [Fact]
        public void InboxReadAnswerAndDelete()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_Inbox));
            _fixture.WaitForScreen("Sí, a partir de las 9.");
            // Tapping a message opens it with its text in the editor.
            _fixture.Run("tap Sí, a partir de las 9.");
            _fixture.WaitForScreen("editor MessageTextEditor");
            Assert.Matches("editor MessageTextEditor[^\n]*: Sí, a partir de las 9.", _fixture.Phone.Screen.Text);
            // The details, the answer and the rows name the other side, never the reader.
            Assert.Matches("RecipientLabel Dr. Carlos Méndez Ruiz\n", _fixture.Phone.Screen.Text);
            _fixture.Run("back");
            // An answer keeps the other side as the recipient.
            _fixture.Run("tap AnswerMessageButton");
            Assert.Matches("RecipientLabel Dr. Carlos Méndez Ruiz\n", _fixture.Phone.Screen.Text);
            _fixture.Run("type MessageTextEditor Gracias, ahí estaré.", "tap SendMessageButton");
            _fixture.TapText(nameof(ResValues.SentMessages));
            _fixture.WaitForScreen("Gracias, ahí estaré.");
            Assert.DoesNotContain("Ana Pérez Luna", _fixture.Phone.Screen.Text);
            _fixture.Run("tap DeleteMessageButton");
            _fixture.Answer(nameof(ResValues.ConfirmYes));
            // A confirmed deletion removes the row.
            Assert.True(_fixture.Phone.WaitFor(x => !x.Contains("Gracias, ahí estaré.")));
        }

        [Fact]
        public void DoctorPicksThePatientOfANewMessage()
        {
            _fixture.SignIn("carlos@example.com", "Doctor#123", doctor: true);
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_Inbox));
            // Doctors get an information alert when the inbox opens.
            _fixture.WaitForText(nameof(ResValues.Messages_DoctorInformationMessage));
            _fixture.DismissDialogs();
            _fixture.Run("tap icon f303", "type MessageTextEditor Recuerde su cita del lunes.", "tap SendMessageButton");
            // A doctor's new message needs a picked patient before it is sent.
            _fixture.WaitForText(nameof(ResValues.MessageSelectAPatientRecipient));
            _fixture.DismissDialogs();
            _fixture.Run("pick PacientePicker Ana Pérez Luna", "tap SendMessageButton");
            // Ids 1 and 101 are the ones the payment URL carries for this doctor and this patient.
            Assert.True(_fixture.Phone.WaitFor(x => _fixture.Api.Messages.Any(m => m.From == 1 && m.To == 101 && m.Text == "Recuerde su cita del lunes.")));
            _fixture.TapText(nameof(ResValues.SentMessages));
            _fixture.Run("tap Recuerde su cita del lunes.");
            Assert.Matches("RecipientLabel Ana Pérez Luna\n", _fixture.Phone.Screen.Text);
        }

        [Fact]
        public void HistoryOfEachKindAndDeleteAnEntry()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_History));
            _fixture.TapText(nameof(ResValues.HistoryMenuItemType_VideochatHistory));
            _fixture.WaitForScreen("Videollamada con Dr. Carlos Méndez");
            // An entry the server no longer has is refused.
            lock (_fixture.Api) _fixture.Api.History.RemoveAll(x => x.Title == "Videollamada con Dr. Carlos Méndez");
            _fixture.Run("tap DeleteMessageButton");
            _fixture.Answer(nameof(ResValues.ConfirmYes));
            // The deletion fails with the history error alert.
            _fixture.WaitForText(nameof(ResValues.DeleteHistory_Error));
            _fixture.DismissDialogs();
            _fixture.Run("back");
            _fixture.TapText(nameof(ResValues.HistoryMenuItemType_DoctorServicesHistory));
            _fixture.WaitForScreen("Chat externo");
            _fixture.Run("back");
            _fixture.TapText(nameof(ResValues.HistoryMenuItemType_AppointmentHistory));
            // An appointment can be started from the appointment history.
            _fixture.Run("tap NewAppointmentButton");
            _fixture.Answer(nameof(ResValues.Virtual));
            _fixture.WaitForNewAppointment(nameof(ResValues.Virtual));
            _fixture.Run("back", "back");
            _fixture.TapText(nameof(ResValues.HistoryMenuItemType_PaymentsHistory));
            _fixture.WaitForScreen("Pago de cita");
            _fixture.Run("tap DeleteMessageButton");
            _fixture.Answer(nameof(ResValues.ConfirmYes));
            // A payment entry that the server still has is deleted, and its row disappears.
            Assert.True(_fixture.Phone.WaitFor(x => !x.Contains("Pago de cita")));
        }
    }
}
