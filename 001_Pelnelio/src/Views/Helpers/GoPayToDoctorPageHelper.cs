/*
 * Opens a doctor payment page in a web view and reports the outcome through the caller's
 * callbacks. The Navigating and Closing handlers share the closePaymentPageConfirmed flag. Moving
 * within the payment site to a page other than the start or test URL sets the flag. Closing before
 * that is blocked and the user is asked to confirm, and a yes runs the cancel callback on the main
 * thread.
 */
using System;
using System.Threading.Tasks;
using Pelnelio.API;
using Pelnelio.Data.Doctor;
using Pelnelio.Models;
using Pelnelio.Services;
using Pelnelio.Services.Appointment;
using Xamarin.Essentials;
using Xamarin.Forms;
using Pelnelio.Languages;

namespace Pelnelio.Views.Helpers
{
    public static class GoPayToDoctorPageHelper
    {
        public static async Task GoToPaymentPageAsync(this ContentPage page, DoctorEntity doctor, PaymentType paymentType, string paymentPageTitle, string cancelPaymentWarningMessage, Action onPaymentCompleted, Action onPaymentCancelled)
        {
            // The URL is built from the doctor id, the signed-in user's id and the payment type,
            // and it is compared verbatim below, so loading this exact URL never sets the flag.
            var paymentUrl = AppointmentService.Instance.GetPaymentUrl(doctor.Id, App.AuthenticatedUser.UserId, paymentType);
            var testUrl = ApiClient.Instance.ResolveRelativeUrl("test.php");

            var paymentPage = new DefaultWebViewPage(paymentUrl, paymentPageTitle, true, false, null, null);
            var closePaymentPageConfirmed = false;
            NavigationPage.SetHasBackButton(paymentPage, false);
            paymentPage.WebView.Navigating += (sender, e) =>
            {
                // Only absolute URLs on the payment site host count. A redirect to a result page
                // on a subdomain sets the flag; a redirect to any other host leaves closing
                // guarded.
                if (Uri.TryCreate(e.Url, UriKind.Absolute, out var navigatingUri) && IsPaymentSiteHost(navigatingUri.Host) && e.Url != paymentUrl && e.Url != testUrl)
                {
                    closePaymentPageConfirmed = true;
                    // Completion is reported only when the URL carries the Pago=Pago-Completado
                    // marker. Other qualifying pages just allow closing, with no callback.
                    if (e.Url.Contains("Pago=Pago-Completado")) onPaymentCompleted();
                }
            };
            paymentPage.Closing += (sender, e) =>
            {
                if (!closePaymentPageConfirmed)
                {
                    // Cancelling keeps the page open while the alert is shown, because the user's
                    // answer only arrives later in the continuation.
                    e.Cancel = true;
                    page.DisplayAlert(ResValues.ConfirmClosePaymentPageTitle, cancelPaymentWarningMessage, ResValues.ConfirmYes, ResValues.ConfirmNo).ContinueWith(result =>
                    {
                        if (result.Result)
                        {
                            closePaymentPageConfirmed = true;
                            // The continuation may run off the UI thread, so the cancel callback
                            // is marshalled back to it.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                onPaymentCancelled?.Invoke();
                            });
                        }
                    });
                }
            };

            await page.Navigation.PushAsync(paymentPage);
        }

        /// <summary>
        /// Matches the domain itself or any subdomain, ignoring case. The leading dot means a host
        /// that only ends in the same letters without a dot boundary does not match.
        /// </summary>
        private static bool IsPaymentSiteHost(string host)
        {
            const string siteDomain = "medbooking.example";
            return string.Equals(host, siteDomain, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + siteDomain, StringComparison.OrdinalIgnoreCase);
        }
    }
}
