// Part of the phone stand-in: the phone itself. It starts the app's activities, keeps its data
// folder, permissions, network state and push token, numbers resources as the app's Resource
// class does, and sends the visible pages their Appearing and Disappearing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Newtonsoft.Json;
using Plugin.CurrentActivity;
using Xamarin.Forms;

namespace AndroidStandIn
{
    public class Phone
    {
        private readonly List<Activity> _activities = new List<Activity>();
        private readonly HashSet<string> _grantedPermissions;
        private List<Page> _visiblePages = new List<Page>();
        private Xamarin.Forms.Application _application;
        private bool _asleep;
        private bool _isOnline = true;

        private Phone(Assembly appAssembly, string dataFolder)
        {
            AppAssembly = appAssembly;
            DataFolder = Directory.CreateDirectory(dataFolder).FullName;
            var manifest = XDocument.Load(Path.Combine(AppFolder, "AndroidManifest.xml")).Root;
            XNamespace android = "http://schemas.android.com/apk/res/android";
            PackageName = (string)manifest.Attribute("package");
            PackageInfo = new PackageInfo { PackageName = PackageName, VersionName = (string)manifest.Attribute(android + "versionName"), LongVersionCode = (long?)manifest.Attribute(android + "versionCode") ?? 1 };
            _grantedPermissions = new HashSet<string>(ReadData<string[]>("permissions.json") ?? new string[0]);
            UiThread.Idle += OnIdle;
            Plugin.SimpleAudioPlayer.SimpleAudioPlayer.SoundChanged += Log;
        }

        public static Phone Current { get; private set; }

        public Assembly AppAssembly { get; }
        public string AppFolder => AppContext.BaseDirectory;
        public string DataFolder { get; }
        public string PackageName { get; }
        public PackageInfo PackageInfo { get; }
        public UiThread UiThread { get; } = new UiThread();
        public Clock Clock { get; } = new Clock();
        public Screen Screen { get; } = new Screen();
        public Context ApplicationContext { get; } = new Context();
        public Resources Resources { get; } = new Resources();
        public AssetManager Assets { get; } = new AssetManager();
        public PackageManager PackageManager { get; } = new PackageManager();
        public Dictionary<string, NotificationChannel> Channels { get; } = new Dictionary<string, NotificationChannel>();
        /// <summary>The push token, made anew after DeleteToken.</summary>
        public string FirebaseToken
        {
            get
            {
                var token = ReadData<string>("firebase-token.json");
                if (token != null) return token;
                // The token is made on the phone itself, where Firebase would issue it from its
                // servers.
                token = "phone-" + Guid.NewGuid().ToString("N");
                WriteData("firebase-token.json", token);
                return token;
            }
        }

        public void DeleteToken() => File.Delete(Path.Combine(DataFolder, "firebase-token.json"));
        public Activity CurrentActivity => _activities.LastOrDefault();

        /// <summary>The app's launcher activity, the one marked MainLauncher.</summary>
        public Type LauncherType => AppAssembly.GetTypes().First(x => x.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        public bool IsAppClosed { get; private set; }
        public IReadOnlyList<Page> VisiblePages => _visiblePages;

        public bool IsOnline
        {
            get => _isOnline;
            set
            {
                if (_isOnline == value) return;
                _isOnline = value;
                NetworkChanged?.Invoke();
            }
        }

        /// <summary>Raised on the UI thread when the network is switched off or on.</summary>
        public event Action NetworkChanged;

        /// <summary>
        /// Starts the phone with the app's launcher activity, the one marked MainLauncher; its data
        /// (stored properties, permissions, push token) lives in dataFolder.
        /// </summary>
        public static Phone Boot(Assembly appAssembly, string dataFolder)
        {
            Current = new Phone(appAssembly, dataFolder);
            Current.StartActivity(new Intent(Current.ApplicationContext, Current.LauncherType));
            return Current;
        }

        public void Log(string line) => Screen.Log(line);

        /// <summary>Closes the app and starts it again from its launcher, as a person would.</summary>
        public void RestartApp()
        {
            FinishAll();
            WaitForQuiet();
            StartActivity(new Intent(ApplicationContext, LauncherType));
            WaitUntilLaunched();
        }

        /// <summary>Waits until the launcher's splash has handed over to the app's own activity.</summary>
        public void WaitUntilLaunched()
        {
            var launcher = LauncherType;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while ((CurrentActivity == null || CurrentActivity.GetType() == launcher) && watch.ElapsedMilliseconds < 20000) Thread.Sleep(50);
            WaitForQuiet();
        }

        /// <summary>Runs a console command, then waits until the screen settles; returns what went wrong, or null.</summary>
        public string Run(string command)
        {
            var error = UiThread.Invoke(() => Screen.Execute(command));
            WaitForQuiet();
            return error;
        }

        /// <summary>Waits until the UI thread has been idle and the screen unchanged for a moment.</summary>
        public void WaitForQuiet(int quietMilliseconds = 400, int timeoutMilliseconds = 15000)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var text = Screen.Text;
            var quietSince = watch.ElapsedMilliseconds;
            while (watch.ElapsedMilliseconds < timeoutMilliseconds)
            {
                UiThread.Post(OnIdle);
                Thread.Sleep(50);
                if (UiThread.IsBusy || Screen.Text != text)
                {
                    text = Screen.Text;
                    quietSince = watch.ElapsedMilliseconds;
                }
                else if (watch.ElapsedMilliseconds - quietSince >= quietMilliseconds) return;
            }
        }

