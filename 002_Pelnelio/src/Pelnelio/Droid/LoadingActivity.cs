/*
 * Launcher splash activity. OnCreate sets up Forms and the plugin libraries, plays a GIF from
 * assets, loads the Splash Forms app, stores screen metrics in static App properties and creates
 * the call notification channel. A one-shot 5-second timer then starts MainActivity, and NoHistory
 * removes this activity once it is left. It also declares a permission-result event with its own
 * argument type, a handler that re-asks for external storage when it is denied, and an AppDomain
 * unhandled-exception hook.
 */
using AndroidX.Core.App;
using Pelnelio.Services;
using Plugin.CurrentActivity;
using System.Linq;
using System.Threading.Tasks;

namespace Pelnelio.Droid
{
    /// <summary>
    /// Handling screen size and orientation changes itself keeps a rotation from recreating the
    /// activity and running OnCreate, with its timer, again.
    /// </summary>
    [Android.App.Activity(Label = "Pelnelio", Icon = "@mipmap/icon", Theme = "@style/MainTheme_Splash", MainLauncher = true, NoHistory = true, ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation)]
    public class LoadingActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity, Android.Gms.Security.ProviderInstaller.IProviderInstallListener
	{
        private Felipecsl.GifImageViewLibrary.GifImageView gifImageView;

        /// <summary>
        /// Requested again with RequestExternalStorageId when the user accepts the denial dialog.
        /// </summary>
        private readonly string[] PermissionsExternalStorage = { Android.Manifest.Permission.ReadExternalStorage, Android.Manifest.Permission.WriteExternalStorage };

        internal static readonly string CHANNEL_ID = "base_notification_channel";
        /// <summary>
        /// Id of the channel created in CreateNotificationChannel, with the bundled call sound.
        /// </summary>
        internal static readonly string CALL_CHANNEL_ID = "call_notification_channel";
        internal static readonly int NOTIFICATION_ID = 100;

        private const int RequestExternalStorageId = 0;

        public event System.EventHandler<OnRequestPermissionsResultEventArgs> RequestPermissionsResult;

        public class OnRequestPermissionsResultEventArgs : System.EventArgs
        {
            public OnRequestPermissionsResultEventArgs(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
            {
                RequestCode = requestCode;
                Permissions = permissions;
                GrantResults = grantResults;
            }

            public int RequestCode { get; private set; }
            public string[] Permissions { get; private set; }
            public Android.Content.PM.Permission[] GrantResults { get; private set; }
        }

        public static readonly int PickImageId = 1000;

        public System.Threading.Tasks.TaskCompletionSource<Pelnelio.Services.PickedFile> PickImageTaskCompletionSource { set; get; }

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            // Set before base.OnCreate so the Forms activity inflates these layouts.
            Xamarin.Forms.Platform.Android.FormsAppCompatActivity.TabLayoutResource = Resource.Layout.Tabbar;
            Xamarin.Forms.Platform.Android.FormsAppCompatActivity.ToolbarResource = Resource.Layout.Toolbar;

            Window.RequestFeature(Android.Views.WindowFeatures.ActionBar);

            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_loading);

            gifImageView = FindViewById<Felipecsl.GifImageViewLibrary.GifImageView>(Resource.Id.gifImage);
            using System.IO.Stream stream = this.Assets.Open("Loading.gif");
            // The whole GIF is read into memory; the stream opened above is disposed when OnCreate
            // returns.
            var bytes = ConvertFileToByteArray(stream);

            gifImageView.SetBytes(bytes);
            gifImageView.StartAnimation();

            // Fires once after 5000 ms on a thread-pool thread because AutoReset is false, so
            // MainActivity is started only once.
            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Interval = 5000;
            timer.AutoReset = false;
            timer.Elapsed += Timer_Elapsed;
            timer.Start();

            // The handler is static and added on every OnCreate.
            System.AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;

            // Registered before LoadApplication, since this project's dependency services read
            // CrossCurrentActivity.Current.Activity.
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Init(this, savedInstanceState);

            Xamarin.Forms.Forms.Init(this, savedInstanceState);
            Xamarin.FormsMaps.Init(this, savedInstanceState);
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);

            Components.CustomPrompt.Subscribe(this);

            Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");

            Syncfusion.XForms.Android.PopupLayout.SfPopupLayoutRenderer.Init();

            // Splash is the Forms application shown until the timer opens MainActivity.
            LoadApplication(new Splash());

            LoadStatusbarHeight();
            LoadToolbarHeight();
            LoadScreenSize();

            // Removing before adding keeps a single subscription.
            RequestPermissionsResult -= this.LoadingActivity_RequestPermissionsResult;
            RequestPermissionsResult += this.LoadingActivity_RequestPermissionsResult;

