/*
 * Shows a web page that closes through the back button or a close toolbar item, first raising a
 * cancelable Closing event. In production the target URL loads at once. Otherwise a test page
 * resolved by the API client loads first, and the target loads only after that first navigation
 * completes. For one fixed portal address the page also shows a search field and a home item.
 */
using Pelnelio.API;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.Views.Components;
using Pelnelio.Languages;

namespace Pelnelio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DefaultWebViewPage : ContentPage
    {
		public event EventHandler<CancelEventArgs> Closing;
		public CustomWebView WebView { get => _webView; }
		private string _targetUrl;
		private string _targetHomeUrl;
		private readonly bool _pushedAsModal;

		/// <summary>
		/// Subscribers can veto closing by setting Cancel. Returning true stops the platform from
		/// doing its own back navigation, so the pop chosen here is the only one.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			CancelEventArgs args = new CancelEventArgs();
			Closing?.Invoke(this, args);

			if (!args.Cancel)
			{
				if (_pushedAsModal)
					Navigation.PopModalAsync();
				else
					Navigation.PopAsync();
			}

			return true;
		}

		public DefaultWebViewPage(
			string targetUrl,
			string title,
			bool showCloseButton = true,
			bool pushedAsModal = false,
			Action<CustomWebView> customizeWebView = null,
			Action<IList<ToolbarItem>> customizeToolbarItems = null)
		{
            InitializeComponent();
			IsBusy = true;
			Title = title;
			_pushedAsModal = pushedAsModal;
            if (!showCloseButton)
            {
				ToolbarItems.Clear();
            }
			_targetUrl = targetUrl;
			// Outside production, _targetUrl waits until the test page raises Navigated;
			// GoToTargetUrl then loads it and clears the field.
			if (ApiClient.Instance.IsProduction())
			{
				GoToTargetUrl();
			}
			else
			{
				_webView.Navigated += ChatWebView_Navigated;
				_webView.Source = ApiClient.Instance.ResolveRelativeUrl("test.php");
				_webView.WidthRequest = 1000;
				_webView.HeightRequest= 1000;
            }
			// These callbacks run after the defaults, so they can change the toolbar items and web
			// view settings made above.
			customizeToolbarItems?.Invoke(ToolbarItems);
			customizeWebView?.Invoke(_webView);

			if (targetUrl == "https://health.portal.example/")
			{
				Parameters.IsVisible = ButtonSearch.IsVisible = true;
				_targetHomeUrl = targetUrl;
				FontIconToolbarItem homeToolbarItem = new FontIconToolbarItem()
				{
					FontIcon = "\uf015", //home
					FontColor = (Color)Application.Current.Resources["NavigationPrimary"]
				};
				homeToolbarItem.Clicked += LoadHome;
				ToolbarItems.Add(homeToolbarItem);
			}
			else
				NavigationPage.SetTitleView(this, null);
		}

		async void LoadHome(object sender, EventArgs e)
		{
			await LoadUrlParameters(_targetHomeUrl);
		}

		Task<WebViewSource> LoadUrlParameters(string UrlParameters)
        {
			// The string becomes a WebViewSource through implicit conversion; the task is already
			// complete when returned.
			return Task.FromResult(_webView.Source = UrlParameters);
		}

		private void GoToTargetUrl()
        {
			_webView.Source = _targetUrl;
			_webView.Navigated += _paymenttWebView_Navigated;
			_targetUrl = null;
		}

		private void _paymenttWebView_Navigated(object sender, WebNavigatedEventArgs e)
		{
			_webView.Navigated -= ChatWebView_Navigated;
			IsBusy = false;
		}

		private void ChatWebView_Navigated(object sender, WebNavigatedEventArgs e)
		{
			// Unsubscribing first means later navigations do not reload the target.
			_webView.Navigated -= ChatWebView_Navigated;
			GoToTargetUrl();
		}

		void FontIconToolbarItem_Clicked(object sender, EventArgs e)
		{
			// Routed through back handling so Closing can still cancel the close.
			SendBackButtonPressed();
		}

		async void AddParameters_Clicked(object sender, EventArgs e)
        {
			// Null or empty text only shows an alert.
			if (Parameters.Text == "" || Parameters.Text == null) 
			{
				await DisplayAlert(ResValues.InformationLabel, ResValues.Error_CannotKeywords, ResValues.ConfirmOK);
				return;
			}
			await LoadUrlParameters($"https://health.portal.example/search?q={Uri.EscapeDataString(Parameters.Text)}");
		}
	}
}
