// Stand-in for Xamarin.Essentials on the phone stand-in, with the members Pelnelio calls: the
// network state and its changes, the device, version tracking and vibration.
using System;
using System.IO;
using AndroidStandIn;

namespace Xamarin.Essentials
{
    public enum NetworkAccess { Unknown = 0, None = 1, Local = 2, ConstrainedInternet = 3, Internet = 4 }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access)
        {
            NetworkAccess = access;
        }

        public NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        private static EventHandler<ConnectivityChangedEventArgs> _changed;

        /// <summary>
        /// Only Internet or None, from the phone's online flag, while Xamarin.Essentials can also
        /// report Unknown, Local or ConstrainedInternet.
        /// </summary>
        public static NetworkAccess NetworkAccess => Phone.Current.IsOnline ? NetworkAccess.Internet : NetworkAccess.None;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
        {
            add
            {
                if (_changed == null) Phone.Current.NetworkChanged += OnNetworkChanged;
                _changed += value;
            }
            remove
            {
                _changed -= value;
                if (_changed == null) Phone.Current.NetworkChanged -= OnNetworkChanged;
            }
        }

        private static void OnNetworkChanged() => _changed?.Invoke(null, new ConnectivityChangedEventArgs(NetworkAccess));
    }

    public readonly struct DevicePlatform
    {
        private readonly string _name;
        private DevicePlatform(string name) => _name = name;
        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public override string ToString() => _name;
    }

    public readonly struct DeviceIdiom
    {
        private readonly string _name;
        private DeviceIdiom(string name) => _name = name;
        public static DeviceIdiom Phone { get; } = new DeviceIdiom("Phone");
        public override string ToString() => _name;
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// Fixed values here, where Xamarin.Essentials reads them from the device.
        /// </summary>
        public static DevicePlatform Platform => DevicePlatform.Android;
        public static string VersionString => "13";
        public static string Manufacturer => "Stand-in";
        public static string Model => "Console phone";
        public static DeviceIdiom Idiom => DeviceIdiom.Phone;
    }

    public static class VersionTracking
    {
        /// <summary>True until the app has been started once on this phone.</summary>
        public static bool IsFirstLaunchEver { get; } = MarkLaunched();

        private static bool MarkLaunched()
        {
            var marker = Path.Combine(Phone.Current.DataFolder, "launched");
            var first = !File.Exists(marker);
            File.WriteAllText(marker, Phone.Current.PackageInfo.VersionName ?? "");
            return first;
        }
    }

    public static class Vibration
    {
        public static bool IsVibrating { get; private set; }

        /// <summary>
        /// Only logs the duration and sets IsVibrating, a flag Xamarin.Essentials' Vibration does
        /// not have.
        /// </summary>
        public static void Vibrate(double duration)
        {
            IsVibrating = true;
            Phone.Current.Log($"vibrating {duration} ms");
        }

        public static void Cancel() => IsVibrating = false;
    }

    public static class Platform
    {
        /// <summary>
        /// Empty here, where Xamarin.Essentials keeps the activity for later calls.
        /// </summary>
        public static void Init(global::Android.App.Activity activity, global::Android.OS.Bundle bundle)
        {
        }
    }
}
