// Part of the phone stand-in: Xamarin.Forms' Android platform, headless. Forms.Init installs the
// platform services (UI thread, timers, the animation ticker, the assemblies for
// DependencyService), the system resources and the store of Application.Properties, which is
// saved to a file in the app's data folder and read back at the next start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AndroidStandIn;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            if (IsInitialized) return;
            IsInitialized = true;
            Device.PlatformServices = new HeadlessPlatformServices();
            Device.SetIdiom(TargetIdiom.Phone);
            Device.SetFlowDirection(FlowDirection.LeftToRight);
            DependencyService.Register<ISystemResourcesProvider, HeadlessSystemResources>();
            DependencyService.Register<IDeserializer, PropertiesStore>();
            Ticker.SetDefault(new HeadlessTicker());
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        /// <summary>Makes the app current, shows its MainPage and runs its start.</summary>
        protected void LoadApplication(Application application) => Phone.Current.LoadApplication(this, application);
    }
}

namespace AndroidStandIn
{
    internal class HeadlessPlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !Phone.Current.UiThread.IsCurrent;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => Phone.Current.UiThread.Post(action);

        public Ticker CreateTicker() => new HeadlessTicker();

        /// <summary>Every assembly of the app, loaded as a phone loads them all at start.</summary>
        public Assembly[] GetAssemblies()
        {
            foreach (var file in Directory.GetFiles(Phone.Current.AppFolder, "*.dll"))
            {
                try { Assembly.Load(AssemblyName.GetAssemblyName(file)); }
                catch (Exception) { }
            }
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using var md5 = MD5.Create();
            return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(x => x.ToString("x2")));
        }

        public Color GetNamedColor(string name) => Color.Default;

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) =>
            size switch { NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22, NamedSize.Title => 24, NamedSize.Subtitle => 16, NamedSize.Caption => 12, NamedSize.Header => 96, _ => 14 };

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using var client = new HttpClient();
            return new MemoryStream(await client.GetByteArrayAsync(uri, cancellationToken));
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public void OpenUriAction(Uri uri) => Phone.Current.StartActivity(new global::Android.Content.Intent(global::Android.Content.Intent.ActionView, global::Android.Net.Uri.Parse(uri.ToString())));

        public void QuitApplication() => Phone.Current.FinishAll();

        /// <summary>Runs the callback on the UI thread after each interval while it returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback) => Phone.Current.Clock.Schedule(interval, callback);
    }

    /// <summary>Drives animations at 60 frames a second on the UI thread.</summary>
    internal class HeadlessTicker : Ticker
    {
        private Timer _timer;

        protected override void EnableTimer()
        {
            _timer ??= new Timer(_ => Phone.Current.UiThread.Post(() => SendSignals()), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    internal class HeadlessSystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>
    /// Keeps Application.Properties in a JSON file of the app's data folder, each value with its
    /// type, so objects such as a KeyValuePair come back as they were stored.
    /// </summary>
    internal class PropertiesStore : IDeserializer
    {
        private static readonly object FileLock = new object();

        private static string FilePath => Path.Combine(Phone.Current.DataFolder, "PropertyStore.json");

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> properties = new Dictionary<string, object>();
            if (File.Exists(FilePath))
                foreach (var stored in JsonConvert.DeserializeObject<Dictionary<string, string[]>>(File.ReadAllText(FilePath)))
                    properties[stored.Key] = JsonConvert.DeserializeObject(stored.Value[1], Type.GetType(stored.Value[0]));
            return Task.FromResult(properties);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            var stored = properties.Where(x => x.Value != null).ToDictionary(x => x.Key, x => new[] { x.Value.GetType().AssemblyQualifiedName, JsonConvert.SerializeObject(x.Value) });
            lock (FileLock) File.WriteAllText(FilePath, JsonConvert.SerializeObject(stored));
            return Task.CompletedTask;
        }
    }
}
