/*
 * Drives chats, video calls and push messages between the patient Ana (user 101) and the doctor
 * Carlos (user 1) through the fake Api. Tests write to the Api's chat, call, writing and session
 * tables under its lock, then wait for the app's polling to show the change on screen, or the
 * reverse. A call is started by a push whose CallUrl is built from the PELNELIO_API_URL variable.
 * The Api is shared by the whole collection, so tests set the chat's Status to "Activo" first, as
 * another test may have finished it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelnelioApi;
using Pelnelio.Languages;
using Xunit;

namespace Pelnelio.Tests
{
    /// <summary>Chats, video calls and push messages.</summary>
    [Collection("phone")]
    public class ChatJobsTests
    {
        private readonly PhoneFixture _fixture;

        public ChatJobsTests(PhoneFixture fixture) => _fixture = fixture;

        /// <summary>
        /// The virtual chat (ChatType 1) between doctor 1 and patient 101; First throws if the Api
        /// has none.
        /// </summary>
        private Chat AnaAndCarlos => _fixture.Api.Chats.First(x => x.Doctor == 1 && x.Paciente == 101 && x.ChatType == 1);

        /// <summary>Carlos calls: the push of the call starts the app's Dialer.</summary>
        private void CarlosCallsAna()
        {
            // The Api gets the call record first, so the dialer finds it when polled; the address
            // is joined to VideoLlamada with no separator.
            lock (_fixture.Api) _fixture.Api.Calls.Add(new Call { Caller = 1, Callee = 101 });
            var address = Environment.GetEnvironmentVariable("PELNELIO_API_URL");
            _fixture.Run($"push START_ACTIVITY=1 CallUrl={address}VideoLlamada CallerUserId=1 \"title=Dr. Carlos Méndez\"");
            _fixture.WaitForScreen("== Dialer");
        }

        private void OpenChatWithCarlos()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_Chat));
            _fixture.WaitForScreen("== ChatMainPage");
            _fixture.Run("tap VirtualChatButton", "tap Dr. Carlos Méndez Ruiz");
            _fixture.WaitForScreen("== ChatPage");
        }

        [Fact]
        public void ConversationSendsReceivesAndShowsWriting()
        {
            AnaAndCarlos.Status = "Activo";
            OpenChatWithCarlos();
            _fixture.WaitForScreen("Hola Ana, ¿cómo sigue?");
            _fixture.Run("type NewMessageEntry Mejor, llámeme al 55 1234 5678 por favor", "tap SendMessageButton");
            Assert.True(_fixture.Phone.WaitFor(x => AnaAndCarlos.Messages.Any(m => m.Message.StartsWith("Mejor"))));
            // The sent message is stored without the phone number's digits.
            Assert.DoesNotContain("1234", AnaAndCarlos.Messages.Last().Message);

            // The chat sound plays for the other side's message.
            var chatPage = _fixture.Phone.UiThread.Invoke(() => _fixture.Phone.VisiblePages.Last());
            // Read by reflection from the chat page's private field, so renaming that field breaks
            // the test.
            var sound = (Plugin.SimpleAudioPlayer.SimpleAudioPlayer)chatPage.GetType().GetField("_simpleAudioPlayer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(chatPage);
            // Waited for quiet first, so sounds played while the chat loads are not counted.
            _fixture.Phone.WaitForQuiet();
            var played = sound.PlayCount;

            // A fresh time under the (doctor, patient) key makes the app show the writing notice.
            lock (_fixture.Api) _fixture.Api.Writing[(1, 101)] = DateTime.UtcNow;
            _fixture.WaitForText(nameof(ResValues.UserIsWriting));
            lock (_fixture.Api) AnaAndCarlos.Messages.Add(new ChatLine { Id = _fixture.Api.NextId(), From = 1, Message = "Perfecto, la llamo enseguida", Date = DateTime.Now });
            // Up to 5000 ms, the time allowed for the page's polling to fetch the new line.
            _fixture.WaitForScreen("Perfecto, la llamo enseguida", 5000);
            Assert.True(sound.PlayCount > played);

            // Closed, the chat no longer reads Carlos's new messages for Ana.
            _fixture.Run("tap CancelToolbarItem");
            _fixture.WaitForScreen("== ChatMainPage");
            // After a quiet pause, a new line added and three seconds of waiting leave it unread,
            // so the closed chat no longer polls.
            _fixture.Phone.WaitForQuiet(1500);
            var later = new ChatLine { Id = _fixture.Api.NextId(), From = 1, Message = "¿Me oye?", Date = DateTime.Now };
            lock (_fixture.Api) AnaAndCarlos.Messages.Add(later);
            System.Threading.Thread.Sleep(3000);
            Assert.False(later.Viewed);
        }

        [Fact]
        public void ChatListSendsADoctorWithoutTheChatTypeToTheOptionsAndAPatientToTheSearch()
        {
            // Sofía's PayPal e-mail is verified here, so its reminder does not show over the chat's question.
            var sofia = _fixture.Api.FindByEmail("sofia@example.com", true).Doctor;
            (sofia.EmailPayPal, sofia.EmailPayPalVerificado) = ("sofia.pay@example.com", "Si");
            // keepDialogs leaves the virtual-appointment question to the test; Yes leads to the
            // chat options.
            _fixture.SignIn("sofia@example.com", "Doctor#123", doctor: true, keepDialogs: true);
            _fixture.WaitForText(nameof(ResValues.VirtualAppointmentIsDisabledMessage));
            _fixture.Answer(nameof(ResValues.ConfirmYes));
            _fixture.WaitForScreen("== ChatOptions");

            _fixture.SignIn("ana@example.com", "Paciente#123");
            _fixture.OpenMenu(nameof(ResValues.HomeMenuItemType_Chat));
            _fixture.Run("tap SearchButton");
            _fixture.WaitForScreen("== SearchDoctors");
        }

        [Fact]
        public void ChatListRefreshesTheUnreadCountAndTheOnlineState()
        {
            AnaAndCarlos.Status = "Activo";
            _fixture.SignIn("carlos@example.com", "Doctor#123", doctor: true);
            _fixture.Run("tap VirtualChatButton");
            _fixture.WaitForScreen("Ana Pérez Luna");
            var ana = _fixture.Api.FindByEmail("ana@example.com", false);
            int unread;
            lock (_fixture.Api)
            {
                // Ana, signed in on another phone, writes.
                ana.Absent = false;
                // The extra session puts Ana online, and the unread count is taken in the same
                // lock, matching what the app will read.
                _fixture.Api.Sessions["ana-other-phone"] = 101;
                AnaAndCarlos.Messages.Add(new ChatLine { Id = _fixture.Api.NextId(), From = 101, Message = "¿Sigue ahí, doctor?", Date = DateTime.Now });
                unread = AnaAndCarlos.Messages.Count(x => x.From == 101 && !x.Viewed);
            }
            // Waits up to 15 s for the list to show Ana's name, the online dot and the count, and
            // prints the screen on failure.
            Assert.True(_fixture.Phone.WaitFor(x => x.Contains("Ana Pérez Luna\n") && x.Contains($"●\n{unread}\n"), 15000), _fixture.Phone.Screen.Text);
            // Only the added session is removed; Absent stays false.
            lock (_fixture.Api) _fixture.Api.Sessions.Remove("ana-other-phone");
        }

        [Fact]
        public void DoctorFinishesTheChat()
        {
            AnaAndCarlos.Status = "Activo";
            _fixture.SignIn("carlos@example.com", "Doctor#123", doctor: true);
            _fixture.Run("tap VirtualChatButton", "tap Ana Pérez Luna");
            _fixture.WaitForScreen("== ChatPage");
            _fixture.Run("tap FinishChatButton");
            _fixture.Answer(nameof(ResValues.ConfirmYes));
            // Finishing sets the chat's Status to "Finalizado" in the Api.
            Assert.True(_fixture.Phone.WaitFor(x => AnaAndCarlos.Status == "Finalizado"));
        }

        [Fact]
        public void VideoCallFromTheChatAsksForTheCamera()
        {
            AnaAndCarlos.Status = "Activo";
            // With permissions revoked, the camera question comes up and is answered allow.
            _fixture.Phone.RevokePermissions();
            OpenChatWithCarlos();
            _fixture.Run("tap VideoCallToolbar");
            _fixture.Run("answer allow");
            _fixture.WaitForScreen("VideoLlamada?IDDP=1&IDPD=101");
            var call = _fixture.Api.Calls.Last(x => x.Caller == 101 && x.Callee == 1);
            // Calling from the chat creates a pending call from 101 to 1.
            Assert.Equal("Pendiente", call.State);

            // Leaving the app ends the call.
            _fixture.Run("home");
            // "home" puts the app in the background, which closes the call; "open" brings it back
            // for later tests.
            Assert.True(_fixture.Phone.WaitFor(x => call.State == "LlamadaCerrada"));
            _fixture.Run("open");
        }

        [Fact]
        public void IncomingCallRingsAndIsRejected()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            CarlosCallsAna();
            Assert.Contains("Dr. Carlos Méndez", _fixture.Phone.Screen.Text);
            // While ringing, the shared audio player plays and the vibration flag is set.
            Assert.True(Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.Current.IsPlaying && Xamarin.Essentials.Vibration.IsVibrating);
            _fixture.Run("tap CancelButton");
            Assert.True(_fixture.Phone.WaitFor(x => _fixture.Api.Calls.Last().State == "LlamadaCerrada"));
            Assert.False(Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.Current.IsPlaying || Xamarin.Essentials.Vibration.IsVibrating);
            _fixture.WaitForScreen("== SearchDoctors");
        }

        [Fact]
        public void IncomingCallClosedByTheCallerThenAnsweredAndHungUp()
        {
            _fixture.SignIn("ana@example.com", "Paciente#123");
            // The caller hangs up: the dialer sees it within a few seconds and closes.
            CarlosCallsAna();
            // The state is changed straight in the Api, and the dialer is given 15 s to notice it
            // and close.
            _fixture.Api.Calls.Last().State = "LlamadaCerrada";
            Assert.True(_fixture.Phone.WaitFor(x => !x.Contains("== Dialer"), 15000));

            CarlosCallsAna();
            _fixture.Run("tap AnswerButton");
            // Answering sets the call's state to "Si".
            Assert.True(_fixture.Phone.WaitFor(x => _fixture.Api.Calls.Last().State == "Si"));
            // The camera question shows only if permission is not yet granted.
            _fixture.AllowIfAsked();
            _fixture.WaitForScreen("VideoLlamada?IDDP=1&IDPD=101");
            _fixture.Run("back");
            // Leaving the call page asks for confirmation, and Yes closes the call.
            _fixture.Answer(nameof(ResValues.ConfirmYes));
            Assert.True(_fixture.Phone.WaitFor(x => _fixture.Api.Calls.Last().State == "LlamadaCerrada"));
            _fixture.WaitForScreen("== ChatMainPage");
        }

        [Fact]
        public void NewAppointmentFromTheChat()
        {
            AnaAndCarlos.Status = "Activo";
            OpenChatWithCarlos();
            _fixture.Run("tap NewAppointmentToolbar");
            _fixture.WaitForNewAppointment(nameof(ResValues.Virtual));
            Assert.True(_fixture.ToastShown(nameof(ResValues.NewVirtualAppointment)));
        }

        [Fact]
        public void PushMessagesNotifyOrAreDroppedAndTheTokenReachesTheApi()
        {
            // The chat with Carlos (user 1) is open: the filters see ChatPage, not its modal NavigationPage.
            AnaAndCarlos.Status = "Activo";
            OpenChatWithCarlos();
            // Both pushes are dropped: the first names ChatPage with user 1, the second is only
            // for when ChatPage is not open.
            _fixture.Run("push PAGE_CONDITION=ChatPage|1 title=Oculto body=No");
            _fixture.Run("push PAGE_IS_NOT=ChatPage title=Oculto2 body=No");
            _fixture.Phone.WaitForQuiet();
            Assert.DoesNotContain("Oculto", _fixture.Phone.Screen.Text);
            // Only the push meant for an open ChatPage becomes a notification.
            _fixture.Run("push PAGE_IS=ChatPage title=Nuevo \"body=Tiene un mensaje\" android_channel_id=base_notification_channel");
            _fixture.WaitForScreen("notification: Nuevo: Tiene un mensaje");
            _fixture.Run("token phone-new-token");
            // The new push token is sent to the Api and stored on Ana's record.
            Assert.True(_fixture.Phone.WaitFor(x => _fixture.Api.FindByEmail("ana@example.com", false).FirebaseToken == "phone-new-token"));
        }
    }
}
