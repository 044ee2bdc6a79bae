/*
 * Runs one page for both registering a new patient and editing an existing one, choosing the mode
 * from whether the cached patient entity IsNew. The constructor hides the date-of-birth and
 * additional-information sections for a new patient; otherwise it starts loading countries.
 * Choosing a country loads that country's regions into the second picker. OnAppearing fills the
 * form from the entity. Saving validates the form, writes the field values back into that same
 * cached entity, and then either registers it after the terms popup is accepted or updates it
 * through UserService.
 */
using Pelnelio.Data.Paciente;
using Pelnelio.Models;
using Pelnelio.Services.Analytics;
using Pelnelio.Services.Lists;
using Pelnelio.Services.Users;
using Pelnelio.Views.Behaviors;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.Languages;

namespace Pelnelio.Views.Paciente
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PacienteAccount : ContentPage
    {
        #region ..ctor
        /// <summary>
        /// Lazily set on first read: the authenticated user's User cast to PacienteEntity, or a
        /// fresh entity when there is no authenticated user. Because it is cached, every method
        /// reads and mutates this one instance.
        /// </summary>
        private PacienteEntity _currentPaciente;
        private PacienteEntity CurrentPaciente => this._currentPaciente ?? (this._currentPaciente = (PacienteEntity)App.AuthenticatedUser?.User ?? new PacienteEntity());

        /// <summary>
        /// Bound to the Country picker by LoadCountries, which only adds to it, so it is filled
        /// once per page instance.
        /// </summary>
        public ObservableCollection<SimpleItemModel> Countries { get; set; } = new ObservableCollection<SimpleItemModel>();

        /// <summary>
        /// Cleared and refilled on every country change, and cleared by ResetCountryRegionsPicker.
        /// </summary>
        public ObservableCollection<SimpleItemModel> CountriesRegions { get; set; } = new ObservableCollection<SimpleItemModel>();

        public ObservableCollection<SimpleItemModelString> Cities { get; set; } = new ObservableCollection<SimpleItemModelString>();

        public PacienteAccount()
        {
            this.BackgroundColor = Color.White;
            // The binding context is set to the page itself before InitializeComponent, so XAML
            // bindings resolve against these public collections.
            this.BindingContext = this;
            this.InitializeComponent();

            // A new patient gets no birth date, country or region fields; LoadPaciente sets
            // default values for those instead of reading the hidden controls.
            if (this.CurrentPaciente.IsNew())
            {
                this.DateOfBrithLayout.IsVisible = false;

                this.AdditionalInformationLayout.IsVisible = false;
            }
            else
            {
                //cargar countries
                LoadCountries();
            }
        }
        #endregion

        #region Screen Events
        protected override void OnAppearing()
        {
            base.OnAppearing();
            this.LoadView();
        }

        /// <summary>
        /// Called on every appearance. For an existing patient it refreshes the user information
        /// and then copies the entity's values into the controls; a new patient only gets the
        /// registration-specific layout toggles.
        /// </summary>
        private async void LoadView()
        {
            if (!this.CurrentPaciente.IsNew())
            {
                //Refrescar información el usuario.
                await UserService.Instance.RefreshCurrentUserInformationAsync(false);
                //titulo
                Title = ResValues.AccountUpdateInformation_Title;
                //Llenar informacion del paciente
                FirstName.Text = CurrentPaciente.Nombre;
                LastName1.Text = CurrentPaciente.ApellidoPaterno;
                LastName2.Text = CurrentPaciente.ApellidoMaterno;
                Email.Text = CurrentPaciente.Email;
                // The email cannot be edited in place; changing it goes through
                // EditEmailButton_Clicked.
                Email.IsEnabled = false;
                Gender.SelectedItem = CurrentPaciente.Genero;
                // The birth date is nullable; when it is null the picker keeps whatever date it
                // already shows.
                if (this.CurrentPaciente.FechaNacimiento != null)
                {
                    this.DateOfBrith.Date = this.CurrentPaciente.FechaNacimiento.Value;
                }
                PhoneAreaCode.Text = CurrentPaciente.Lada;
                Phone.Text = CurrentPaciente.Telefono;
                // The password rows are hidden when editing, but LoadPaciente still copies
                // PasswordEntry.Text into the entity.
                PasswordLayout.IsVisible = false;
                PasswordRepeatLayout.IsVisible = false;
                PostalCode.Text = CurrentPaciente.CodigoPostal;
                City.Text = CurrentPaciente.CiudadCapitalDelegacion;
            }
            else
            {
                // Registration shows the StackYouMeetPelnelio section, whose YouMeetPelnelio text
                // LoadPaciente stores in ConocimientoDePelnelio.
                this.StackYouMeetPelnelio.IsVisible = true;
                this.EditEmailButton.IsVisible = false;
                this.Email.IsEnabled = true;
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// If the country request fails, the user is alerted and the page is popped. On success the
        /// picker is filled and enabled on the main thread, and then the regions are loaded when a
        /// country ended up selected.
        /// </summary>
        private async Task LoadCountries()
        {
            var countries = await ListsService.Instance.GetCountriesAsync();
            if (countries.Exception != null)
            {
                await DisplayAlert(ResValues.ErrorLabel, ResValues.Error_CannotLoadCountries, ResValues.ConfirmOK);

                await Navigation.PopAsync();
                return;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                foreach (var item in countries.Result)
                {
                    Countries.Add(item);
                }
                Country.ItemsSource = Countries;
                if (!this.CurrentPaciente.IsNew())
                {
                    // If no country key equals Fk_Id_Pais, FirstOrDefault returns null and the
                    // picker stays unselected.
                    var selectedItem = Countries.FirstOrDefault(x => x.Key == this.CurrentPaciente.Fk_Id_Pais);
                    Country.SelectedItem = selectedItem;
                }
                Country.IsEnabled = true;
            });

            if (this.Country.SelectedItem != null)
            {
                await CountryChangedAsync();
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// The toolbar item is disabled for the whole save, which blocks repeated taps, and it is
        /// re-enabled on each return path.
        /// </summary>
        private async void SaveToolbarItem_Clicked(object sender, EventArgs e)
        {
            ((ToolbarItem)sender).IsEnabled = false;
            //VAlidar formulario
            var validationResult = ValidationHelper.ValidateAll(Content);
            // Any returned result means at least one field failed, so nothing is built or sent.
            if (validationResult.Any())
            {
                DependencyService.Get<IToast>().Show(ResValues.Validation_CheckRequiredFields);
                ((ToolbarItem)sender).IsEnabled = true;
                return;
            }

            IsBusy = true;

            //Generar objeto
            var paciente = this.LoadPaciente();

            // Only a new patient has to accept the terms popup; declining it restores the busy
            // state and the button and then stops.
            if (paciente.IsNew())
            {
                //Acpatar terminos y condiciones
                var termsAndConditions = await new Components.TermsAndConditionsPopup(ResValues.TermsAndConditionsTitle, false).ShowAsync();

                if (!termsAndConditions)
                {
                    DependencyService.Get<IToast>().Show(ResValues.TermsAndConditionsRequired);
                    IsBusy = false;
                    ((ToolbarItem)sender).IsEnabled = true;
                    return;
                }
                //Registar paciente
                var result = await UserService.Instance.RegisterNewPacienteAsync(paciente);

                if (result.Result == false)
                {
                    // The server's exception message is used when it has text; otherwise the
                    // generic create-error resource is shown.
                    string errorMessage = string.IsNullOrEmpty(result.Exception?.Message) ? ResValues.NewAccount_CreateError : result.Exception?.Message;
                    await DisplayAlert(ResValues.ErrorLabel, errorMessage, ResValues.ConfirmOK);

                }
                else
                {
                    Analytics.TrackEvent("NewPaciente", null);

                    await DisplayAlert(ResValues.NewAccount_RegisterTitle, ResValues.NewAccount_CreateSuccessMessage, ResValues.ConfirmOK);
                    // After a successful registration the page is popped back to the previous
                    // screen.
                    await Navigation.PopAsync();
                }
            }
            else
            {
                //Actualizar paciente
                var result = await UserService.Instance.UpdatePacienteAsync(paciente);
                if (result.Exception != null)
                {
                    await DisplayAlert(ResValues.ErrorLabel, ResValues.NewAccount_UpdateError, ResValues.ConfirmOK);
                }
                else
                {
                    await DisplayAlert(ResValues.UpdateAccount_Title, ResValues.UpdateAccount_SuccessMessage, ResValues.ConfirmOK);
                    ((App)Application.Current).ReloadMainPage();
                }
            }
            ((ToolbarItem)sender).IsEnabled = true;
            this.IsBusy = false;
        }

        /// <summary>
        /// Writes the form into the cached CurrentPaciente rather than a new object, so the entity
        /// holds the edited values even when the save later fails.
        /// </summary>
        private PacienteEntity LoadPaciente()
        {
            var model = this.CurrentPaciente;

            model.Nombre = FirstName.Text;
            model.ApellidoPaterno = LastName1.Text;
            model.ApellidoMaterno = LastName2.Text;
            model.Email = Email.Text;
            if (!this.CurrentPaciente.IsNew())
            {
                model.FechaNacimiento = DateOfBrith.Date.Date;
                // For an existing patient both pickers are expected to hold a SimpleItemModel
                // selection here, because .Key is read from each one.
                model.Fk_Id_Pais = ((SimpleItemModel)Country.SelectedItem).Key;
                model.Fk_Id_EstadoProvinciaDepartamento = ((SimpleItemModel)CountryRegion.SelectedItem).Key;
            }
            else
            {
                model.ConocimientoDePelnelio = YouMeetPelnelio.Text;
                // A new patient has no visible birth date or location pickers, so these fields get
                // the default DateTime value and key 0.
                model.FechaNacimiento = new DateTime();
                model.Fk_Id_Pais = 0;
                model.Fk_Id_EstadoProvinciaDepartamento = 0;
            }
            // Gender must have a selection; its string form is what gets stored.
            model.Genero = Gender.SelectedItem.ToString();
            model.Lada = PhoneAreaCode.Text;
            model.Telefono = Phone.Text;
            model.Contrasenia = PasswordEntry.Text;
            model.CodigoPostal = PostalCode.Text;
            model.CiudadCapitalDelegacion = City.Text;

            return model;
        }

        private async void Country_SelectedIndexChanged(object sender, EventArgs e)
        {
            await CountryChangedAsync();
        }

        /// <summary>
        /// The region picker is disabled while loading. A missing country selection resets both
        /// pickers, and a failed request resets them and then shows the server message or a generic
        /// one.
        /// </summary>
        private async Task CountryChangedAsync()
        {
            CountryRegion.IsEnabled = false;

            var selectedItem = this.Country.SelectedItem as SimpleItemModel;
            if (selectedItem == null)
            {
                this.ResetCountryRegionsPicker();
                return;
            }

            var countryRegions = await ListsService.Instance.GetCountryRegionsAsync(selectedItem.Key);

            if (countryRegions.Exception != null)
            {
                this.ResetCountryRegionsPicker();
                string message = string.IsNullOrEmpty(countryRegions.Exception.Message) ? ResValues.Error_CannotLoadRegionsForCountry : countryRegions.Exception.Message;
                await DisplayAlert(ResValues.ErrorLabel, message, ResValues.ConfirmOK);
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.CountriesRegions.Clear();
                    foreach (var item in countryRegions.Result)
                    {
                        this.CountriesRegions.Add(item);
                    }
                    // The current region selection is kept only when it is empty or its key is in
                    // the new list. For example, if region key 5 is selected and the new country's
                    // regions lack key 5, SelectedIndex becomes -1.
                    if (!(this.CountryRegion.SelectedItem == null || string.IsNullOrEmpty(this.CountryRegion.SelectedItem.ToString()) || this.CountriesRegions.Any(x =>
                    x.Key == ((SimpleItemModel)this.CountryRegion.SelectedItem).Key)))
                    {
                        this.CountryRegion.SelectedIndex = -1;
                    }

                    this.CountryRegion.ItemsSource = this.CountriesRegions;

                    // For an existing patient the stored region is then reselected, so it
                    // overrides the check above; if its key is absent the selection becomes null.
                    if (!this.CurrentPaciente.IsNew())
                    {
                        var regionItem = this.CountriesRegions.FirstOrDefault(x => x.Key == this.CurrentPaciente.Fk_Id_EstadoProvinciaDepartamento);
                        this.CountryRegion.SelectedItem = regionItem;
                    }

                    this.CountryRegion.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Clears the region list, and clears the raw Items as well when no ItemsSource is bound.
        /// It then removes the selection from both the region and the country pickers.
        /// </summary>
        private void ResetCountryRegionsPicker()
        {
            this.CountriesRegions.Clear();
            if (this.CountryRegion.ItemsSource == null) this.CountryRegion.Items?.Clear();
            this.CountryRegion.SelectedIndex = -1;
            this.Country.SelectedIndex = -1;
        }

        /// <summary>
        /// Pops this page and then opens the change-email flow through the authenticated user's
        /// handler for the main email type.
        /// </summary>
        private async void EditEmailButton_Clicked(object sender, EventArgs e)
        {
            //Cambiar correo
            Navigation.PopAsync();
            await App.AuthenticatedUser.GetUserHandler().GoToChangeEmailAsync(Navigation, EmailType.Main);
        }

        #endregion
    }
}
