/*
 * Lets the signed-in user pick an app language from a list fetched from the lists service and save
 * it to their account. The constructor starts an asynchronous load that fills the picker,
 * preselects the user's current language and enables the picker only at the end. Saving validates
 * the form, then sends the selected key to the user service. On success it refreshes the cached
 * user, replaces the main page, resets the preferences menu item and pops this page. A failed load
 * shows an error and pops the page.
 */
using Pelnelio.Models;
using Pelnelio.Services;
using Pelnelio.Services.Lists;
using Pelnelio.Services.Users;
using Pelnelio.Views.Appointment;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.ViewModels;
using Pelnelio.Views.Components;
using Pelnelio.Views.Behaviors;
using Pelnelio.Languages;

namespace Pelnelio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangeLanguage : ContentPage
    {
        #region Fields

        IServiceProvider serviceProvider;
        /// <summary>
        /// Passed to NewAppointment, together with _appointmentType, when the saving user is a
        /// doctor.
        /// </summary>
        public DoctorDetailModel Doctor;

        readonly AppointmentType? _appointmentType;

        #endregion

        #region Properties

        /// <summary>
        /// The language selected when the list first loaded.
        /// </summary>
        public SimpleItemModel LoadedLanguage   { get;  set; }
        /// <summary>
        /// Items are only appended, never cleared, and the collection becomes the picker's
        /// ItemsSource after loading.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<SimpleItemModel> Languages { get; set; } = new System.Collections.ObjectModel.ObservableCollection<SimpleItemModel>();


        #endregion

        #region Constructors

        public ChangeLanguage()
        {
            InitializeComponent();
            // The returned task is not awaited, so the constructor returns before the picker is
            // filled.
            LoadLanguages();           
        }

        #endregion

        #region Events



        private async void Language_SelectedIndexChanged(object sender, EventArgs e)
        {
           
        }

        async void SaveToolbarItem_Clicked(object sender, EventArgs e)
        {
            // The picker carries a required-value validation behavior: with no language selected,
            // nothing is saved.
            if (ValidationHelper.ValidateAll(Content).Any())
            {
                DependencyService.Get<IToast>().Show(ResValues.Validation_CheckRequiredFields);
                return;
            }
            // The Key of the selected item is the language id sent to the service.
            var languageId = ((SimpleItemModel)Language.SelectedItem).Key;

            MethodResult<bool> result = await UserService.Instance.UpdateLanguageAsync(
                languageId);
            // Success is judged only by the absence of an Exception on the result.
            if (result.Exception != null)
            {
                await DisplayAlert(ResValues.ErrorLabel, ResValues.Language_UpdateError, ResValues.ConfirmOK);
            }
            else
            {
                ((SimpleItemModel)Language.SelectedItem).Key = languageId;

                // Sets LastUpdate to 50 minutes before the current UTC time before the user
                // information is refreshed.
                App.AuthenticatedUser.User.LastUpdate = DateTime.Now.ToUniversalTime().AddMinutes(-50);
                await UserService.Instance.RefreshCurrentUserInformationAsync(false);
                ((App)Application.Current).UpdateAuthenticatedUser();

                TranslateExtension translate = new TranslateExtension();
                // Fills translate.CodeLanguage from the id, and that code is used as the culture
                // name on the next line.
                translate.getCodeLanguage(languageId);
                var ci = new   CultureInfo(translate.CodeLanguage);

                // Doctors get the appointment pages assigned first; in every branch the last
                // assignment leaves MainPage as the main page.
                if (App.AuthenticatedUser.User.IsDoctor())
                {
                    Application.Current.MainPage = new NewAppointment(Doctor, _appointmentType);
                    Application.Current.MainPage = new AbsentDayAppointment();
                }

                Application.Current.MainPage = new NewItemPage();
                Application.Current.MainPage = new MenuPage();
                Application.Current.MainPage = new UserPreferences();
                Application.Current.MainPage = new MainPage();

                App.AuthenticatedUser.GetUserHandler().ResetMenuItem(HomeMenuItemType.Preferences);
                await DisplayAlert(ResValues.UpdateAccount_Title, ResValues.UpdateLanguage_SuccessMessage, ResValues.ConfirmOK);
                await Navigation.PopAsync();
            }
        }
        #endregion

        #region Methods
        async Task LoadLanguages()
        {
            // A failed fetch shows an alert and leaves the page before any item is added.
            MethodResult<IEnumerable<SimpleItemModel>> languages = await ListsService.Instance.GetLanguagesAsync();
            if (languages.Exception != null)
            {
                await DisplayAlert(ResValues.ErrorLabel, ResValues.Error_CannotLoadLanguages, ResValues.ConfirmOK);
                await Navigation.PopAsync();
                return;
            }
            foreach (SimpleItemModel language in languages.Result)
            {
                Languages.Add(language);
            }


            Language.ItemsSource = Languages;


            // FirstOrDefault yields null when the user's Idioma matches no key, which leaves the
            // picker empty and makes a save fail validation until a language is chosen.
            var languageItem = Languages.FirstOrDefault(x => x.Key == App.AuthenticatedUser.User.Idioma);

            Language.SelectedItem = languageItem;
           
            // LoadedLanguage is set only the first time, so a later reload keeps the original value.
            if (LoadedLanguage == null)
            {
                LoadedLanguage = languageItem;
            }
            // Enabled only after the items and selection are set, so no choice can be made on a
            // half-filled list.
            Language.IsEnabled = true;


        }
        #endregion

    }
}
