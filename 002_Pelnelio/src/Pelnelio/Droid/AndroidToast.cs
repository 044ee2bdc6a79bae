/*
 * Shows a long Android toast on the current activity, registered as the IToast dependency.
 */
[assembly: Xamarin.Forms.Dependency(typeof(Pelnelio.Droid.AndroidToast))]

namespace Pelnelio.Droid
{
    using Android.Widget;
    using Plugin.CurrentActivity;

    public class AndroidToast : IToast
    {
        public void Show(string message)
        {
            // Toasts must be created on the UI thread, and callers may be on any thread.
            CrossCurrentActivity.Current.Activity.RunOnUiThread(() =>
            {
                Toast.MakeText(CrossCurrentActivity.Current.Activity, message, ToastLength.Long).Show();
            });
        }
    }
}