            CreateNotificationChannel();
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            StartActivity(new Android.Content.Intent(this, typeof(MainActivity)));
        }

        private byte[] ConvertFileToByteArray(System.IO.Stream input)
        {
            // Copies in 16 KB chunks until Read returns 0; a 40 KB file is read as 16, 16 and 8
            // KB.
            byte[] buffer = new byte[16 * 1024];
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        private void CreateNotificationChannel()
        {
            // Notification channels exist only from API 26.
            if (Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.O)
            {
                return;
            }

            var notificationManager = (Android.App.NotificationManager)GetSystemService(Android.Content.Context.NotificationService);

            // Max importance lets the channel show heads-up notifications.
            const Android.App.NotificationImportance soundImportance = Android.App.NotificationImportance.Max;
            Android.App.NotificationChannel notificationChannel = new Android.App.NotificationChannel(CALL_CHANNEL_ID, GetString(Resource.String.notification_channel_call_wait_name), soundImportance)
            {
                Description = GetString(Resource.String.notification_channel_call_wait_description)
            };

            using (Android.Media.AudioAttributes.Builder audioAttrBuild = new Android.Media.AudioAttributes.Builder())
            {
                // Marks the channel sound as call signalling audio instead of a plain
                // notification.
                audioAttrBuild.SetUsage(Android.Media.AudioUsageKind.VoiceCommunicationSignalling);
                Android.Media.AudioAttributes audioAttr = audioAttrBuild.Build();

                notificationChannel.SetSound(Android.Net.Uri.Parse("android.resource://" + Android.App.Application.Context.PackageName + "/" + Resource.Raw.videollamada), audioAttr);
                // Volume keys adjust the voice-call stream while this activity is in front.
                this.VolumeControlStream = Android.Media.Stream.VoiceCall;
                notificationChannel.LockscreenVisibility = Android.App.NotificationVisibility.Public;
                notificationChannel.SetShowBadge(false);
                notificationChannel.EnableVibration(true);
                notificationChannel.EnableLights(true);
                notificationChannel.ShouldVibrate();
                notificationChannel.ShouldShowLights();
            }

            // Once a channel exists, Android keeps its sound and importance, so later changes here
            // do not reach devices that already created it.
            notificationManager.CreateNotificationChannel(notificationChannel);
        }

        private void LoadingActivity_RequestPermissionsResult(object sender, OnRequestPermissionsResultEventArgs e)
        {
            if (e.RequestCode == RequestExternalStorageId)
            {
                // An empty result array passes All, so an interrupted request shows no dialog.
                if (e.GrantResults.All(x => x == Android.Content.PM.Permission.Granted) == false)
                {
                    Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
                    builder.SetTitle(Resource.String.permissions_permission_required_title);
                    builder.SetMessage(Resource.String.permissions_external_storage_permission_required_message);
                    builder.SetPositiveButton(global::Android.Resource.String.Ok, (s, ev) =>
                    {
                        ((Android.App.AlertDialog)s).Hide();
                        if (e.RequestCode == RequestExternalStorageId)
                        {
                            RequestPermissions(PermissionsExternalStorage, RequestExternalStorageId);
                        }
                    });
                    builder.Show();
                    builder.Dispose();
                }
            }
        }

        private void LoadScreenSize()
        {
            // Stores sizes in dp: 1080 x 2340 px at density 2.75 gives 392 x 850 after truncation.
            App.ScreenHeight = (int)(Resources.DisplayMetrics.HeightPixels / Resources.DisplayMetrics.Density);
            App.ScreenWidth = (int)(Resources.DisplayMetrics.WidthPixels / Resources.DisplayMetrics.Density);
            App.ScaledDensity = Resources.DisplayMetrics.ScaledDensity;
            App.DensityDpi = (int)Resources.DisplayMetrics.DensityDpi;
            // 280 dpi lies between hdpi (240) and xhdpi (320), so xhdpi screens and denser count
            // as high resolution.
            App.IsHightResolution = (int)Resources.DisplayMetrics.DensityDpi >= 280;
        }

        private void LoadStatusbarHeight()
        {
            // Looks up the platform's status bar dimension by name; a 0 id leaves StatusBarHeight
            // unchanged.
            int resourceId = Resources.GetIdentifier("status_bar_height", "dimen", "android");

            if (resourceId > 0)
            {
                App.StatusBarHeight = (int)(Resources.GetDimensionPixelSize(resourceId) / Resources.DisplayMetrics.Density);
            }
        }

        private void LoadToolbarHeight()
        {
            // Reads the theme's actionBarSize in pixels, 0 if unset, converts it to dp and
            // recycles the TypedArray.
            var styledAttributes = Theme.ObtainStyledAttributes(new int[] { Android.Resource.Attribute.ActionBarSize });
            App.ToolbarHeight = (int)(styledAttributes.GetDimension(0, 0) / Resources.DisplayMetrics.Density);
            styledAttributes.Recycle();
        }

        private static void CurrentDomainOnUnhandledException(object sender, System.UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            // Calls SetIsAbsentAsync(false) on an unhandled exception; the task is not awaited.
            Pelnelio.Services.Users.UserService.Instance.SetIsAbsentAsync(false);
        }

        internal static void LogUnhandledException(System.Exception exception)
        {
            Pelnelio.Services.Analytics.Crashes.TrackError(exception, new System.Collections.Generic.Dictionary<string, string> { { nameof(App.AuthenticatedUser), App.AuthenticatedUser?.Identity } });
        }

        public void OnProviderInstallFailed(int errorCode, Android.Content.Intent recoveryIntent)
        {
            // Reports a security provider install failure with its error code and the recovery
            // intent's action.
            LogUnhandledException(new System.Exception($"OnProviderInstallFailed=>errorCode:{errorCode},recoveryIntent:{recoveryIntent?.Action}"));
        }

        public void OnProviderInstalled()
        {
        }
    }
}
