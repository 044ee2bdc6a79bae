/*
 * Receives Firebase Cloud Messaging callbacks and turns each incoming message into either a direct
 * start of MainActivity or a local notification. New tokens go to UserService.Instance. Before
 * anything is shown, SendNotification reads optional data keys that name Forms page types and
 * compares them with the page now on screen, so a push can be dropped depending on where the user
 * is. Every data pair is copied into the intent as an extra. Any exception is reported through
 * Crashes.TrackError with the authenticated user's identity, and that message then produces
 * nothing.
 */
namespace FCMClient
{
    using Android.App;
    using Android.Content;
    using Android.Media;
    using Pelnelio;
    using Pelnelio.Services.Analytics;
    using Pelnelio.Services.Users;
    using Firebase.Messaging;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Exported, with the MESSAGING_EVENT filter, so the system can deliver FCM events to this
    /// service; DirectBootAware lets it run before the device is first unlocked.
    /// </summary>
    [Service(Exported = true, Enabled = true, DirectBootAware = true)]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        // Data keys read from the message; the PAGE_IS and PAGE_IS_NOT values are '|' separated
        // lists of page type names, and PAGE_CONDITION is "PageName|param".
        private const string PageIsNotMessageKey = "PAGE_IS_NOT";
        private const string StartMainActivityMessageKey = "START_ACTIVITY";
        private const string PageIsMessageKey = "PAGE_IS";
        private const string PageConditionMessageKey = "PAGE_CONDITION";

        // A new FCM token has been generated.
        public override void OnNewToken(string token)
        {
            base.OnNewToken(token);

            // Passes the token to UpdateFirebaseTokenAsync; its task is not awaited, so this
            // override returns straight away.
            UserService.Instance.UpdateFirebaseTokenAsync(token);
        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            base.OnMessageReceived(message);

            // Every received message goes through SendNotification, which may drop it.
            this.SendNotification(message);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        private void SendNotification(RemoteMessage message)
        {
            try
            {
                if (message.Data.ContainsKey(PageConditionMessageKey))
                {
                    // Example: "ChatPage|42" gives pageName "ChatPage" and paramName "42"; with no
                    // '|' the parameter is null.
                    var pageCondition = message.Data[PageConditionMessageKey].Split('|');

                    var pageName = pageCondition[0];
                    var paramName = pageCondition.Length > 1 ? pageCondition[1] : null;

                    var currentPage = Pelnelio.App.GetCurrentPage();

                    // When there is no current page, the right side is null, so the comparison
                    // fails and the condition is skipped.
                    if (pageName == currentPage?.GetType().Name)
                    {
                        // Calls the page's public CustomPushCondition by reflection with the
                        // parameter; a false, null or non-bool result drops the push, and a page
                        // without the method lets it through.
                        if (currentPage?.GetType().GetMethod("CustomPushCondition") is var method && method != null && !(method.Invoke(currentPage, new[] { paramName }) as bool?).GetValueOrDefault())
                        {
                            return;
                        }
                    }
                }

                // PAGE_IS whitelists pages: with "HomePage|ChatPage" and ProfilePage on screen the
                // push is dropped.
                if (message.Data.ContainsKey(PageIsMessageKey) && !message.Data[PageIsMessageKey].Split('|').Contains(Pelnelio.App.GetCurrentPageType().Name))
                {
                    return;
                }

                // PAGE_IS_NOT blacklists pages: the push is dropped when the current page is
                // listed.
                if (message.Data.ContainsKey(PageIsNotMessageKey) && message.Data[PageIsNotMessageKey].Split('|').Contains(Pelnelio.App.GetCurrentPageType().Name))
                {
                    return;
                }

                var intent = new Intent(this, typeof(Pelnelio.Droid.MainActivity));
                // ClearTop brings an existing MainActivity to the front and removes the activities
                // above it instead of stacking another copy.
                intent.AddFlags(ActivityFlags.ClearTop);
                foreach (var key in message.Data.Keys)
                {
                    intent.PutExtra(key, message.Data[key]);
                }

                // Only the key's presence matters, not its value; the activity is opened at once
                // and no notification is built.
                if (message.Data.ContainsKey(StartMainActivityMessageKey))
                {
                    // NewTask is added because the start comes from a service, not from an
                    // activity.
                    intent.AddFlags(ActivityFlags.NewTask);
                    this.StartActivity(intent);
                }
                else
                {
                    // Request code 0 and OneShot mean the pending intent can be used once only;
                    // UpdateCurrent puts this push's extras in it, as its notification replaces the last.
                    var pendingIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.OneShot | PendingIntentFlags.UpdateCurrent);

                    var notification = message.GetNotification();
                    // The notification payload wins; each field falls back to a data key of the
                    // same meaning, and a missing key yields a default pair whose Value is null.
                    var id = notification?.ChannelId ?? message.Data.FirstOrDefault(x => x.Key == "android_channel_id").Value?.ToString();
                    var title = notification?.Title ?? message.Data.FirstOrDefault(x => x.Key == "title").Value?.ToString();
                    var body = notification?.Body ?? message.Data.FirstOrDefault(x => x.Key == "body").Value?.ToString();
                    var sound = notification?.Sound ?? message.Data.FirstOrDefault(x => x.Key == "sound").Value?.ToString();

                    // Falls back to the "miscellaneous" channel when neither payload nor data
                    // names one.
                    using (var notificationBuilder = new AndroidX.Core.App.NotificationCompat.Builder(this, id ?? "miscellaneous"))
                    {
                        // The sound value "videollamada" selects the bundled raw resource; any
                        // other value or none uses the default notification ringtone.
                        var defaultSoundUri = sound == "videollamada" ? Android.Net.Uri.Parse("android.resource://" + ApplicationContext.PackageName + "/" + Pelnelio.Droid.Resource.Raw.videollamada) : RingtoneManager.GetDefaultUri(RingtoneType.Notification);

                        notificationBuilder.SetSmallIcon(Pelnelio.Droid.Resource.Mipmap.ic_notification)
                            .SetContentTitle(title)
                            .SetSound(defaultSoundUri)
                            .SetContentText(body)
                            .SetContentIntent(pendingIntent);

                        // Uses notification id 0 for every push.
                        AndroidX.Core.App.NotificationManagerCompat.From(this).Notify(0, notificationBuilder.Build());
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the page reflection or the Android calls end up here.
                Crashes.TrackError(ex, new Dictionary<string, string> { { nameof(App.AuthenticatedUser), App.AuthenticatedUser?.Identity } });
            }
        }
    }
}
