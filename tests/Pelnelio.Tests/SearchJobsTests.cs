using System.Linq;
using System.Text.RegularExpressions;
using ResXFileCodeGenerator;
using Xunit;

namespace Pelnelio.Tests
{
    /// <summary>Search doctors and patients, a doctor's detail, booking, the inbox and the history.</summary>
    [Collection("phone")]
    public class SearchJobsTests
    {
        private readonly PhoneFixture _fixture;

        public SearchJobsTests(PhoneFixture fixture) => _fixture = fixture;

        private int Rows => Regex.Matches(_fixture.Phone.Screen.Text, "- row:").Count;

        [Fact]
        public void SearchDoctorsTenAtATimeAndOpenOne()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            _fixture.Run("tap ExternalChatOrPhysicalRadio", "tap ButtonSearchAppointmentType");
            _fixture.WaitForScreen("Load more");
            Assert.Equal(10, Rows);
            Assert.Contains("500 MXN", _fixture.Phone.Screen.Text);
            _fixture.Run("tap Load more");
            Assert.True(_fixture.Phone.WaitFor(x => Rows == 11));
            _fixture.Run("tap Load more");
            Assert.True(_fixture.Phone.WaitFor(x => !x.Contains("Load more")));

            _fixture.Run("tap ShowCollapseSearchLayoutButton", "tap VirtualChatRadio", "tap ButtonSearchAppointmentType");
            _fixture.WaitForScreen("300 MXN");
            Assert.DoesNotContain("500 MXN", _fixture.Phone.Screen.Text);

            _fixture.Run("tap ShowCollapseSearchLayoutButton", "tap SearchByNameButton", "type FirstName Zoe", "tap ButtonSearchByName");
            Assert.True(_fixture.Phone.WaitFor(x => Rows == 0));
            _fixture.Run("tap ShowCollapseSearchLayoutButton", "type FirstName Carlos", "tap ButtonSearchByName", "tap Dr. Carlos Méndez Ruiz");
            _fixture.WaitForScreen("== DoctorDetail");
            Assert.Contains("Consultorio Méndez", _fixture.Phone.Screen.Text);
        }

        [Fact]
        public void SimpleSearchBySpecialty()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            _fixture.Run("pick Specialty Pediatría", "tap ExternalChatOrPhysicalRadio", "tap ButtonSearchAppointmentType");
            _fixture.WaitForScreen("Dra. Lucía Fernández Soto");
            Assert.Equal(3, Rows);
            Assert.DoesNotContain("Cardiología", _fixture.Phone.Screen.Text);
        }

        [Fact]
        public void MyDoctorsListsTheDoctorsThePatientKnows()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_MyDoctors));
            _fixture.WaitForScreen("Dr. Carlos Méndez Ruiz");
            Assert.Equal(1, Rows);
        }

        [Fact]
        public void BookAnAppointmentThenLeaveThePaymentPage()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            _fixture.Run("tap SearchByNameButton", "type FirstName Carlos", "tap ButtonSearchByName", "tap Dr. Carlos Méndez Ruiz");
            _fixture.TapText(nameof(ResValues.ScheduleAppointment));
            _fixture.Answer(nameof(ResValues.Virtual));
            _fixture.WaitForScreen("== NewAppointment");
            _fixture.TapText(nameof(ResValues.ScheduleAppointment));
            _fixture.WaitForScreen("== DateRangePicker");
            _fixture.Run("pick StartDatePicker 2030-01-10", "tap icon 1");
            _fixture.WaitForScreen("Pago?IdDoctor=1&IdPaciente=101&TipoPago=VirtualAppointment");
            _fixture.Run("back");
            _fixture.Answer(nameof(ResValues.ConfirmYes));
            _fixture.WaitForText(nameof(ResValues.Appointment_Cancel_From_Paypal));
        }

        [Fact]
        public void DoctorSearchesPatientsAndWritesToOne()
        {
            _fixture.SignIn("carlos@example.com", "Doctor#123", doctor: true);
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_Search));
            _fixture.WaitForScreen("== SearchPatients");
            _fixture.Run("tap SearchByNameButton", "type FirstName Elisa", "tap ButtonSearchByName");
            _fixture.WaitForScreen("Elisa Mora");
            _fixture.Run("tap NewMessageButton");
            _fixture.Run("type MessageTextEditor Hola Elisa, le escribe el doctor.", "tap SendMessageButton");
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
            _fixture.Run("tap AnswerMessageButton");
            _fixture.Run("type MessageTextEditor Gracias, ahí estaré.", "tap SendMessageButton");
            _fixture.TapText(nameof(ResValues.SentMessages));
            _fixture.WaitForScreen("Gracias, ahí estaré.");
            _fixture.Run("tap DeleteMessageButton");
            _fixture.Answer(nameof(ResValues.ConfirmYes));
            Assert.True(_fixture.Phone.WaitFor(x => !x.Contains("Gracias, ahí estaré.")));
        }

        [Fact]
        public void HistoryOfEachKindAndDeleteAnEntry()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_History));
            _fixture.TapText(nameof(ResValues.HistoryMenuItemType_VideochatHistory));
            _fixture.WaitForScreen("Videollamada con Dr. Carlos Méndez");
            _fixture.Run("back");
            _fixture.TapText(nameof(ResValues.HistoryMenuItemType_PaymentsHistory));
            _fixture.WaitForScreen("Pago de cita");
            _fixture.Run("tap DeleteMessageButton");
            _fixture.Answer(nameof(ResValues.ConfirmYes));
            Assert.True(_fixture.Phone.WaitFor(x => !x.Contains("Pago de cita")));
        }
    }
}
