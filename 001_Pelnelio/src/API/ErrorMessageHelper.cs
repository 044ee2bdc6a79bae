/*
 * Turns an HTTP response into a localized message for the user. A successful response gives an
 * empty string when onlyErrorStatuses is set, and its body is not read. Otherwise the body is read
 * as text. A "SESSION_EXPIRED" marker may show a toast and log the user out. The body is then
 * matched against the KnownMessages table. If nothing matches, the message is chosen from the
 * status code. Every path returns a non-null string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Pelnelio.Views;
using Pelnelio.Languages;
using Xamarin.Forms;

namespace Pelnelio.API
{
    public static class ErrorMessageHelper
    {
        /// <summary>
        /// Ordered table of matchers, each returning a localized message or null. The lookup takes
        /// the first non-blank result, so order matters where one code contains another. For
        /// example, a body containing "TAKE_A_APPOINTMENT_FOR_MORE_MESSAGES_TO_DOCTORS" also
        /// contains "TAKE_A_APPOINTMENT_FOR_MORE_MESSAGES", so the longer code must come first; the
        /// same holds for "BAD_EMAIL_TYPE" before "BAD_EMAIL" and "ERROR_EXIST_REGISTERS" before
        /// "ERROR_EXIST_REGISTER". Matching uses string.Contains, which is ordinal and
        /// case-sensitive.
        /// </summary>
        private static readonly List<Func<HttpResponseMessage, string, string>> KnownMessages =
            new List<Func<HttpResponseMessage, string, string>>
            {
                (m, res) => res.Contains("UNKNOWN_CREDENTIALS") ? ResValues.Error_UNKNOWN_CREDENTIALS : null,
                (m, res) => res.Contains("EMAIL_ALREADY_TAKEN") ? ResValues.Error_EMAIL_ALREADY_EXISTS : null,
                (m, res) => res.Contains("ACCOUNT_ALREADY_EXISTS") ? ResValues.Error_ACCOUNT_ALREADY_EXISTS : null,
                (m, res) => res.Contains("BAD_PASSWORD") ? ResValues.Error_BAD_PASSWORD : null,
                (m, res) => res.Contains("BAD_TOKEN_VALIDATION_TYPE") ? ResValues.Error_BAD_TOKEN_VALIDATION_TYPE : null,
                (m, res) => res.Contains("EMAIL_NOT_SEND") ? ResValues.Error_EMAIL_NOT_SEND : null,
                (m, res) => res.Contains("BAD_EMAIL_TYPE") ? ResValues.Error_BAD_EMAIL_TYPE : null,
                (m, res) => res.Contains("TAKE_A_APPOINTMENT_FOR_MORE_MESSAGES_TO_DOCTORS") ? ResValues.Error_TAKE_A_APPOINTMENT_FOR_MORE_MESSAGES_TO_DOCTORS : null,
                (m, res) => res.Contains("TAKE_A_APPOINTMENT_FOR_MORE_MESSAGES") ? ResValues.Error_TAKE_A_APPOINTMENT_FOR_MORE_MESSAGES : null,
                (m, res) => res.Contains("MAX_PHOTO_UPLOAD") ? ResValues.Error_MAX_PHOTO_UPLOAD : null,
                (m, res) => res.Contains("LOCKED_ACCOUNT") ? ResValues.Error_LOCKED_ACCOUNT : null,
                (m, res) => res.Contains("PAYMENT_REQUIRED") ? ResValues.Error_PAYMENT_REQUIRED : null,
                (m, res) => res.Contains("APPOINTMENT_CONFLICT") ? ResValues.Error_APPOINTMENT_CONFLICT : null,
                (m, res) => res.Contains("DOCTOR_MAX_APPOINTMENTS_REACHED") ? ResValues.Error_DOCTOR_MAX_APPOINTMENTS_REACHED : null,
                (m, res) => res.Contains("WRONG_EMAIL") ? ResValues.Error_WRONG_EMAIL : null,
                (m, res) => res.Contains("BAD_EMAIL") ? ResValues.Error_BAD_EMAIL : null,
                (m, res) => res.Contains("EXIST_EMAIL_PAYPAL") ? ResValues.Error_EXIST_EMAIL_PAYPAL : null,
                (m, res) => res.Contains("FRONT_IMAGE_MUST_BE_DELETED") ? ResValues.Error_FRONT_IMAGE_MUST_BE_DELETED : null,
                (m, res) => res.Contains("BACK_IMAGE_MUST_BE_DELETED") ? ResValues.Error_BACK_IMAGE_MUST_BE_DELETED : null,
                (m, res) => res.Contains("MAX_DOCUMENT_FILE_SIZE") ? ResValues.Error_MAX_DOCUMENT_FILE_SIZE : null,
                (m, res) => res.Contains("DOCUMENT_FILE_EXTENSION_NOT_ALLOWED") ? ResValues.Error_DOCUMENT_FILE_EXTENSION_NOT_ALLOWED : null,
                (m, res) => res.Contains("ACCESS_DENIED") ? ResValues.Error_ACCESS_DENIED : null,
                (m, res) => res.Contains("CANNOT_DELETE_APPROVED_DOCUMENTS") ? ResValues.Error_CANNOT_DELETE_APPROVED_DOCUMENTS : null,
                (m, res) => res.Contains("CANNOT_PAY_NOW") ? ResValues.Error_CANNOT_PAY_NOW : null,
                (m, res) => res.Contains("CANNOT_CHANGE_LOCATION") ? ResValues.Error_CANNOT_CHANGE_LOCATION : null,
                (m, res) => res.Contains("PENDING_PAYMENT") ? ResValues.Error_PENDING_PAYMENT : null,
                (m, res) => res.Contains("APPOINTMENTS_PENDING") ? ResValues.Error_APPOINTMENTS_PENDING : null,
                (m, res) => res.Contains("ERROR_EXIST_REGISTERS") ? ResValues.Error_EXIST_REGISTERS : null,
                (m, res) => res.Contains("ERROR_EXIST_REGISTER") ? ResValues.Error_EXIST_REGISTER : null,
                (m, res) => res.Contains("ERROR_DOCTOR_NOT_AVAILABLE") ? ResValues.Error_DOCTOR_NOT_AVAILABLE : null,
            };

        public static async Task<string> GetMessageAsync(HttpResponseMessage responseMessage, bool onlyErrorStatuses,
            bool isLoginOut)
        {
            // Returns before the body is read, so the content stream stays unread for the caller
            // in this case.
            if (onlyErrorStatuses && responseMessage.IsSuccessStatusCode)
                return string.Empty;
            // The body is read before the status check, so a known code in a success response is
            // still returned when onlyErrorStatuses is false.
            var responseContent = await responseMessage.Content.ReadAsStringAsync();
            if (!string.IsNullOrWhiteSpace(responseContent))
            {
                if(responseContent.Contains("SESSION_EXPIRED")) {
                    // When isLoginOut is true, this branch is skipped and the body goes through
                    // the ordinary table lookup below.
                    if (!isLoginOut)
                    {
                        // The toast and the logout both happen before the message is returned to
                        // the caller.
                        DependencyService.Get<IToast>().Show(ResValues.Error_SESSION_EXPIRED);
                        await LoginPage.LogoutAsync();
                        return ResValues.Error_SESSION_EXPIRED;
                    }
                }

                // Select is lazy, so FirstOrDefault stops at the first matcher that yields a
                // non-blank message and later matchers are not run; with no match the result is
                // null.
                var foundMessage = KnownMessages.Select(x => x(responseMessage, responseContent))
                    .FirstOrDefault(x=> !string.IsNullOrWhiteSpace(x));
                if (!string.IsNullOrWhiteSpace(foundMessage))
                {
                    return foundMessage;
                }
            }
            // Fallback for a blank body or no known code. For example, a 404 gives Error_NotFound,
            // a 500 with body "{}" gives UnknownErrorMessage, and a 200 with no known code gives
            // an empty string.
            switch (responseMessage.StatusCode)
            {
                case HttpStatusCode.NotFound:
                    return ResValues.Error_NotFound;
                default:
                    return responseMessage.IsSuccessStatusCode ? string.Empty : ResValues.UnknownErrorMessage;
            }
        }
    }
}
