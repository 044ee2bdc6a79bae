using System.Globalization;
using System.Threading;
using Pelnelio.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(Pelnelio.Droid.Localize))]

namespace Pelnelio.Droid
{
    /// <summary>The phone's language, and the culture the app's texts follow.</summary>
    public class Localize : ILocalize
    {
        public CultureInfo GetCurrentCultureInfo() => new CultureInfo(Java.Util.Locale.Default.ToLanguageTag());

        public void SetLocale(CultureInfo ci)
        {
            void SetOnThisThread()
            {
                Thread.CurrentThread.CurrentCulture = ci;
                Thread.CurrentThread.CurrentUICulture = ci;
            }
            SetOnThisThread();
            // Here the culture flows with async work and ends with it: set on the main thread's own
            // queue, it stays for all later work there, as on a phone.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(SetOnThisThread);
        }
    }
}
