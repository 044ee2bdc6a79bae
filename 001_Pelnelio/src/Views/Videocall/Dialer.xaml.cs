/*
 * Shows an incoming video call screen that loops a ringtone and vibrates until the call is
 * settled. A background loop polls the call status about every three seconds and, on a closing or
 * answered status, stops the ring and dismisses the screen. The answer and cancel buttons set a
 * shared flag before stopping the ring, so the loop ends without navigating and leaves navigation
 * to the button handler.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pelnelio.Models;
using Pelnelio.Services;
using Pelnelio.Services.Analytics;
using Pelnelio.Services.Chat;
using Pelnelio.Services.Users;
using Xamarin.Essentials;
using Xamarin.Forms;
using static Pelnelio.Languages.ResValues;

namespace Pelnelio.Views.Videocall
{
    public partial class Dialer : ContentPage
    {
        private readonly Plugin.SimpleAudioPlayer.ISimpleAudioPlayer _simpleAudioPlayer;
        private readonly string _callOtherUserUrl;
        private readonly int _callerUserId;
        /// <summary>
        /// Set by either button, and read by the polling loop to decide whether it must dismiss the
        /// page itself.
        /// </summary>
        private bool _hasCallResult = false;

        public Dialer(string callOtherUserUrl, string callerName, int callerUserId)
        {
            InitializeComponent();
            _callerUserId = callerUserId;
            _callOtherUserUrl = callOtherUserUrl;
            CallerNameLabel.Text = callerName;
            // The caller's photo is set in two steps: this cached photo first, then replaced once
            // the caller's profile loads.
            CallerImage.Source = UserService.Instance.GetCachedPhoto(null, true);

            _simpleAudioPlayer = Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.Current;
            var audio = DependencyService.Get<IVideochatService>().GetIncommingCallAudio();

            var isLoaded = _simpleAudioPlayer.Load(audio);
            _simpleAudioPlayer.Loop = true;
            _simpleAudioPlayer.Play();
            _ = StartVibrationAsync();

            // The second argument is true only when the signed-in user is not a doctor.
            UserService.Instance.GetUserAsync(_callerUserId, !App.AuthenticatedUser.User.IsDoctor())
                .ContinueWith(x =>
                {
                    if (x.Result.Exception == null && x.Result.Result != null)
                    {
                        // The continuation may run off the UI thread, so the image update is
                        // posted to the main thread.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            CallerImage.Source = UserService.Instance.GetCachedPhoto(x.Result.Result, true);
                        });
                    }
                });
        }

        private async Task StartVibrationAsync()
        {
            // Stopping the audio, from either button or a status match, ends this loop at the next
            // check.
            while (_simpleAudioPlayer.IsPlaying)
            {
                Vibration.Vibrate(1000);
                // Three-second pause between status checks, after a one-second vibration.
                await Task.Delay(3000);

                var status = await ChatService.Instance.GetVideocallStatusAsync();
                if (status.Result == "LlamadaCerrada" || status.Result == "Si")
                {
                    Vibration.Cancel();
                    StopAudio();

                    // Skipped when a button was pressed, because that handler already navigates.
                    if (!_hasCallResult)
                    {
                        await (Application.Current.MainPage).Navigation.PopModalAsync();

                        // If popping left an empty stack, the user's default page is opened
                        // instead.
                        if (this.Navigation.NavigationStack.Count == 0)
                            await App.AuthenticatedUser.GetUserHandler().GoToDefaultPageAsync(this.Navigation, true);
                    }

                    break;
                }
            }
        }

        private async void AnswerButton_Clicked(object sender, EventArgs e)
        {
            // Set before the audio stops so the polling loop sees it when it ends.
            _hasCallResult = true;
            this.AnswerButton.IsEnabled = false;
            Xamarin.Essentials.Vibration.Cancel();
            StopAudio();

            if (!DependencyService.Get<IVideochatService>().IsCompatible())
                await DisplayAlert(IncompatibleTitle, IncompatibleVideochatMessage, ConfirmOK);
            else
            {
                await ChatService.Instance.AnswerVideocallAsync(true);
                await Navigation.PushModalAsync(new Videochat(_callOtherUserUrl, _callerUserId));
            }
            // Runs only after the alert closes or the videochat page has been pushed.
            this.AnswerButton.IsEnabled = true;
        }

        private void StopAudio()
        {
            try
            {
                _simpleAudioPlayer.Stop();
            }
            catch (Exception ex)
            {
                // Stop failures are logged instead of thrown, so vibration cancel and navigation
                // in the callers still go ahead.
                Crashes.TrackError(ex, new Dictionary<string, string>
                {
                    {"AuthenticatedUser", App.AuthenticatedUser?.Identity },
                    {"Action", "StopAudio" }
                });
            }
        }

        private async void CancelButton_Clicked(object sender, EventArgs e)
        {
            _hasCallResult = true;
            this.CancelButton.IsEnabled = false;
            Xamarin.Essentials.Vibration.Cancel();
            StopAudio();

            await ChatService.Instance.AnswerVideocallAsync(false);
            // The platform videochat service is told the call is over before the page closes.
            DependencyService.Get<IVideochatService>().VideocallFinished();
            await Navigation.PopModalAsync();
            this.CancelButton.IsEnabled = true;
        }
    }
}
