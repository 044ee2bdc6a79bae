/*
 * Android implementation of IAppCoreService, registered with the Forms DependencyService. The
 * constructor reads the installed package info once from the current activity, so
 * CrossCurrentActivity must hold an activity when the service is first resolved. The stored
 * version code is compared with server-supplied thresholds to grade the install. The service can
 * also close the app and open the Play Store page for a review, first through the store app's
 * scheme and then through the web address.
 */
[assembly: Xamarin.Forms.Dependency(typeof(Pelnelio.Droid.AppCoreService))]

namespace Pelnelio.Droid
{
    using Android.Content;
    using AndroidX.Core.Content.PM;
    using Pelnelio.Models;
    using Pelnelio.Services;
    using Pelnelio.Services.Analytics;
    using Plugin.CurrentActivity;
    using System;
    using System.Collections.Generic;

    public class AppCoreService : IAppCoreService
    {
        /// <summary>
        /// Read once in the constructor; the installed version cannot change while the process
        /// runs.
        /// </summary>
        private readonly Android.Content.PM.PackageInfo _appInfo;

        public AppCoreService()
        {
            _appInfo = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.PackageManager.GetPackageInfo(Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.PackageName, 0);
        }

        /// <summary>
        /// Example: Android 42 and MinAndroid 38; installed 42 or more gives UpToDate, 38 to 41
        /// gives PartiallyUpToDate, 37 or less gives NotUpToDate.
        /// </summary>
        public UpToDateLevel CheckUpToDate(AppVersions appVersions)
        {
            if (appVersions == null)
            {
                // No version data counts as up to date, so the app is never blocked when the
                // thresholds are missing.
                return UpToDateLevel.UpToDate;
            }

            var versionNumber = GetVersionNumber();

            // A version of -1 is treated as unknown and also counts as up to date.
            if (versionNumber == -1)
            {
                return UpToDateLevel.UpToDate;
            }

            if (versionNumber >= appVersions.Android)
            {
                return UpToDateLevel.UpToDate;
            }

            if (versionNumber >= appVersions.MinAndroid)
            {
                return UpToDateLevel.PartiallyUpToDate;
            }

            return UpToDateLevel.NotUpToDate;
        }

        public void CloseApp()
        {
            // FinishAffinity finishes this activity and every activity below it in the task with
            // the same affinity.
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.FinishAffinity();
        }

        public long GetVersionNumber()
        {
            // PackageInfoCompat returns the long version code on every API level, combining the
            // major part where the platform has one.
            return PackageInfoCompat.GetLongVersionCode(_appInfo);
        }

        public void RequestAppReview()
        {
            OpenStoreReviewPage(Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.PackageName);
        }

        /// <summary>
        /// Tries the market scheme handled by the store app first; if starting it throws, the
        /// failure is logged and the web address is tried instead.
        /// </summary>
        private void OpenStoreReviewPage(string appId)
        {
            var url = "market://details?id=" + appId;

            try
            {
                var rateIntent = this.GetRateIntent(url);

                Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.StartActivity(rateIntent);
                // Returning here keeps the web fallback from opening a second page after success.
                return;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string> { { "Action", nameof(OpenStoreReviewPage) }, { nameof(App.AuthenticatedUser), App.AuthenticatedUser?.Identity } });
            }

            url = "https://play.google.com/store/apps/details?id=" + appId;

            try
            {
                var rateIntent = this.GetRateIntent(url);

                Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.StartActivity(rateIntent);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string> { { "Action", nameof(OpenStoreReviewPage) }, { nameof(App.AuthenticatedUser), App.AuthenticatedUser?.Identity } });
            }
        }

        private Android.Content.Intent GetRateIntent(string url)
        {
            var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url));

            // NoHistory keeps the store page out of the back stack, and MultipleTask with the
            // document flag below opens it as a separate task.
            intent.AddFlags(ActivityFlags.NoHistory | ActivityFlags.MultipleTask);

            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop)
            {
                intent.AddFlags(ActivityFlags.NewDocument);
            }
            else
            {
                #pragma warning disable CS0618 // Type or member is obsolete

                intent.AddFlags(ActivityFlags.ClearWhenTaskReset);

                #pragma warning restore CS0618 // Type or member is obsolete
            }

            // Added to the flags above, which SetFlags would replace.
            intent.AddFlags(ActivityFlags.ClearTop);
            intent.AddFlags(ActivityFlags.NewTask);

            return intent;
        }
    }
}
