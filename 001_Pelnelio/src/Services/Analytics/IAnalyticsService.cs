/*
 * Records exceptions and named events, each with a context dictionary of string keys and values.
 */
using System;
using System.Collections.Generic;

namespace Pelnelio.Services.Analytics
{
    public interface IAnalyticsService
    {
        void TrackError(Exception ex, Dictionary<string, string> context);

        void TrackEvent(string eventName, Dictionary<string, string> context);
    }
}
