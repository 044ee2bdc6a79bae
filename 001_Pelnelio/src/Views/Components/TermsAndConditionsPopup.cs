using System.Threading.Tasks;
using Pelnelio.Languages;
using Syncfusion.XForms.PopupLayout;
using Xamarin.Forms;

namespace Pelnelio.Views.Components
{
    public class TermsAndConditionsPopup : SfPopupLayout
    {
        private TaskCompletionSource<bool> _showTask = null;
        private CustomWebView _webView;
        private Label _messageLabel;
        private Label _backLabel;
        private ScrollView _messageScrollView;
        private TapGestureRecognizer _labelClickGesture;
        private string TargetUrl = ResValues.LinkPrivacyNotice;
        private ActivityIndicator _activityIndicator;

        private bool _targetUrlLoaded = false;

        public TermsAndConditionsPopup(string title, bool isDoctor)
        {
            CreateLabels(isDoctor);
            CreateWebView();
            CreateActivityIndicator();

            ConfigurePopupView(title);

            Closed -= TermsAndConditionsPopup_Closed;
            Closed += TermsAndConditionsPopup_Closed;
        }

        private void ConfigurePopupView(string title)
        {
            var innerStackLayout = new StackLayout();
            innerStackLayout.Children.Add(_webView);
            innerStackLayout.Children.Add(_messageScrollView);
            innerStackLayout.Children.Add(_backLabel);

            var grid = new Grid();
            grid.Children.Add(_activityIndicator);
            grid.Children.Add(innerStackLayout);

            PopupView.HeaderTitle = title;
            PopupView.ContentTemplate = new DataTemplate(()=>{  return grid;});
            PopupView.AppearanceMode = AppearanceMode.TwoButton;
            PopupView.AcceptButtonText = ResValues.ConfirmOK;
            PopupView.DeclineButtonText = ResValues.ConfirmCancel;
            PopupView.AcceptCommand = new Command(Accept);
            PopupView.DeclineCommand = new Command(Decline);

        }

        private void CreateActivityIndicator()
        {
            _activityIndicator = new ActivityIndicator
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest = 60,
                WidthRequest = 60
            };
        }

        private void CreateLabels(bool isDoctor)
        {
            string messageText = isDoctor ? ResValues.TermsAndConditionsDoctor : ResValues.TermsAndConditionsPaciente;

            _labelClickGesture = new TapGestureRecognizer()
            {
                Command = new Command(ShowPrivacyPolice)
            };

            var privacyNotice = new Span
            {
                Text = ResValues.PrivacyNotice,
                TextColor = Color.Blue,
                TextDecorations = TextDecorations.Underline,
            };
            privacyNotice.GestureRecognizers.Add(_labelClickGesture);

            _backLabel = new Label
            {
                IsVisible = false,
                Text = ResValues.BackToTermsAndConditions,
                TextColor = Color.Blue,
                TextDecorations = TextDecorations.Underline,
            };
            _backLabel.GestureRecognizers.Add(_labelClickGesture);

            _messageLabel = new Label();
            _messageLabel.FormattedText = new FormattedString();
            _messageLabel.FormattedText.Spans.Add(new Span { Text = messageText });
            _messageLabel.FormattedText.Spans.Add(privacyNotice);

            _messageScrollView = new ScrollView
            {
                Content = _messageLabel
            };
        }

        private void CreateWebView()
        {
            _webView = new CustomWebView();

            if (Pelnelio.API.ApiClient.Instance.IsProduction())
            {
                _webView.Source = TargetUrl;
            }
            else
            {
                _webView.Navigated += WebViewOnlyTest_Navigated;
                _webView.Source = Pelnelio.API.ApiClient.Instance.ResolveRelativeUrl("test.php");
            }
            _webView.WidthRequest = 1000;
            _webView.HeightRequest = 1000;
            _webView.IsVisible = false;
            _webView.Navigating += WebView_Navigating;
            _webView.Navigated += WebView_Navigated;
        }

        private void WebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            // The test page loaded first outside production is not the target.
            if (e.Url == Pelnelio.API.ApiClient.Instance.ResolveRelativeUrl("test.php")) return;
            _targetUrlLoaded = true;
            HideLoadingIndicator();
        }

        private void HideLoadingIndicator()
        {
            _activityIndicator.IsEnabled = _activityIndicator.IsVisible = _activityIndicator.IsRunning = false;
        }

        private void WebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            if (_webView.IsVisible)
            {
                ShowLoadingIndicator();
            }
        }
        
        private void ShowLoadingIndicator()
       {
            _activityIndicator.IsEnabled = _activityIndicator.IsVisible = _activityIndicator.IsRunning = true;
        }
        
       
       
        private void WebViewOnlyTest_Navigated(object sender, WebNavigatedEventArgs e)
       {
            _targetUrlLoaded = false;
            _webView.Navigated -= WebViewOnlyTest_Navigated;
            _webView.Source = TargetUrl;
        }

        private void ShowPrivacyPolice()
        {
            if (!_webView.IsVisible)
            {
                _messageScrollView.IsVisible = false;
                _webView.IsVisible = true;
                _backLabel.IsVisible = true;
                
                if(!_targetUrlLoaded)
                {
                    ShowLoadingIndicator();
                }
            }
            else
            {
                _webView.IsVisible = false;
                HideLoadingIndicator();
                _backLabel.IsVisible = false;
                _messageScrollView.IsVisible = true;
            }
        }

        void TermsAndConditionsPopup_Closed(object sender, System.EventArgs e)
        {
           _showTask?.SetResult(false);
        }

        public Task<bool> ShowAsync()
        {
            _showTask = new TaskCompletionSource<bool>();
            Show(true);
            return _showTask.Task;
        }

        private void Accept()
        {
           _showTask?.SetResult(true);
            _showTask = null;
        }

        private void Decline()
        {
            _showTask?.SetResult(false);
            _showTask = null;
        }
    }
}
