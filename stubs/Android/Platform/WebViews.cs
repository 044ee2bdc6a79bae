// Part of the phone stand-in: the web view. It fetches its address over HTTP, follows redirects
// one by one and raises Navigating (which may cancel) and Navigated, as a phone's browser does;
// with the network off, or a host the machine cannot reach, the page fails as offline.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace AndroidStandIn
{
    internal static class WebViews
    {
        private class State
        {
            public string Url, Title, Status = "blank";
            public int Load;
        }

        private static readonly ConditionalWeakTable<WebView, State> States = new ConditionalWeakTable<WebView, State>();
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };

        public static void Attach(Page page)
        {
            if (page == null) return;
            foreach (var webView in Screen.VisibleElements(page).OfType<WebView>())
            {
                if (States.TryGetValue(webView, out _)) continue;
                States.Add(webView, new State());
                webView.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == WebView.SourceProperty.PropertyName) Load(webView);
                };
                if (webView.Source != null) Load(webView);
            }
        }

        public static string Describe(WebView webView) =>
            States.TryGetValue(webView, out var state) ? $"{state.Url} - {state.Title} ({state.Status})" : "(not shown)";

        private static void Load(WebView webView)
        {
            var state = States.GetOrCreateValue(webView);
            var load = ++state.Load;
            var source = webView.Source;
            if (source is UrlWebViewSource urlSource)
                _ = LoadAsync(webView, state, load, source, urlSource.Url);
            else
            {
                state.Url = "(html)";
                state.Status = "loaded";
            }
        }

        private static async Task LoadAsync(WebView webView, State state, int load, WebViewSource source, string url)
        {
            var controller = (IWebViewController)webView;
            for (var hop = 0; hop < 10 && load == state.Load; hop++)
            {
                state.Url = url;
                state.Status = "loading";
                var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, source, url);
                controller.SendNavigating(navigating);
                if (navigating.Cancel)
                {
                    state.Status = "cancelled";
                    return;
                }
                HttpResponseMessage response = null;
                if (Phone.Current.IsOnline && Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
                {
                    try { response = await Client.GetAsync(uri); }
                    catch (Exception) { response = null; }
                }
                if (load != state.Load) return;
                if (response != null && (int)response.StatusCode >= 300 && (int)response.StatusCode < 400 && response.Headers.Location != null)
                {
                    url = new Uri(new Uri(url), response.Headers.Location).ToString();
                    continue;
                }
                var success = response?.IsSuccessStatusCode == true;
                var html = success ? await response.Content.ReadAsStringAsync() : "";
                // The title is read from the raw HTML text with a pattern and no script ever runs,
                // so a title that a page sets from script is never seen, unlike a real web view.
                state.Title = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value.Trim();
                state.Status = success ? "loaded" : response == null ? "cannot reach the page" : "error " + (int)response.StatusCode;
                // The load finishes later, on the UI thread's queue, as a phone's web view does.
                Phone.Current.UiThread.Post(() => controller.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, url, success ? WebNavigationResult.Success : WebNavigationResult.Failure)));
                return;
            }
        }
    }
}
