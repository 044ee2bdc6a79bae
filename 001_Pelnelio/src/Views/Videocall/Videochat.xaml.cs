/*
 * Hosts a video call in a web view: the page builds a call URL, adds both participants' ids to its
 * query string, and loads it once capture permission is granted. Both constructors record the
 * other user and whether the call came from the dialer, then ask the platform video chat service
 * for permission if it is missing; the PermissionAcquired handler resumes the same path. Outside
 * production a test page loads first, and the call URL only after that page's first navigation.
 * While a call is loaded, an App.OnStop handler ends it, and closing the page pops one or two
 * modals before ending it.
 */
using System;
using System.Web;
using Pelnelio.API;
using Pelnelio.Services;
using Pelnelio.Services.Chat;
using Pelnelio.Views.Menu;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.Languages;

namespace Pelnelio.Views.Videocall
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Videochat
    {
        private readonly int _otherUserId;
        private readonly string _callOtherUserUrl;
        private readonly bool _fromDialer;
        /// <summary>
        /// Holds the built URL until GoToVideoCallPage loads and clears it; while it is non-empty,
        /// InitializeWebview returns early so a second trigger cannot rebuild or reload it.
        /// </summary>
        private string _callUrl;

        public const string CallerUserIdExtraName = "CallerUserId";
        public const string CallUrlExtraName = "CallUrl";
        public const string UserFullNameExtraName = "title";
        public const string UserImageUrlExtraName = "UserImageUrl";

        public Videochat(int otherUserId)
        {
            InitializeComponent();
            _otherUserId = otherUserId;
            _fromDialer = false;
            InitializePage();
        }

        private void InitializePage()
        {
            NavigationPage.SetHasBackButton(this, false);
            StartVideoChat();
        }

        private static void App_OnStop(object sender, EventArgs e)
        {
            // Stopping the app while the dialer is the current page leaves the call running.
            if (App.GetCurrentPageType() != typeof(Dialer)) FinishVideocall();
        }

        public Videochat(string callOtherUserUrl, int callerUserId)
        {
            InitializeComponent();
            _otherUserId = callerUserId;
            _callOtherUserUrl = callOtherUserUrl;
            _fromDialer = true;
            InitializePage();
        }

        private void StartVideoChat()
        {
            var videochatService = DependencyService.Get<IVideochatService>();
            if (!videochatService.HasCapturePermission)
            {
                videochatService.PermissionAcquired += VideochatService_PermissionAcquired;
                videochatService.RequestCapturePermission();
            }
            else
                InitializeWebview();
        }

        private void InitializeWebview()
        {
            if (!string.IsNullOrEmpty(_callUrl)) return;

            // The first constructor supplies no URL, so the resolved "VideoLlamada" API path is
            // used; a dialer call uses the URL it was given.
            _callUrl = string.IsNullOrEmpty(_callOtherUserUrl)
                ? ApiClient.Instance.ResolveRelativeUrl("VideoLlamada")
                : _callOtherUserUrl;
            _callUrl = AppendUsersIds(_callUrl);
            SetChatWebViewUrl();
        }

        private string AppendUsersIds(string absoluteUrl)
        {
            var uriBuilder = new UriBuilder(absoluteUrl);
            var httpValueCollection = HttpUtility.ParseQueryString(uriBuilder.Query);
            // The key names differ by role. For a doctor with id 3 calling user 7, the query gains
            // IdPD=7 and IdDP=3. For a non-doctor, the other user's id goes under IDDP and the
            // user's own id under IDPD.
            if (App.AuthenticatedUser.User.IsDoctor())
            {
                var doctorId = App.AuthenticatedUser.User.Id;
                httpValueCollection["IdPD"] = _otherUserId.ToString();
                httpValueCollection["IdDP"] = doctorId.ToString();
            }
            else
            {
                httpValueCollection["IDDP"] = _otherUserId.ToString();
                httpValueCollection["IDPD"] = App.AuthenticatedUser.User.Id.ToString();
            }

            // The token is added only when the URL's scheme and server match the API's, so a
            // dialer URL on another host does not receive it.
            if (IsApiOrigin(uriBuilder.Uri))
                httpValueCollection["Authorization"] = App.AuthenticatedUser.Token;
            httpValueCollection["Type"] = "webview";
            uriBuilder.Query = httpValueCollection.ToString();

            return uriBuilder.ToString();
        }

        private static bool IsApiOrigin(Uri uri)
        {
            var apiUri = new Uri(ApiClient.Instance.ResolveRelativeUrl("VideoLlamada"));
            // Only scheme, host and port are compared, ignoring case, path and query.
            return Uri.Compare(uri, apiUri, UriComponents.SchemeAndServer,
                UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private void SetChatWebViewUrl()
        {
            // This can be reached from the PermissionAcquired event, so web view changes are
            // marshalled to the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (ApiClient.Instance.IsProduction())
                    GoToVideoCallPage();
                else
                {
                    // The handler is attached before Source is set, so the test page's first
                    // Navigated event triggers loading the call URL.
                    _chatWebView.Navigated += ChatWebView_Navigated;
                    _chatWebView.Source = ApiClient.Instance.ResolveRelativeUrl("test.php");
                }

                _chatWebView.WidthRequest = 1000;
                _chatWebView.HeightRequest = 1000;
            });
        }

        private void GoToVideoCallPage()
        {
            _chatWebView.Source = _callUrl;
            _callUrl = null;
            // Removing before adding keeps a single subscription if this runs more than once.
            App.OnStop -= App_OnStop;
            App.OnStop += App_OnStop;
        }

        private void ChatWebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            // Unsubscribing first stops the call page's own Navigated event from re-entering with
            // _callUrl already cleared.
            _chatWebView.Navigated -= ChatWebView_Navigated;
            GoToVideoCallPage();
        }

        private void VideochatService_PermissionAcquired(object sender, EventArgs e)
        {
            DependencyService.Get<IVideochatService>().PermissionAcquired -= VideochatService_PermissionAcquired;
            InitializeWebview();
        }

        protected override bool OnBackButtonPressed()
        {
            AskForPageClosing();
            // Returning true cancels the default back navigation; the page closes only after the
            // user confirms.
            return true;
        }

        private void AskForPageClosing()
        {
            DisplayAlert(
                    ResValues.CloseVideochatTitle,
                    ResValues.CloseVideochatMessage,
                    ResValues.ConfirmYes, ResValues.ConfirmNo)
                .ContinueWith(t =>
                {
                    // The continuation may run off the UI thread; CloseVideocallPage marshals its
                    // navigation back to it.
                    if (t.Result)
                    {
                        CloseVideocallPage();
                    }
                });
        }

        public void CloseVideocallPage()
        {
            // Detaches the permission handler in case the page closes before permission arrives.
            DependencyService.Get<IVideochatService>().PermissionAcquired -= VideochatService_PermissionAcquired;
            Device.InvokeOnMainThreadAsync(async () =>
            {
                await Application.Current.MainPage.Navigation.PopModalAsync();
                if (_fromDialer)
                {
                    // Dialer calls pop a second modal, then open the Videocall menu entry on the
                    // root page.
                    await Application.Current.MainPage.Navigation.PopModalAsync();
                    await App.RootPage.NavigateFromMenuAsync((int) MainMenuType.Videocall);
                }

                FinishVideocall();
            });
        }

        private static void FinishVideocall()
        {
            App.OnStop -= App_OnStop;
            // Passes false to the chat service without awaiting the returned task.
            ChatService.Instance.AnswerVideocallAsync(false);
            DependencyService.Get<IVideochatService>().VideocallFinished();
        }
    }
}
