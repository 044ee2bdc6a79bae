using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Pelnelio.Services.Analytics
{
    /// <summary>
    /// Hands errors on to the platform's IAnalyticsService.
    /// </summary>
    public static class Crashes
    {
        public static void TrackError(Exception ex, Dictionary<string, string> properties)
        {
            DependencyService.Get<IAnalyticsService>()?.TrackError(ex, properties);
        }
    }

    /// <summary>
    /// Hands events on to the platform's IAnalyticsService.
    /// </summary>
    public static class Analytics
    {
        public static void TrackEvent(string eventName, Dictionary<string, string> properties)
        {
            DependencyService.Get<IAnalyticsService>()?.TrackEvent(eventName, properties);
        }
    }
}
