using System.IO;
using Pelnelio.Services;

[assembly: Xamarin.Forms.Dependency(typeof(Pelnelio.Droid.VideochatService))]

namespace Pelnelio.Droid
{
    /// <summary>
    /// Video calls: the camera permission as CameraService asks for it, and the ringtone.
    /// </summary>
    public class VideochatService : CameraService, IVideochatService
    {
        /// <summary>The call page needs a web view with camera access, from Android 5.</summary>
        public bool IsCompatible() => Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop;

        public Stream GetIncommingCallAudio() => Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.Resources.OpenRawResource(Resource.Raw.videollamada);

        /// <summary>Drops the call's notification once the call is over.</summary>
        public void VideocallFinished() => AndroidX.Core.App.NotificationManagerCompat.From(Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity).Cancel(0);
    }
}
