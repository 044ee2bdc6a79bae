/*
 * Gets the current CultureInfo and sets a new locale.
 */
using System.Globalization;

namespace Pelnelio.Interfaces
{
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();

        void SetLocale(CultureInfo ci);
    }
}
