/*
 * Wraps the server's core controller: it fetches the latest app versions, keeps the user's
 * app-review choice in App.UserRatedApp, and sends support messages. A support message is built
 * from the given or signed-in user's fields. Device and app-version details are appended to the
 * text when they can be read. Every value is URL-escaped and sent as a query parameter of a GET
 * request, and the result comes back wrapped in MethodResult.
 */
using Pelnelio.API;
using Pelnelio.Models;
using Pelnelio.Services.Analytics;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Pelnelio.Services.Core
{
    public class CoreService : ServiceBase<CoreService>
    {
        /// <summary>
        /// Shared prefix; each URL below appends an action name and any placeholders, which the
        /// methods fill with string.Format.
        /// </summary>
        private static readonly string CoreController = "Core/CoreController.php?ActionName=";
        private static readonly string GetLastAppVersionsUrl = CoreController + "getLastAppVersions";
        /// <summary>
        /// Placeholders {0} to {5} are subject, message, email, first name and the two last names,
        /// and the string.Format call below must pass them in that order.
        /// </summary>
        private static readonly string SendSupportMessageUrl = CoreController + "sendSupportMessage&subject={0}&message={1}&userEmail={2}&userFirstName={3}&userLastName1={4}&userLastName2={5}";

        public async Task<MethodResult<AppVersions>> GetLastAppVersionsAsync()
        {
            return await ApiClient.Instance.GetAsync<AppVersions>(GetLastAppVersionsUrl, false);
        }

        public Task<MethodResult<AppReviewChoice>> GetCurrentUserAppReviewChoiceAsync()
        {
            // No network call: it wraps the stored value, which stays null until
            // SetAppReviewChoice has run once.
            return Task.FromResult(new MethodResult<AppReviewChoice>(App.UserRatedApp));
        }

        public void SetAppReviewChoice(AppReviewChoice.ReviewChoice choice)
        {
            // Reusing the stored record keeps ProposalCount growing across calls, so three calls
            // raise it by three, while Choice and Date always hold the latest call's values.
            AppReviewChoice review = App.UserRatedApp ?? new AppReviewChoice();
            review.Choice = choice;
            review.Date = DateTime.Now;
            review.ProposalCount++;
            // Writing back is needed so a freshly created record is stored too.
            App.UserRatedApp = review;
        }

        public async Task<MethodResult<bool>> SentSupportMessageAsync(string subject, string message, string userEmail, string userFirstName, string userLastName1, string userLastName2)
        {
            try
            {
                // The version lookup and device details sit in the try so a failure only loses the
                // appended details; the message is still sent as given.
                IAppCoreService client = DependencyService.Get<IAppCoreService>();

                long appVersion = client.GetVersionNumber();
                // With app version 42 on Android, "Hello" becomes "Hello (Android <os version>,
                // Pelnelio V.42, Device: <maker> <model>, Idiom: Phone)".
                message = $"{message} ({DeviceInfo.Platform} {DeviceInfo.VersionString}, Pelnelio V.{appVersion}, Device: {DeviceInfo.Manufacturer} {DeviceInfo.Model}, Idiom: {DeviceInfo.Idiom})";
            }
            catch (Exception ex)
            {
                // Identity uses ?. so with no signed-in user the dictionary value is null.
                Crashes.TrackError(ex, new Dictionary<string, string> { { "AuthenticatedUser", App.AuthenticatedUser?.Identity }, { "Action", "SentSupportMessageAsync" } });
            }

            // Each value is escaped, so an ampersand, hash or percent sign stays part of its text.
            string sendSupportMessageUrl = string.Format(SendSupportMessageUrl, HttpUtility.UrlEncode(subject), HttpUtility.UrlEncode(message), HttpUtility.UrlEncode(userEmail), HttpUtility.UrlEncode(userFirstName), HttpUtility.UrlEncode(userLastName1), HttpUtility.UrlEncode(userLastName2));
            return await ApiClient.Instance.GetAsync<bool>(sendSupportMessageUrl, false);
        }

        public Task<MethodResult<bool>> SentSupportMessageForCurrentUserAsync(string subject, string message)
        {
            // With no authenticated user all four values are null; UrlEncode returns null for them
            // and string.Format renders them empty, so those query parameters go out blank.
            string email = App.AuthenticatedUser?.User.Email;
            string firstName = App.AuthenticatedUser?.User.Nombre;
            string lastName1 = App.AuthenticatedUser?.User.ApellidoPaterno;
            string lastName2 = App.AuthenticatedUser?.User.ApellidoMaterno;
            return SentSupportMessageAsync(subject, message, email, firstName, lastName1, lastName2);

        }
    }
}
