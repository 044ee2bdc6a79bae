// Stand-in for Mono.Android's Android.App, Android.Content and Android.OS: activities, intents,
// dialogs, notifications and bundles as the phone stand-in (AndroidStandIn.Phone) runs them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AndroidStandIn;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public Content.PM.LaunchMode LaunchMode { get; set; }
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
        public bool Enabled { get; set; }
        public bool DirectBootAware { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
    }

    public enum Result { Canceled = 0, Ok = -1 }

    public class Application : Content.Context
    {
        public static Content.Context Context => Phone.Current.ApplicationContext;
    }

    public class Activity : Content.Context
    {
        public Content.Intent Intent { get; set; }
        public Views.Window Window { get; } = new Views.Window();
        /// <summary>
        /// Always null in this stub, unlike Android, which returns the view that has focus.
        /// </summary>
        public Views.View CurrentFocus => null;
        public Media.Stream VolumeControlStream { get; set; }
        public Content.Res.Resources.Theme Theme { get; } = new Content.Res.Resources.Theme();
        public bool IsFinishing { get; private set; }

        protected virtual void OnCreate(OS.Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnNewIntent(Content.Intent intent)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Content.Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Content.PM.Permission[] grantResults)
        {
        }

        internal void Create(OS.Bundle bundle) => OnCreate(bundle);
        internal void Resume() => OnResume();
        internal void Pause() => OnPause();
        internal void Stop() => OnStop();
        internal void NewIntent(Content.Intent intent) => OnNewIntent(intent);
        internal void ActivityResult(int requestCode, Result resultCode, Content.Intent data) => OnActivityResult(requestCode, resultCode, data);

        public void SetContentView(int layoutResId) => Window.DecorView.Inflate(this, layoutResId);

        public T FindViewById<T>(int id) where T : Views.View => Window.DecorView.FindViewById<T>(id);

        public void RunOnUiThread(Action action) => Phone.Current.UiThread.Post(action);

        public void StartActivityForResult(Content.Intent intent, int requestCode) => Phone.Current.StartActivityForResult(this, intent, requestCode);

        public void RequestPermissions(string[] permissions, int requestCode) => Phone.Current.RequestPermissions(this, permissions, requestCode);

        public Content.PM.Permission CheckSelfPermission(string permission) => Phone.Current.CheckPermission(permission);

        public void Finish()
        {
            IsFinishing = true;
            Phone.Current.FinishActivity(this);
        }

        public void FinishAffinity()
        {
            IsFinishing = true;
            Phone.Current.FinishAll();
        }
    }

    public class Service : Content.Context
    {
        public virtual void OnDestroy()
        {
        }
    }

    public class Dialog
    {
        /// <summary>
        /// Hide closes the dialog in this stub, unlike Android, where Hide only makes it invisible
        /// and Dismiss removes it.
        /// </summary>
        public void Hide() => Phone.Current.Screen.Close(this);
        public void Dismiss() => Hide();
    }

    /// <summary>A dialog on the phone's screen, answered with one of its buttons.</summary>
    public class AlertDialog : Dialog
    {
        internal string Title, Message;
        internal Widget.EditText View;
        internal readonly List<(string Text, EventHandler<Content.DialogClickEventArgs> Handler)> Buttons = new List<(string, EventHandler<Content.DialogClickEventArgs>)>();

        public class Builder : IDisposable
        {
            private readonly AlertDialog _dialog = new AlertDialog();
            private readonly Content.Context _context;

            public Builder(Content.Context context)
            {
                _context = context;
            }

            public Builder SetTitle(int resId) => SetTitle(_context.GetString(resId));
            public Builder SetTitle(string title) { _dialog.Title = title; return this; }
            public Builder SetMessage(int resId) => SetMessage(_context.GetString(resId));
            public Builder SetMessage(string message) { _dialog.Message = message; return this; }
            /// <summary>
            /// Keeps only an EditText in this stub and stores null for any other view, unlike
            /// Android, which shows whatever view it is given.
            /// </summary>
            public Builder SetView(Views.View view) { _dialog.View = view as Widget.EditText; return this; }
            public Builder SetPositiveButton(int resId, EventHandler<Content.DialogClickEventArgs> handler) => SetPositiveButton(_context.GetString(resId), handler);
            /// <summary>
            /// Positive and negative buttons both append to one list in this stub, so a second call
            /// adds another button, unlike Android, which keeps one button per role and replaces
            /// it.
            /// </summary>
            public Builder SetPositiveButton(string text, EventHandler<Content.DialogClickEventArgs> handler) { _dialog.Buttons.Add((text, handler)); return this; }
            public Builder SetNegativeButton(int resId, EventHandler<Content.DialogClickEventArgs> handler) => SetNegativeButton(_context.GetString(resId), handler);
            public Builder SetNegativeButton(string text, EventHandler<Content.DialogClickEventArgs> handler) { _dialog.Buttons.Add((text, handler)); return this; }
            public AlertDialog Create() => _dialog;

            public AlertDialog Show()
            {
                Phone.Current.Screen.Open(_dialog);
                return _dialog;
            }

            public void Dispose()
            {
            }
        }
    }

    public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4, Max = 5 }
    public enum NotificationVisibility { Secret = -1, Private = 0, Public = 1 }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string Description { get; set; }
        public NotificationVisibility LockscreenVisibility { get; set; }
        public Net.Uri Sound { get; private set; }
        public void SetSound(Net.Uri sound, Media.AudioAttributes attributes) => Sound = sound;
        public void SetShowBadge(bool show) { }
        /// <summary>
        /// Vibration and light settings are ignored in this stub, and the Should methods always
        /// answer true, unlike Android, which reports what was set.
        /// </summary>
        public void EnableVibration(bool enable) { }
        public void EnableLights(bool enable) { }
        public bool ShouldVibrate() => true;
        public bool ShouldShowLights() => true;
    }

    public class NotificationManager
    {
        public void CreateNotificationChannel(NotificationChannel channel) => Phone.Current.Channels[channel.Id] = channel;
    }

    public class Notification
    {
        public int Id;
        public string ChannelId, Title, Text;
        public Net.Uri Sound;
        public PendingIntent ContentIntent;
    }

    [Flags]
    public enum PendingIntentFlags { OneShot = 1073741824, Immutable = 67108864, UpdateCurrent = 134217728 }

    /// <summary>An intent that the phone starts when its notification is tapped.</summary>
    public class PendingIntent
    {
        internal Content.Intent Intent;

        /// <summary>
        /// Ignores the request code and flags in this stub, unlike Android, where they decide
        /// whether an existing pending intent is reused or updated.
        /// </summary>
        public static PendingIntent GetActivity(Content.Context context, int requestCode, Content.Intent intent, PendingIntentFlags flags) =>
            new PendingIntent { Intent = intent };
    }
}

