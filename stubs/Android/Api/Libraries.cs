// Stand-in for the Android libraries Pelnelio uses: AndroidX notifications, Firebase messaging,
// analytics and crash reports (printed on the phone's log), Google Play services' provider
// installer, the GIF view, Plugin.CurrentActivity, Syncfusion licensing and the popup renderer,
// and Xamarin.FormsMaps. Only the members Pelnelio calls.
using System;
using System.Collections.Generic;
using AndroidStandIn;

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public class Builder : IDisposable
        {
            private readonly Android.App.Notification _notification = new Android.App.Notification();

            public Builder(Android.Content.Context context, string channelId)
            {
                _notification.ChannelId = channelId;
            }

            /// <summary>
            /// Ignores the icon in this stub, unlike Android, which rejects a notification that has
            /// no small icon.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetContentTitle(string title) { _notification.Title = title; return this; }
            public Builder SetContentText(string text) { _notification.Text = text; return this; }
            public Builder SetSound(Android.Net.Uri sound) { _notification.Sound = sound; return this; }
            public Builder SetContentIntent(Android.App.PendingIntent intent) { _notification.ContentIntent = intent; return this; }
            public Android.App.Notification Build() => _notification;
            public void Dispose() { }
        }
    }

    public class NotificationManagerCompat
    {
        public static NotificationManagerCompat From(Android.Content.Context context) => new NotificationManagerCompat();

        public void Notify(int id, Android.App.Notification notification) => Phone.Current.Screen.Notify(id, notification);

        public void Cancel(int id) => Phone.Current.Screen.CancelNotification(id);
    }
}

namespace AndroidX.Core.Content.PM
{
    public static class PackageInfoCompat
    {
        public static long GetLongVersionCode(Android.Content.PM.PackageInfo info) => info.LongVersionCode;
    }
}

namespace Firebase.Messaging
{
    /// <summary>The phone's push token: made on first use, dropped by DeleteToken.</summary>
    public class FirebaseMessaging
    {
        public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

        public System.Threading.Tasks.Task<string> GetToken() => System.Threading.Tasks.Task.FromResult(Phone.Current.FirebaseToken);

        public System.Threading.Tasks.Task DeleteToken()
        {
            Phone.Current.DeleteToken();
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }

    /// <summary>
    /// Receives the phone's push messages and token changes; the phone's console sends them.
    /// </summary>
    public class FirebaseMessagingService : Android.App.Service
    {
        public virtual void OnNewToken(string token)
        {
        }

        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }
    }

    public class RemoteMessage
    {
        public RemoteMessage(IDictionary<string, string> data)
        {
            Data = data;
        }

        public IDictionary<string, string> Data { get; }

        /// <summary>Data messages only: there is no notification part.</summary>
        public Notification GetNotification() => null;

        public class Notification
        {
            public string ChannelId { get; set; }
            public string Title { get; set; }
            public string Body { get; set; }
            public string Sound { get; set; }
        }
    }
}

namespace Firebase.Analytics
{
    public class FirebaseAnalytics
    {
        public static FirebaseAnalytics GetInstance(Android.Content.Context context) => new FirebaseAnalytics();

        /// <summary>
        /// Logs only the event name in this stub and drops the parameters, unlike the library,
        /// which records them with the event.
        /// </summary>
        public void LogEvent(string name, Android.OS.Bundle parameters) => Phone.Current.Log("analytics: " + name);
    }
}

namespace Firebase.Crashlytics
{
    public class FirebaseCrashlytics
    {
        public static FirebaseCrashlytics Instance { get; } = new FirebaseCrashlytics();

        public void SetCustomKey(string key, string value) { }

        /// <summary>
        /// Only writes the throwable's inner exception to the phone's log in this stub, unlike the
        /// library, which records the throwable for its crash reports.
        /// </summary>
        public void RecordException(Java.Lang.Throwable throwable) => Phone.Current.Log("crash report: " + throwable.InnerException);

        public void SendUnsentReports() { }
    }
}

namespace Android.Gms.Security
{
    public static class ProviderInstaller
    {
        public interface IProviderInstallListener
        {
            void OnProviderInstallFailed(int errorCode, Android.Content.Intent recoveryIntent);
            void OnProviderInstalled();
        }
    }
}

namespace Felipecsl.GifImageViewLibrary
{
    public class GifImageView : Android.Views.View
    {
        public GifImageView(Android.Content.Context context)
        {
        }

        public byte[] Bytes { get; private set; }
        public bool IsAnimating { get; private set; }
        public void SetBytes(byte[] bytes) => Bytes = bytes;
        public void StartAnimation() => IsAnimating = true;
    }
}

namespace Plugin.CurrentActivity
{
    public enum ActivityEvent { Created, Resumed, Paused, Destroyed, SaveInstanceState, Started, Stopped }

    public class ActivityEventArgs : EventArgs
    {
        public ActivityEventArgs(Android.App.Activity activity, ActivityEvent ev)
        {
            Activity = activity;
            Event = ev;
        }

        public Android.App.Activity Activity { get; }
        public ActivityEvent Event { get; }
    }

    public class CrossCurrentActivity
    {
        public static CrossCurrentActivity Current { get; } = new CrossCurrentActivity();

        public Android.App.Activity Activity => Phone.Current.CurrentActivity;
        public Android.Content.Context AppContext => Phone.Current.ApplicationContext;

        public event EventHandler<ActivityEventArgs> ActivityStateChanged;

        /// <summary>
        /// Does nothing in this stub, unlike the plugin, which starts tracking activities here;
        /// Activity is read from the phone instead.
        /// </summary>
        public void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
        {
        }

        internal void Raise(Android.App.Activity activity, ActivityEvent ev) => ActivityStateChanged?.Invoke(this, new ActivityEventArgs(activity, ev));
    }
}

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string key) { }
    }
}

namespace Syncfusion.XForms.Android.PopupLayout
{
    public static class SfPopupLayoutRenderer
    {
        public static void Init() { }
    }
}

namespace Xamarin
{
    public static class FormsMaps
    {
        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle) { }
    }
}
