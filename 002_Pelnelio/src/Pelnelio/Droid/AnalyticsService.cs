/*
 * Android side of IAnalyticsService, registered with the Xamarin.Forms DependencyService. Errors
 * go to Firebase Crashlytics with the context pairs set as custom keys. Events go to Firebase
 * Analytics with the context pairs as string parameters. Both methods swallow every exception,
 * including one from a null context, so reporting never throws into the caller.
 */
[assembly: Xamarin.Forms.Dependency(typeof(Pelnelio.Droid.AnalyticsService))]

namespace Pelnelio.Droid
{
    using Android.OS;
    using Pelnelio.Services.Analytics;
    using Firebase.Analytics;
    using Firebase.Crashlytics;
    using Java.Lang;
    using Plugin.CurrentActivity;
    using System;
    using System.Collections.Generic;

    public class AnalyticsService : IAnalyticsService
    {
        public void TrackError(Exception ex, Dictionary<string, string> context)
        {
            try
            {
                foreach (var keyValuePair in context)
                {
                    // Custom keys are set before RecordException so this report carries them.
                    FirebaseCrashlytics.Instance.SetCustomKey(keyValuePair.Key, keyValuePair.Value);
                }

                FirebaseCrashlytics.Instance.RecordException(Throwable.FromException(ex));
                // Asks Crashlytics to upload queued reports now instead of waiting for the next
                // launch.
                FirebaseCrashlytics.Instance.SendUnsentReports();
            }
            catch
            {
            }
        }

        public void TrackEvent(string eventName, Dictionary<string, string> context)
        {
            try
            {
                var bundle = new Bundle();

                foreach (var keyValuePair in context)
                {
                    bundle.PutString(keyValuePair.Key, keyValuePair.Value);
                }

                // Uses the application context from CrossCurrentActivity, which must already be
                // initialised.
                FirebaseAnalytics.GetInstance(CrossCurrentActivity.Current.AppContext).LogEvent(eventName, bundle);
            }
            catch
            {
            }
        }
    }
}