        /// <summary>Waits until the screen shows what the condition looks for; false after the timeout.</summary>
        public bool WaitFor(Func<string, bool> condition, int timeoutMilliseconds = 15000)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMilliseconds)
            {
                UiThread.Post(OnIdle);
                Thread.Sleep(50);
                if (condition(Screen.Text)) return true;
            }
            return false;
        }

        public void StartActivity(Intent intent) => UiThread.Post(() =>
        {
            if (intent.Component == null)
            {
                Screen.ShowIntent(intent);
                return;
            }
            var running = _activities.FirstOrDefault(x => x.GetType() == intent.Component);
            // Unlike Android, SingleTop alone also finishes the activities above the running one.
            // ClearTop reuses the running instance through NewIntent, where Android would finish
            // and recreate a standard activity.
            if (running != null && (intent.Flags.HasFlag(ActivityFlags.ClearTop) || intent.Flags.HasFlag(ActivityFlags.SingleTop)))
            {
                foreach (var above in _activities.SkipWhile(x => x != running).Skip(1).ToList()) FinishActivity(above);
                running.Intent = intent;
                running.NewIntent(intent);
                // The app's task comes to the front, as on Android.
                Resume();
                return;
            }
            // The new activity is created and resumed before the previous one is paused and
            // stopped. This reverses Android's order, in which the previous activity pauses first.
            var previous = CurrentActivity;
            var activity = (Activity)Activator.CreateInstance(intent.Component);
            activity.Intent = intent;
            _activities.Add(activity);
            IsAppClosed = false;
            // No saved state is ever passed, so an activity is never restored from one.
            activity.Create(null);
            CrossCurrentActivity.Current.Raise(activity, ActivityEvent.Created);
            activity.Resume();
            CrossCurrentActivity.Current.Raise(activity, ActivityEvent.Resumed);
            if (previous != null)
            {
                previous.Pause();
                previous.Stop();
                // A NoHistory activity leaves the list without any further callback.
                if (previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true) _activities.Remove(previous);
            }
        });

        public void FinishActivity(Activity activity) => UiThread.Post(() =>
        {
            var wasCurrent = activity == CurrentActivity;
            _activities.Remove(activity);
            if (_activities.Count == 0) CloseApp(activity);
            else if (wasCurrent) CurrentActivity.Resume();
        });

        public void FinishAll() => UiThread.Post(() =>
        {
            var front = CurrentActivity;
            _activities.Clear();
            CloseApp(front);
        });

        private void CloseApp(Activity front)
        {
            IsAppClosed = true;
            Screen.CloseAll();
            Sleep(front);
            Log("the app closed");
        }

        /// <summary>The app goes to the background: its pages stop, then the app sleeps and the activity in front stops.</summary>
        public void Sleep() => Sleep(CurrentActivity);

        private void Sleep(Activity front)
        {
            if (_asleep || _application == null) return;
            _asleep = true;
            ShowPages(new List<Page>());
            _application.SendSleep();
            front?.Pause();
            front?.Stop();
        }

        public void Resume()
        {
            if (!_asleep || _application == null || IsAppClosed) return;
            _asleep = false;
            _application.SendResume();
            OnIdle();
        }

        internal void LoadApplication(Activity activity, Xamarin.Forms.Application application)
        {
            if (_application != null) ShowPages(new List<Page>());
            _application = application;
            _asleep = false;
            Xamarin.Forms.Application.Current = application;
            MessagingCenter.Unsubscribe<Page, Xamarin.Forms.Internals.AlertArguments>(Screen, "Xamarin.SendAlert");
            MessagingCenter.Unsubscribe<Page, Xamarin.Forms.Internals.ActionSheetArguments>(Screen, "Xamarin.ShowActionSheet");
            MessagingCenter.Unsubscribe<Page, Xamarin.Forms.Internals.PromptArguments>(Screen, "Xamarin.SendPrompt");
            MessagingCenter.Subscribe<Page, Xamarin.Forms.Internals.AlertArguments>(Screen, "Xamarin.SendAlert", (page, arguments) => Screen.Open(arguments));
            MessagingCenter.Subscribe<Page, Xamarin.Forms.Internals.ActionSheetArguments>(Screen, "Xamarin.ShowActionSheet", (page, arguments) => Screen.Open(arguments));
            MessagingCenter.Subscribe<Page, Xamarin.Forms.Internals.PromptArguments>(Screen, "Xamarin.SendPrompt", (page, arguments) => Screen.Open(arguments));
            application.PropertyChanged += (sender, e) =>
            {
                // A new main page replaces everything shown, the modal pages too, as on Android.
                if (e.PropertyName == nameof(Xamarin.Forms.Application.MainPage))
                    while (application.NavigationProxy.ModalStack.Count > 0) application.NavigationProxy.PopModalAsync(false);
            };
            application.SendStart();
        }

        /// <summary>The pages shown now, outermost first: the top modal or the main page, then the
        /// current page of each container inside it.</summary>
        private List<Page> FindVisiblePages()
        {
            var pages = new List<Page>();
            if (_application == null || _asleep || IsAppClosed) return pages;
            var page = _application.MainPage?.Navigation.ModalStack.LastOrDefault() ?? _application.MainPage;
            while (page != null)
            {
                pages.Add(page);
                page = page is FlyoutPage flyout ? (flyout.IsPresented ? flyout.Flyout : flyout.Detail)
                    : page is IPageContainer<Page> container ? container.CurrentPage : null;
            }
            return pages;
        }

        private void OnIdle()
        {
            ShowPages(FindVisiblePages());
            Screen.Refresh();
        }

        private void ShowPages(List<Page> pages)
        {
            var gone = _visiblePages.Where(x => !pages.Contains(x)).Reverse().ToList();
            var come = pages.Where(x => !_visiblePages.Contains(x)).ToList();
            _visiblePages = pages;
            foreach (var page in gone) page.SendDisappearing();
            foreach (var page in come)
            {
                // A page on screen has its platform: its pending alerts and action sheets go out.
                IsPlatformEnabled.SetValue(page, true);
                page.SendAppearing();
            }
            WebViews.Attach(pages.LastOrDefault());
        }

        public Permission CheckPermission(string permission) => _grantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;

        /// <summary>What the phone's settings do when the app's permissions are reset: it asks again.</summary>
        public void RevokePermissions()
        {
            _grantedPermissions.Clear();
            WriteData("permissions.json", new string[0]);
        }

        internal void RequestPermissions(Activity activity, string[] permissions, int requestCode) =>
            Screen.Open(new PermissionRequest(permissions, granted => UiThread.Post(() =>
            {
                // A single answer covers the whole request: allow grants every permission asked
                // for and deny grants none, where Android answers each permission on its own.
                if (granted) _grantedPermissions.UnionWith(permissions);
                WriteData("permissions.json", _grantedPermissions.ToArray());
                activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(x => CheckPermission(x)).ToArray());
            })));

        /// <summary>
        /// Any request for a result is shown as a file pick, whatever the intent asks for, and the
        /// picked file comes back as a file: address.
        /// </summary>
        internal void StartActivityForResult(Activity activity, Intent intent, int requestCode) =>
            Screen.Open(new FilePickRequest(intent.Type, path => UiThread.Post(() =>
                activity.ActivityResult(requestCode, path == null ? Result.Canceled : Result.Ok,
                    path == null ? null : new Intent { Data = Android.Net.Uri.FromFile(new Java.IO.File(path)) }))));

        /// <summary>Sends a push message to the app's Firebase messaging service.</summary>
        public void Push(IDictionary<string, string> data) => UiThread.Post(() =>
            CreateMessagingService()?.OnMessageReceived(new Firebase.Messaging.RemoteMessage(data)));

        /// <summary>The push service hands the phone a new token.</summary>
        public void RefreshToken(string token) => UiThread.Post(() =>
        {
            WriteData("firebase-token.json", token);
            CreateMessagingService()?.OnNewToken(token);
        });

        private Firebase.Messaging.FirebaseMessagingService CreateMessagingService()
        {
            // The service is found as the first subclass in the app's assembly rather than through
            // the manifest, and a new instance is made for each push or token.
            var type = AppAssembly.GetTypes().FirstOrDefault(x => typeof(Firebase.Messaging.FirebaseMessagingService).IsAssignableFrom(x));
            return type == null ? null : (Firebase.Messaging.FirebaseMessagingService)Activator.CreateInstance(type);
        }

        public Type FindType(string fullName) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetType(fullName)).FirstOrDefault(x => x != null);

        private static readonly PropertyInfo IsPlatformEnabled = typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        private static readonly string[] FileKinds = { "Layout", "Raw", "Drawable", "Mipmap" };

        private IEnumerable<(string Kind, FieldInfo Field)> ResourceFields() =>
            AppAssembly.GetTypes().Where(x => x.DeclaringType?.Name == "Resource" && x.DeclaringType.Assembly == AppAssembly)
                .SelectMany(kind => kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(x => x.FieldType == typeof(int)).Select(field => (kind.Name, field)));

        public string ResourceName(int id, string kind) => ResourceFields().First(x => x.Kind == kind && (int)x.Field.GetValue(null) == id).Field.Name;

        public int ResourceId(string name, string type) =>
            ResourceFields().Where(x => x.Kind.Equals(type, StringComparison.OrdinalIgnoreCase) && x.Field.Name == name).Select(x => (int)x.Field.GetValue(null)).FirstOrDefault();

        public (string Folder, string Name) ResourceFile(int id)
        {
            // Only layout, raw, drawable and mipmap ids have files here; any other id makes First
            // throw.
            var (kind, field) = ResourceFields().First(x => FileKinds.Contains(x.Kind) && (int)x.Field.GetValue(null) == id);
            return (kind.ToLowerInvariant(), field.Name);
        }

        private T ReadData<T>(string fileName)
        {
            var path = Path.Combine(DataFolder, fileName);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
        }

        private void WriteData(string fileName, object value) => File.WriteAllText(Path.Combine(DataFolder, fileName), JsonConvert.SerializeObject(value));
    }

    /// <summary>
    /// The phone's timers. Tests may move the clock on with Advance, which fires what falls due.
    /// </summary>
    public class Clock
    {
        private readonly List<(TimeSpan Interval, Func<bool> Callback, TimeSpan Due)> _timers = new List<(TimeSpan, Func<bool>, TimeSpan)>();
        private readonly System.Diagnostics.Stopwatch _watch = System.Diagnostics.Stopwatch.StartNew();
        private readonly Timer _timer;
        private TimeSpan _offset;

        public Clock()
        {
            _timer = new Timer(_ => Tick(), null, 50, 50);
        }

        public TimeSpan Now => _watch.Elapsed + _offset;

        public void Schedule(TimeSpan interval, Func<bool> callback)
        {
            lock (_timers) _timers.Add((interval, callback, Now + interval));
        }

        public void Advance(TimeSpan time)
        {
            lock (_timers) _offset += time;
            Tick();
        }

        private void Tick()
        {
            List<(TimeSpan Interval, Func<bool> Callback, TimeSpan Due)> due;
            lock (_timers)
            {
                due = _timers.Where(x => x.Due <= Now).ToList();
                _timers.RemoveAll(x => due.Contains(x));
            }
            foreach (var timer in due)
                Phone.Current?.UiThread.Post(() =>
                {
                    if (timer.Callback()) Schedule(timer.Interval, timer.Callback);
                });
        }
    }
}
