/*
 * Android camera permission service, registered with the Forms DependencyService. It checks and
 * requests the camera permission with its own request code and listens for the answer on
 * MainActivity's RequestPermissionsResult event. On a grant it raises PermissionAcquired; on a
 * denial it shows a dialog whose OK button asks again. Because the MainActivity instance can be
 * recreated, the handler is moved onto each MainActivity that is created, started or resumed, and
 * removing before adding keeps one subscription per instance.
 */
[assembly: Xamarin.Forms.Dependency(typeof(Pelnelio.Droid.CameraService))]

namespace Pelnelio.Droid
{
    using Android.Content;
    using Android.Content.PM;
    using Pelnelio;
    using Plugin.CurrentActivity;
    using System;
    using System.Linq;

    public class CameraService : Pelnelio.Services.ICameraService
    {
        /// <summary>
        /// Separates camera answers from other permission requests reported on the same event.
        /// </summary>
        private const int RequestCaptureId = 3;

        private readonly string[] PermissionsCapture = { Android.Manifest.Permission.Camera };

        public CameraService()
        {
            // The constructor casts the current activity, so it must be a MainActivity when the
            // service is first resolved.
            CrossCurrentActivity.Current.ActivityStateChanged += this.Current_ActivityStateChanged;

            ((MainActivity)CrossCurrentActivity.Current.Activity).RequestPermissionsResult -= this.CameraService_RequestPermissionsResult;
            ((MainActivity)CrossCurrentActivity.Current.Activity).RequestPermissionsResult += this.CameraService_RequestPermissionsResult;
        }

        /// <summary>
        /// Below API 23 permissions are granted at install, so the check is true there.
        /// </summary>
        public bool HasCapturePermission => Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.M || CrossCurrentActivity.Current.Activity.CheckSelfPermission(Android.Manifest.Permission.Camera) == Android.Content.PM.Permission.Granted;

        public event EventHandler PermissionAcquired;

        private void Current_ActivityStateChanged(object sender, Plugin.CurrentActivity.ActivityEventArgs e)
        {
            if (e.Event == Plugin.CurrentActivity.ActivityEvent.Created || e.Event == Plugin.CurrentActivity.ActivityEvent.Resumed || e.Event == Plugin.CurrentActivity.ActivityEvent.Started)
            {
                if (e.Activity is MainActivity mainActivity)
                {
                    mainActivity.RequestPermissionsResult -= this.CameraService_RequestPermissionsResult;
                    mainActivity.RequestPermissionsResult += this.CameraService_RequestPermissionsResult;
                }
            }
        }

        private void CameraService_RequestPermissionsResult(object sender, MainActivity.OnRequestPermissionsResultEventArgs e)
        {
            if (e.RequestCode == RequestCaptureId)
            {
                // An empty result array, as from an interrupted request, counts as a denial and
                // shows the dialog.
                if (e.GrantResults.Any() && e.GrantResults.All(x => x == Android.Content.PM.Permission.Granted))
                {
                    this.PermissionAcquired?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(CrossCurrentActivity.Current.Activity);
                    builder.SetTitle(Resource.String.permissions_permission_required_title);
                    builder.SetMessage(Resource.String.permissions_capture_permission_required_message);
                    builder.SetPositiveButton(global::Android.Resource.String.Ok, (s, ev) =>
                    {
                        ((Android.App.AlertDialog)s).Hide();
                        // Asks again from the OK button; Cancel only closes the dialog and raises
                        // nothing.
                        this.RequestCapturePermission();
                    });
                    builder.SetNegativeButton(global::Android.Resource.String.Cancel, (s, ev) =>
                    {
                        ((Android.App.AlertDialog)s).Hide();
                    });
                    builder.Show();
                }
            }
        }

        public void RequestCapturePermission()
        {
            // Does nothing when the permission is already held or the API is below 23; then no
            // result arrives and PermissionAcquired is not raised.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M && CrossCurrentActivity.Current.Activity.CheckSelfPermission(Android.Manifest.Permission.Camera) != Android.Content.PM.Permission.Granted)
            {
                CrossCurrentActivity.Current.Activity.RequestPermissions(PermissionsCapture, RequestCaptureId);
            }
        }
    }
}
