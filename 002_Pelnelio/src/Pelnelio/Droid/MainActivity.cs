/*
 * Hosts the Xamarin.Forms app on Android and passes platform callbacks back into it. OnCreate sets
 * up the current-activity plugin, Forms and Essentials before loading App, then checks its launch
 * intent for an incoming call. OnNewIntent repeats that check for later intents. Permission
 * results are passed on through RequestPermissionsResult. Results that carry the pick-image code
 * complete the PickImageTaskCompletionSource, which ImagePickerService stored before it started
 * the chooser.
 */
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Pelnelio.Services;
using Pelnelio.Views.Videocall;
using Plugin.CurrentActivity;

namespace Pelnelio.Droid
{
    /// <summary>
    /// The app itself, started by LoadingActivity after the splash; an incoming call's push
    /// brings it to the front with the call's extras, and it opens the Dialer for them.
    /// </summary>
    [Activity(Label = "Pelnelio", Icon = "@mipmap/icon", Theme = "@style/MainTheme", LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        /// <summary>
        /// Raised for every permission result, whatever its request code, so each subscriber must
        /// check the code itself.
        /// </summary>
        public event System.EventHandler<OnRequestPermissionsResultEventArgs> RequestPermissionsResult;

        /// <summary>
        /// Adds nothing to the LoadingActivity arguments type; it only gives this activity's event
        /// its own nested type.
        /// </summary>
        public class OnRequestPermissionsResultEventArgs : LoadingActivity.OnRequestPermissionsResultEventArgs
        {
            public OnRequestPermissionsResultEventArgs(int requestCode, string[] permissions, Permission[] grantResults) : base(requestCode, permissions, grantResults)
            {
            }
        }

        /// <summary>
        /// Replaced by ImagePickerService before each pick and completed in OnActivityResult; it is
        /// null until the first pick, which is why the completions below use ?.
        /// </summary>
        public TaskCompletionSource<PickedFile> PickImageTaskCompletionSource { set; get; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Set before base.OnCreate so that the base activity uses these layouts when it builds
            // its bars.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(savedInstanceState);

            // The plugin is initialized before the app loads so that code reading the current
            // activity, such as ImagePickerService, finds this one.
            CrossCurrentActivity.Current.Init(this, savedInstanceState);
            Xamarin.Forms.Forms.Init(this, savedInstanceState);
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Components.CustomPrompt.Subscribe(this);

            LoadApplication(new App());
            // Must follow LoadApplication, because opening the Dialer pushes onto
            // Application.Current.MainPage.
            OpenDialerForIncomingCall(Intent);
        }

        protected override void OnNewIntent(Intent intent)
        {
            // With SingleTop, a push that targets this activity while it is on top arrives here
            // instead of in a new OnCreate, so the incoming-call check runs again.
            base.OnNewIntent(intent);
            OpenDialerForIncomingCall(intent);
        }

        /// <summary>Leaving the screen ends what waits for the app's stop, such as a video call.</summary>
        protected override void OnStop()
        {
            base.OnStop();
            App.NotifyStop(this);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            RequestPermissionsResult?.Invoke(this, new OnRequestPermissionsResultEventArgs(requestCode, permissions, grantResults));
        }

        /// <summary>
        /// Answers the image pick: the picked file, or null when the user cancelled.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Other request codes are handled only by the base call and leave the pick's
            // completion source untouched.
            if (requestCode != LoadingActivity.PickImageId) return;
            // A result without a content URI is treated like a cancel, so the awaiting caller gets
            // null instead of waiting forever.
            if (resultCode != Result.Ok || data?.Data == null)
            {
                // TrySetResult does nothing when the source is already completed, where SetResult
                // would throw.
                PickImageTaskCompletionSource?.TrySetResult(null);
                return;
            }
            // The whole picked content is copied into memory; the bytes become Data, and the URI's
            // last path segment becomes FileName.
            using var stream = ContentResolver.OpenInputStream(data.Data);
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            PickImageTaskCompletionSource?.TrySetResult(new PickedFile { Data = memory.ToArray(), FileName = data.Data.LastPathSegment });
        }

        private void OpenDialerForIncomingCall(Intent intent)
        {
            // intent may be null; a missing or empty call URL, or no signed-in user, means this is
            // no incoming-call launch, and nothing opens.
            var callUrl = intent?.GetStringExtra(Videochat.CallUrlExtraName);
            if (string.IsNullOrEmpty(callUrl) || App.AuthenticatedUser == null) return;
            // A missing or non-numeric caller id, such as "abc", leaves callerUserId at 0 instead
            // of failing.
            int.TryParse(intent.GetStringExtra(Videochat.CallerUserIdExtraName), out var callerUserId);
            // PushModalAsync is not awaited, so this method returns before the Dialer is on
            // screen.
            Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(new Dialer(callUrl, intent.GetStringExtra(Videochat.UserFullNameExtraName), callerUserId));
        }
    }
}
