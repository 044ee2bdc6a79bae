using System.Globalization;
using System.Threading;
using Pelnelio.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(Pelnelio.Droid.Localize))]

namespace Pelnelio.Droid
{
    /// <summary>The phone's culture, which the texts follow.</summary>
    public class Localize : ILocalize
    {
        public CultureInfo GetCurrentCultureInfo() => Thread.CurrentThread.CurrentUICulture;

        public void SetLocale(CultureInfo ci)
        {
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
        }
    }
}
