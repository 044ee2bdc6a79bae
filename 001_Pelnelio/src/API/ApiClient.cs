/*
 * Provides one shared HttpClient for the web API and turns each call's outcome into a MethodResult
 * instead of an exception. The base address is read once, on first use of Instance, and every
 * request passes through AuthorizationHandler, which adds the signed-in user's token. The public
 * Get and Post methods hand a send delegate to SendAsync. SendAsync checks the response with
 * CheckResponseMessageAsync and reads the JSON body with DeserializeResponse only when the
 * response holds no error and a body is wanted. Network failures become status 0 with the
 * no-internet text.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Pelnelio.Models;
using Pelnelio.Languages;
using Xamarin.Forms;

namespace Pelnelio.API
{
    /// <summary>
    /// One HttpClient for the web API. Its base address comes from the setting PELNELIO_API_URL;
    /// the signed-in user's token goes on every request. Failures come back in
    /// MethodResult.Exception, never thrown.
    /// </summary>
    public class ApiClient
    {
        public const string ProductionBaseAddress = "https://www.medical-portal.example/";

        /// <summary>
        /// Lazy builds the client on first access, by default once even when several threads ask at
        /// the same time.
        /// </summary>
        private static readonly Lazy<ApiClient> _instance = new Lazy<ApiClient>(() => new ApiClient());

        public static ApiClient Instance => _instance.Value;

        public HttpClient Client { get; }

        private ApiClient()
        {
            // Read only here, so a later change to the variable has no effect on the running
            // instance.
            var baseAddress = Environment.GetEnvironmentVariable("PELNELIO_API_URL");
            if (string.IsNullOrEmpty(baseAddress)) baseAddress = ProductionBaseAddress;
            // Relative URLs resolve against the base by standard URI rules, which replace the last
            // path segment when the base lacks a trailing slash; appending it keeps every segment
            // of the base.
            if (!baseAddress.EndsWith("/")) baseAddress += "/";
            Client = new HttpClient(new AuthorizationHandler(new HttpClientHandler())) { BaseAddress = new Uri(baseAddress) };
        }

        public Task<MethodResult<T>> GetAsync<T>(string relativeUrl, bool isLoginOut) =>
            SendAsync<T>(() => Client.GetAsync(relativeUrl), isLoginOut);

        /// <summary>
        /// Returns only the error, or null on success; readBody false means the response body is
        /// never parsed.
        /// </summary>
        public async Task<MethodResultException> GetAsync(string relativeUrl, bool isLoginOut) =>
            (await SendAsync<object>(() => Client.GetAsync(relativeUrl), isLoginOut, false)).Exception;

        public Task<MethodResult<TResult>> PostAsync<TResult, TBody>(string relativeUrl, TBody body) =>
            SendAsync<TResult>(() => Client.PostAsync(relativeUrl, ToJsonContent(body)), false);

        /// <summary>
        /// Body-less counterpart of the generic PostAsync: the body is sent as JSON and only the
        /// error comes back.
        /// </summary>
        public async Task<MethodResultException> PostAsync<TBody>(string relativeUrl, TBody body) =>
            (await SendAsync<object>(() => Client.PostAsync(relativeUrl, ToJsonContent(body)), false, false)).Exception;

        /// <summary>
        /// Null when the response holds no error; else the status and the text to show.
        /// </summary>
        public static async Task<MethodResultException> CheckResponseMessageAsync(HttpResponseMessage responseMessage, bool onlyErrorStatuses, bool isLoginOut)
        {
            var message = await ErrorMessageHelper.GetMessageAsync(responseMessage, onlyErrorStatuses, isLoginOut);
            // The status code travels with the message so callers can tell server errors apart
            // from the status-0 network failures that SendAsync produces.
            return string.IsNullOrEmpty(message) ? null : new MethodResultException((int)responseMessage.StatusCode, message);
        }

        public async Task DeserializeResponse<T>(HttpResponseMessage responseMessage, MethodResult<T> target)
        {
            var content = await responseMessage.Content.ReadAsStringAsync();
            try
            {
                // The converter lets members typed UserEntityBase come back as DoctorEntity or
                // PacienteEntity.
                target.Result = JsonConvert.DeserializeObject<T>(content, new UserEntityBaseClassConverter());
            }
            catch (JsonException)
            {
                // A body that is not valid JSON for T leaves Result at its default value and
                // reports the unknown-error text with the response's status.
                target.Exception = new MethodResultException((int)responseMessage.StatusCode, ResValues.UnknownErrorMessage);
            }
        }

        public string ResolveRelativeUrl(string relative) => new Uri(Client.BaseAddress, relative).ToString();

        /// <summary>
        /// Downloads synchronously; null when the download fails.
        /// </summary>
        public byte[] DownloadData(Uri uri)
        {
            try
            {
                // Task.Run starts the download on the thread pool, so the blocked caller's
                // synchronization context is not needed to finish it.
                return Task.Run(() => Client.GetByteArrayAsync(uri)).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Uses 24-hour time and the invariant culture, so digits and separators never follow the
        /// device's culture; ChatService sends this text as a query value.
        /// </summary>
        public string FormatDateTime(DateTime dateTime) => dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        /// <summary>
        /// Matches only when the base address is the production default; the constructor's added
        /// slash keeps that constant unchanged.
        /// </summary>
        public bool IsProduction() => Client.BaseAddress.ToString() == ProductionBaseAddress;

        private async Task<MethodResult<T>> SendAsync<T>(Func<Task<HttpResponseMessage>> send, bool isLoginOut, bool readBody = true)
        {
            var result = new MethodResult<T>();
            try
            {
                var responseMessage = await send();
                // Passes false for onlyErrorStatuses; any non-empty message from the helper
                // becomes the result's Exception.
                result.Exception = await CheckResponseMessageAsync(responseMessage, false, isLoginOut);
                if (result.Exception is null && readBody)
                    await DeserializeResponse(responseMessage, result);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                result.Exception = new MethodResultException(0, ResValues.NoInternetAccess);
            }
            return result;
        }

        private static StringContent ToJsonContent<TBody>(TBody body) =>
            new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        /// <summary>
        /// Puts the signed-in user's token in the Authorization header of each request.
        /// </summary>
        private class AuthorizationHandler : DelegatingHandler
        {
            /// <summary>
            /// The inner HttpClientHandler does the actual transport; this handler only decorates
            /// the request.
            /// </summary>
            public AuthorizationHandler(HttpMessageHandler innerHandler) : base(innerHandler)
            {
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Application.Current is checked first so no user is read when no app is running;
                // with no token, the request goes out without the header.
                var token = Application.Current == null ? null : App.AuthenticatedUser?.Token;
                if (!string.IsNullOrEmpty(token))
                    request.Headers.TryAddWithoutValidation("Authorization", token);
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
