using Pelnelio.Interfaces;
using Pelnelio.Languages;
using Pelnelio.Services;
using Pelnelio.Services.Lists;
using System;
using System.Globalization;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Pelnelio.Views
{
    [ContentProperty("Text")]
    public class TranslateExtension : IMarkupExtension
    {
        public string CodeLanguage { get; set; }
        public bool getCodeLanguage(int Id_Language)
        {
            if (Id_Language == 1)
            {
                CodeLanguage = "es";
            }
            if (Id_Language == 2)
            {
                CodeLanguage = "en";
            }
            return true;
        }

        public string Text { get; set; }

        public void ResetLoginPage()
        {
            var ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
            var oldCi = ResValues.Culture;
            Thread.CurrentThread.CurrentUICulture = ci;
            ResValues.Culture = ci;
            DependencyService.Get<ILocalize>().SetLocale(ci);

            // The login page is rebuilt only when the device culture differs from the one
            // ResValues held before.
            if (ci.IetfLanguageTag != oldCi.IetfLanguageTag)
            {
                //Exceptional situation (user hasn't login to the app)
                Application.Current.MainPage = new NavigationPage(new LoginPage());
            }
        }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            CultureInfo ci;

            if (Application.Current != null)
            {
                //This happens when user is in the app
                if (App.AuthenticatedUser != null)
                {
                    // Idioma 1 gives "es" and 2 gives "en"; any other value keeps the previous
                    // CodeLanguage, and if none was set the CultureInfo constructor below throws.
                    getCodeLanguage(App.AuthenticatedUser.User.Idioma);
                    ci = new CultureInfo(CodeLanguage);
                }
                else
                    ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
            }
            else
                ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();


            // The culture is not changed when Text is null.
            if (Text == null)
                return string.Empty;

            //Store old translation
            var oldTranslation = ResValues.ResourceManager.GetString(Text, ResValues.Culture);

            // Every call overwrites the thread UI culture, ResValues.Culture and the platform
            // locale, so the most recently evaluated markup sets the culture for the whole app.
            Thread.CurrentThread.CurrentUICulture = ci;
            ResValues.Culture = ci;
            DependencyService.Get<ILocalize>().SetLocale(ci);

            //Store new translation
            var currentTranslation = ResValues.ResourceManager.GetString(Text, ResValues.Culture);

            //This comparison help us to determine
            //if user changed the language to reset the cache to avoid showing the menu incorrectly
            if (currentTranslation != oldTranslation)
            {
                //If currentTranslation != oldTranslation everything should work correctly because we are not signing off
                //This also check if there is something loaded in the cache
                if (Application.Current != null && App.AuthenticatedUser != null)
                {
                    // Caches are cleared only when this key's text differs between the old and new
                    // culture; a key with identical text in both languages detects no change.
                    App.AuthenticatedUser.GetUserHandler().ClearPagesCache();
                    ListsService.Instance.ClearDataOfLanguagesCache();
                }
            }

            if (currentTranslation == null)
            {
                // A missing key shows as "[Missing:Key]" instead of blank text.
                currentTranslation = "[Missing:" + Text + "]";
            }

            return currentTranslation;
        }
    }
}