namespace Android.Content
{
    public class DialogClickEventArgs : EventArgs
    {
        public int Which { get; internal set; }
    }

    public class Context
    {
        public const string NotificationService = "notification";
        public const string InputMethodService = "input_method";

        public string PackageName => Phone.Current.PackageName;
        public Context ApplicationContext => Phone.Current.ApplicationContext;
        public Res.Resources Resources => Phone.Current.Resources;
        public Res.AssetManager Assets => Phone.Current.Assets;
        public PM.PackageManager PackageManager => Phone.Current.PackageManager;
        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public string GetString(int resId) => Resources.GetString(resId);

        public object GetSystemService(string name) =>
            name == NotificationService ? new App.NotificationManager() :
            name == InputMethodService ? new Views.InputMethods.InputMethodManager() : (object)null;

        public void StartActivity(Intent intent) => Phone.Current.StartActivity(intent);
    }

    public class ContentResolver
    {
        /// <summary>
        /// Opens the URI's path as a local file in this stub, unlike Android, which reads through
        /// the content provider that the URI names.
        /// </summary>
        public Stream OpenInputStream(Net.Uri uri) => File.OpenRead(uri.Path);
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearWhenTaskReset = 524288,
        NewDocument = 524288,
        MultipleTask = 134217728,
        NoHistory = 1073741824,
        ClearTop = 67108864,
        NewTask = 268435456,
        SingleTop = 536870912,
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Net.Uri uri) : this(action)
        {
            Data = uri;
        }

        public Intent(Context context, System.Type type)
        {
            Component = type;
        }

        public string Action { get; set; }
        public System.Type Component { get; }
        public Net.Uri Data { get; set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public Dictionary<string, string> Extras { get; } = new Dictionary<string, string>();

        public Intent SetType(string type) { Type = type; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent PutExtra(string name, string value) { Extras[name] = value; return this; }
        public string GetStringExtra(string name) => Extras.TryGetValue(name, out var value) ? value : null;
        public bool HasExtra(string name) => Extras.ContainsKey(name);

        /// <summary>
        /// Returns the target itself in this stub and drops the title, unlike Android, which wraps
        /// the target in a new chooser intent.
        /// </summary>
        public static Intent CreateChooser(Intent target, string title) => target;
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    [Flags]
    public enum ConfigChanges { Orientation = 128, ScreenSize = 1024, UiMode = 512, SmallestScreenSize = 2048 }

    public class PackageInfo
    {
        public string PackageName { get; internal set; }
        public string VersionName { get; internal set; }
        public long LongVersionCode { get; internal set; }
    }

    public class PackageManager
    {
        /// <summary>
        /// Ignores both arguments in this stub and always returns the phone's package info, unlike
        /// Android, which throws for a package that is not installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags) => Phone.Current.PackageInfo;
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes { Lollipop = 21, M = 23, O = 26, Q = 29, R = 30, Tiramisu = 33 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at 33 in this stub, unlike Android, which reports the device's API level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }

    public class Bundle
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void PutString(string key, string value) => _values[key] = value;
        public void PutCharSequence(string key, string value) => _values[key] = value;
        public string GetString(string key) => _values.TryGetValue(key, out var value) ? value as string : null;
        public IEnumerable<string> KeySet() => _values.Keys;
    }

    public interface IBinder
    {
    }
}
