/*
 * WebView subclass that adds a settable EnableMultiWindow flag, which this class never reads.
 */
using Xamarin.Forms;

namespace Pelnelio.Views.Components
{
	public class CustomWebView : WebView
	{
		public bool EnableMultiWindow { get; set; }
	}
}
