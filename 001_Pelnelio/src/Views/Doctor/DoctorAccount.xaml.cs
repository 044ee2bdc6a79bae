/*
 * Lets a doctor register a new account or edit an existing one. LoadView fills the form from
 * CurrentDoctor and fetches the specialty and country lists from ListsService; choosing a country
 * reloads its region and currency lists. Saving validates the form, copies the controls into a
 * DoctorEntity through LoadDoctor, settles the location flags and coordinates, and then registers
 * or updates through UserService. For existing doctors, the country, region and currency items
 * first selected from loaded data are kept as snapshots, along with LoadedCountryId and
 * LoadedRegionId, so a server refusal to change location can put the pickers back.
 * CurrentDoctor.IsNew() chooses between the two modes throughout.
 */
using Pelnelio.Data.Doctor;
using Pelnelio.Models;
using Pelnelio.Services.Analytics;
using Pelnelio.Services.Lists;
using Pelnelio.Services.Users;
using Pelnelio.Views.Behaviors;
using Pelnelio.Views.Components;
using Pelnelio.Languages;
using Syncfusion.XForms.Buttons;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Pelnelio.Views.Doctor
{
    public partial class DoctorAccount : ContentPage
    {
        /// <summary>
        /// Fills the form in one of two modes. For an existing doctor it awaits
        /// RefreshCurrentUserInformationAsync first, then copies each entry from CurrentDoctor and
        /// starts the specialty and country loads. A new doctor gets an empty form with only the
        /// specialty list.
        /// </summary>
        private async void LoadView()
        {
            if (!CurrentDoctor.IsNew())
            {
                await UserService.Instance.RefreshCurrentUserInformationAsync(false);

                Title = ResValues.AccountUpdateInformation_Title;
				FirstName.Text = CurrentDoctor.Nombre;
				LastName1.Text = CurrentDoctor.ApellidoPaterno;
				LastName2.Text = CurrentDoctor.ApellidoMaterno;
				Prefix.SelectedItem = CurrentDoctor.Prefijo;

                License.Text = CurrentDoctor.Cedula;

                Email.Text = CurrentDoctor.Email;
                // The email is locked for an existing account. In new-account mode it is enabled
                // instead.
                Email.IsEnabled = false;

                PaypalEmail.Text = CurrentDoctor.EmailPayPal;

                // Once the license is verified, the license and all three name entries are
                // disabled together.
                if (CurrentDoctor.IsCedulaVerificada)
                {
                    License.IsEnabled = FirstName.IsEnabled = LastName1.IsEnabled = LastName2.IsEnabled = false;
                }

                // Password entries are only used when creating an account, so both layouts are
                // hidden on update.
                PasswordEntryLayout.IsVisible = false;
                PasswordEntryRepeatLayout.IsVisible = false;

                ConsultingRoomName.Text = CurrentDoctor.NombreConsultorio;
                Phone.Text = CurrentDoctor.Telefono;
                ConsultingRoomStreet.Text = CurrentDoctor.Calle;
                ConsultingRoomOutdoorNumber.Text = CurrentDoctor.NumeroExterior;
                ConsultingRoomInteriorNumber.Text = CurrentDoctor.NumeroInterior;

                PostalCode.Text = CurrentDoctor.CodigoPostal;

                LoadSpecialties();
                LoadCountries();

                // These ids are the rollback target used by the save handler when the server
                // refuses a location change. They are read from CurrentDoctor here, before the
                // user has touched the pickers.
                LoadedCountryId = CurrentDoctor.Fk_Id_Pais;
                LoadedRegionId = CurrentDoctor.Fk_Id_EstadoProvinciaDepartamento;

                City.Text = CurrentDoctor.CiudadCapitalDelegacion;
                FractionationColony.Text = CurrentDoctor.ColoniaFraccionamiento;
                AppointmentTime.Text = "" + CurrentDoctor.TiempoConsulta;
                ServiceDescriptionEditor.Text = CurrentDoctor.DescripcionAtencionMedica;
                PresentationVideoLink.Text = CurrentDoctor.EnlaceVideoDePresentacion;
                OutstandingExperience.Text = CurrentDoctor.ExperenciaDestacada;

                Insurance.Text = CurrentDoctor.Aseguradoras;

                OtherSpecialty1.Text = CurrentDoctor.NombreSubEspecialidad1;
                OtherSpecialty1School.Text = CurrentDoctor.InstitutoSubEspecialidad1;

                OtherSpecialty2.Text = CurrentDoctor.NombreSubEspecialidad2;
                OtherSpecialty2School.Text = CurrentDoctor.InstitutoSubEspecialidad2;

                OtherSpecialty3.Text = CurrentDoctor.NombreSubEspecialidad3;
                OtherSpecialty3School.Text = CurrentDoctor.InstitutoSubEspecialidad3;

                OtherSpecialty4.Text = CurrentDoctor.NombreSubEspecialidad4;
                OtherSpecialty4School.Text = CurrentDoctor.InstitutoSubEspecialidad4;

                OtherSpecialty5.Text = CurrentDoctor.NombreSubEspecialidad5;
                OtherSpecialty5School.Text = CurrentDoctor.InstitutoSubEspecialidad5;

                OtherSpecialty6.Text = CurrentDoctor.NombreSubEspecialidad6;
                OtherSpecialty6School.Text = CurrentDoctor.InstitutoSubEspecialidad6;

                OtherSchool1.Text = CurrentDoctor.AcademiasSociedadesColegios1;
                OtherSchool2.Text = CurrentDoctor.AcademiasSociedadesColegios2;
                OtherSchool3.Text = CurrentDoctor.AcademiasSociedadesColegios3;
                OtherSchool4.Text = CurrentDoctor.AcademiasSociedadesColegios4;
                OtherSchool5.Text = CurrentDoctor.AcademiasSociedadesColegios5;
                OtherSchool6.Text = CurrentDoctor.AcademiasSociedadesColegios6;

                OtherAcknowledgment1.Text = CurrentDoctor.ReconocimientosPublicaciones1;
                OtherAcknowledgment2.Text = CurrentDoctor.ReconocimientosPublicaciones2;
                OtherAcknowledgment3.Text = CurrentDoctor.ReconocimientosPublicaciones3;
                OtherAcknowledgment4.Text = CurrentDoctor.ReconocimientosPublicaciones4;
                OtherAcknowledgment5.Text = CurrentDoctor.ReconocimientosPublicaciones5;
                OtherAcknowledgment6.Text = CurrentDoctor.ReconocimientosPublicaciones6;
            }
            else
            {
                // A new account gets no PayPal email and no email-edit option. Countries are not
                // loaded in this mode, so Country stays empty and LoadDoctor stores zero ids and
                // an empty currency.
                PaypalEmailContainerLayout.IsVisible = false;
                EditEmailButton.IsVisible = false;
                Email.IsEnabled = true;
                LoadSpecialties();
            }
        }

        /// <summary>
        /// Fetches the country list, appends it to Countries and binds the picker; on a fetch error
        /// the user is told and the page is popped. For an existing doctor, the item whose Key
        /// equals Fk_Id_Pais is selected. If none matches, FirstOrDefault gives null, nothing is
        /// selected, and the region and currency reload below is skipped.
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

            foreach (var country in countries.Result)
            {
                Countries.Add(country);
			}

			Country.ItemsSource = Countries;

            if (!CurrentDoctor.IsNew())
            {
                var countryItem = Countries.FirstOrDefault(x => x.Key == CurrentDoctor.Fk_Id_Pais);
                Country.SelectedItem = countryItem;

                // LoadedCountry is set only the first time, so a later reload cannot replace the
                // original country with the user's new choice.
                if (LoadedCountry == null)
                {
                    LoadedCountry = countryItem;
                }
			}

            // The picker becomes usable only once its items are bound. The explicit
            // CountryChangedAsync call then loads regions and currencies for the preselected
            // country.
            Country.IsEnabled = true;
            if (Country.SelectedItem != null)
            {
                // launch country init event
				await CountryChangedAsync();
            }
		}

        /// <summary>
        /// Fetches specialties into Specialties and binds the picker, popping the page on a fetch
        /// error. The list is cleared first, so calling this again replaces the items rather than
        /// adding duplicates. An existing doctor's specialty is matched on Value against the stored
        /// Especialidad text, not on Key.
        /// </summary>
        private async Task LoadSpecialties()
        {
            var specialties = await ListsService.Instance.GetSpecialtiesAsync();
            if (specialties.Exception != null)
            {
                await DisplayAlert(ResValues.ErrorLabel, ResValues.Error_CannotLoadSpecialties, ResValues.ConfirmOK);
                await Navigation.PopAsync();
                return;
            }

            Specialties.Clear();
            foreach (var specialty in specialties.Result)
            {
                Specialties.Add(specialty);
            }

            Specialty.ItemsSource = Specialties;

            if (!CurrentDoctor.IsNew())
            {
                var speciality = Specialties.FirstOrDefault(x => x.Value == CurrentDoctor.Especialidad);

                Specialty.IsEnabled = true;
                Specialty.SelectedItem = speciality;
            }

            Specialty.IsEnabled = true;
        }

        /// <summary>
        /// Save handler. The toolbar item is disabled for the whole run so a second tap cannot
        /// start a parallel save, and each return path re-enables it; IsBusy is only set once
        /// validation passes. The order is fixed: validation, then LoadDoctor, then the location
        /// rules, then register or update.
        /// </summary>
        private async void SaveToolbarItem_Clicked(object sender, EventArgs e)
        {
            ((ToolbarItem)sender).IsEnabled = false;

            // ValidateAll walks the page Content and returns the failures. Any failure stops the
            // save before LoadDoctor writes anything.
            var validationResult = ValidationHelper.ValidateAll(Content);
            if (validationResult.Any())
            {
                DependencyService.Get<IToast>().Show(ResValues.Validation_CheckRequiredFields);
                ((ToolbarItem)sender).IsEnabled = true;
                return;
            }

            IsBusy = true;

            // Load the doctor
            var doctor = LoadDoctor();

            // An existing doctor must end up with coordinates. If no new location was picked and
            // the stored Latitud and Longitud are both 0, the save stops. For example, stored 0/0
            // with nothing picked is refused, while stored 10.5/-20.25 with nothing picked keeps
            // those coordinates.
            if (!_currentLocationToSave.HasValue &&
                doctor.Latitud == 0
                && doctor.Longitud == 0
                && !doctor.IsNew())
            {
                DependencyService.Get<IToast>().Show(ResValues.Validation_LocationRequired);
                ((ToolbarItem)sender).IsEnabled = true;
                IsBusy = false;
                return;
            }

            // A picked location replaces the stored one only in update mode. Opcion1 and Opcion2
            // record its source: address search, chosen when SearchAddressLayout is visible, gives
            // 0/1, and GPS gives 1/0, so exactly one flag is 1.
            if (_currentLocationToSave.HasValue
                && !doctor.IsNew())
            {
                // in update
                if (SearchAddressLayout.IsVisible)
                {
                    // Address search
                    doctor.Opcion1 = 0;
                    doctor.Opcion2 = 1;
                }
                else
                {
                    // GPS location
                    doctor.Opcion1 = 1;
                    doctor.Opcion2 = 0;
                }

                doctor.Latitud = _currentLocationToSave.Value.Latitude;
                doctor.Longitud = _currentLocationToSave.Value.Longitude;
            }

            // A new account is registered without location: both flags and both coordinates are
            // forced to 0, whatever was picked.
            if (doctor.IsNew())
            {
                doctor.Opcion1 = 0;
                doctor.Opcion2 = 0;
                doctor.Latitud = 0;
                doctor.Longitud = 0;
            }

            // Validate the new doctor or update
            if (doctor.IsNew())
            {
                // New Account
                var termsAndConditions = await new TermsAndConditionsPopup(ResValues.TermsAndConditionsTitle, true).ShowAsync();
                // Registration goes ahead only if the terms popup returns true. Declining resets
                // IsBusy and the toolbar item and stops the save.
                if (!termsAndConditions)
                {
                    DependencyService.Get<IToast>().Show(ResValues.TermsAndConditionsRequired);
                    IsBusy = false;
                    ((ToolbarItem)sender).IsEnabled = true;
                    return;
                }

                // Success is read from result.Result. On failure the exception message is shown
                // when present, otherwise the generic create error, and the page stays open so the
                // form can be corrected.
                var result = await UserService.Instance.RegisterNewDoctorAsync(doctor);
                if (!result.Result)
                {
                    var errorMessage = string.IsNullOrEmpty(result.Exception?.Message) ? ResValues.NewAccount_CreateError : result.Exception.Message;
                    await DisplayAlert(ResValues.ErrorLabel, errorMessage, ResValues.ConfirmOK);
                }
                else
                {
                    // The page closes only after a successful registration, once the success alert
                    // has been dismissed.
                    Analytics.TrackEvent("NewDoctor", null);
                    await DisplayAlert(ResValues.NewAccount_RegisterTitle, ResValues.NewAccount_CreateSuccessMessage, ResValues.ConfirmOK);
                    await Navigation.PopAsync();
                }
            }
            else
            {
                // Update
                var result = await UserService.Instance.UpdateDoctorAsync(doctor);
                // On update, failure is signalled by result.Exception rather than a boolean. The
                // page stays open on any failure.
                if (result.Exception != null)
                {
                    // A location refusal is recognised by comparing the exception message with the
                    // localized Error_CANNOT_CHANGE_LOCATION text, so the server message has to
                    // match that resource string exactly.
                    if (result.Exception.Message == ResValues.Error_CANNOT_CHANGE_LOCATION)
                    {
                        // Rollback: the ids captured in LoadView are written back to
                        // CurrentDoctor. The region reload that runs after the country is
                        // reselected then picks the original region again.
                        CurrentDoctor.Fk_Id_Pais = LoadedCountryId;
                        CurrentDoctor.Fk_Id_EstadoProvinciaDepartamento = LoadedRegionId;

                        // Only the items captured at load carry the original ids; the items the
                        // user picked keep their own.
                        LoadedCountry?.Key = LoadedCountryId;
                        // LoadedCountry is the item captured at load. Selecting it again starts a new
                        // region and currency reload for the original country.
                        Country.SelectedItem = LoadedCountry;

                        // The region snapshot gets its original key back the same way before it is
                        // reselected.
                        LoadedCountryRegion?.Key = LoadedRegionId;

                        CountryRegion.SelectedItem = LoadedCountryRegion;
                        // The currency snapshot is reselected directly, since currencies are
                        // matched by text rather than by id.
                        PriceCurrency.SelectedItem = LoadedPriceCurrency;

                        // The entity's currency is then taken from the restored picker, so it
                        // matches what the form now shows.
                        doctor.Divisa = PriceCurrency.SelectedItem.ToString();

                        await DisplayAlert(ResValues.InformationLabel, ResValues.Error_CANNOT_CHANGE_LOCATION, ResValues.ConfirmOK);
                    }
                    else
                    {
                        // Any other update failure shows a generic error and keeps the edits in
                        // the form.
                        await DisplayAlert(ResValues.ErrorLabel, ResValues.NewAccount_UpdateError, ResValues.ConfirmOK);
                    }

                }
                else
                {
                    await DisplayAlert(ResValues.UpdateAccount_Title, ResValues.UpdateAccount_SuccessMessage, ResValues.ConfirmOK);
                    await Navigation.PopAsync();
                }
            }

            ((ToolbarItem)sender).IsEnabled = true;
            IsBusy = false;
        }

        /// <summary>
        /// Builds the entity to save by assigning the form values onto the object taken from
        /// CurrentDoctor. Prefix must have a selection, because ToString is called on it directly.
        /// In update mode Country, CountryRegion and PriceCurrency must also have selections, since
        /// they are cast and dereferenced. In new-account mode the location ids are 0 and the
        /// currency is empty.
        /// </summary>
        private DoctorEntity LoadDoctor()
        {
            var doctor = CurrentDoctor;

            doctor.Prefijo = Prefix.SelectedItem.ToString();

            doctor.Nombre = FirstName.Text;
            doctor.ApellidoPaterno = LastName1.Text;
            doctor.ApellidoMaterno = LastName2.Text;
            doctor.Contrasenia = PasswordEntry.Text;
            doctor.Email = Email.Text;

            if (!CurrentDoctor.IsNew())
            {
                // Update
                doctor.Fk_Id_Pais = ((SimpleItemModel)Country.SelectedItem).Key;
                // The casts expect SimpleItemModel items, as bound by the reload methods. Their
                // Key values become the stored ids.
                doctor.Fk_Id_EstadoProvinciaDepartamento = ((SimpleItemModel)CountryRegion.SelectedItem).Key;
                doctor.Divisa = PriceCurrency.SelectedItem.ToString();
            }
            else
            {
                // YouMeetPelnelio is read only when creating an account.
                doctor.ConocimientoDePelnelio = YouMeetPelnelio.Text;

                doctor.Fk_Id_Pais = 0;
                doctor.Fk_Id_EstadoProvinciaDepartamento = 0;
                doctor.Divisa = "";
            }

            doctor.Cedula = License.Text;
            // Specialty may be unselected, in which case the null-conditional stores null.
            doctor.Especialidad = Specialty.SelectedItem?.ToString();
            doctor.EmailPayPal = PaypalEmail.Text;
            doctor.NombreConsultorio = ConsultingRoomName.Text;
            doctor.Telefono = Phone.Text;
            doctor.Calle = ConsultingRoomStreet.Text;
            doctor.NumeroExterior = ConsultingRoomOutdoorNumber.Text;
            doctor.NumeroInterior = ConsultingRoomInteriorNumber.Text;
            doctor.CodigoPostal = PostalCode.Text;
            doctor.CiudadCapitalDelegacion = City.Text;
            doctor.ColoniaFraccionamiento = FractionationColony.Text;
            doctor.TiempoConsulta = Convert.ToDouble(AppointmentTime.Text);
            // Costo is not read from any control here, so the existing value is kept.
            doctor.Costo = CurrentDoctor.Costo;
            doctor.DescripcionAtencionMedica = ServiceDescriptionEditor.Text;
            doctor.EnlaceVideoDePresentacion = PresentationVideoLink.Text;
            doctor.ExperenciaDestacada = OutstandingExperience.Text;
            doctor.Aseguradoras = Insurance.Text;
            doctor.NombreSubEspecialidad1 = OtherSpecialty1.Text;
            doctor.InstitutoSubEspecialidad1 = OtherSpecialty1School.Text;
            doctor.NombreSubEspecialidad2 = OtherSpecialty2.Text;
            doctor.InstitutoSubEspecialidad2 = OtherSpecialty2School.Text;
            doctor.NombreSubEspecialidad3 = OtherSpecialty3.Text;
            doctor.InstitutoSubEspecialidad3 = OtherSpecialty3School.Text;
            doctor.NombreSubEspecialidad4 = OtherSpecialty4.Text;
            doctor.InstitutoSubEspecialidad4 = OtherSpecialty4School.Text;
            doctor.NombreSubEspecialidad5 = OtherSpecialty5.Text;
            doctor.InstitutoSubEspecialidad5 = OtherSpecialty5School.Text;
            doctor.NombreSubEspecialidad6 = OtherSpecialty6.Text;
            doctor.InstitutoSubEspecialidad6 = OtherSpecialty6School.Text;
            doctor.AcademiasSociedadesColegios1 = OtherSchool1.Text;
            doctor.AcademiasSociedadesColegios2 = OtherSchool2.Text;
            doctor.AcademiasSociedadesColegios3 = OtherSchool3.Text;
            doctor.AcademiasSociedadesColegios4 = OtherSchool4.Text;
            doctor.AcademiasSociedadesColegios5 = OtherSchool5.Text;
            doctor.AcademiasSociedadesColegios6 = OtherSchool6.Text;
            doctor.ReconocimientosPublicaciones1 = OtherAcknowledgment1.Text;
            doctor.ReconocimientosPublicaciones2 = OtherAcknowledgment2.Text;
            doctor.ReconocimientosPublicaciones3 = OtherAcknowledgment3.Text;
            doctor.ReconocimientosPublicaciones4 = OtherAcknowledgment4.Text;
            doctor.ReconocimientosPublicaciones5 = OtherAcknowledgment5.Text;
            doctor.ReconocimientosPublicaciones6 = OtherAcknowledgment6.Text;

            return doctor;
        }

        /// <summary>
        /// Picker event handler. It defers to CountryChangedAsync, so this path and the explicit
        /// call in LoadCountries run the same reload.
        /// </summary>
        private async void Country_SelectedIndexChanged(object sender, EventArgs e)
        {
            await CountryChangedAsync();
        }

        /// <summary>
        /// Regions are reloaded before currencies, and each is awaited, so both pickers are
        /// refreshed in turn for the same selected country.
        /// </summary>
        private async Task CountryChangedAsync()
        {
            await ReloadCountryRegionsAsync();
            await ReloadCurrenciesAsync();
        }

        /// <summary>
        /// Reloads CountryRegion for the selected country. The picker is disabled during the fetch
        /// and enabled again only when the list loads. On a fetch error, or with no country
        /// selected, it is reset and stays disabled.
        /// </summary>
        private async Task ReloadCountryRegionsAsync()
        {
            CountryRegion.IsEnabled = false;
            if (Country.SelectedItem is SimpleItemModel selectedItem)
            {
                var countryRegions = await ListsService.Instance.GetCountryRegionsAsync(selectedItem.Key);
                if (countryRegions.Exception != null)
                {
                    // The reset also clears the Country selection, so after a failed fetch a
                    // country has to be picked again.
                    ResetCountryRegionsPicker();

                    var message = string.IsNullOrEmpty(countryRegions.Exception.Message) ? ResValues.Error_CannotLoadRegionsForCountry : countryRegions.Exception.Message;
                    await DisplayAlert(ResValues.ErrorLabel, message, ResValues.ConfirmOK);
                }
                else
                {
                    // CountriesRegions is cleared and refilled in place rather than replaced.
                    CountriesRegions.Clear();
                    foreach (var item in countryRegions.Result)
                    {
                        CountriesRegions.Add(item);
                    }

                    // A previous selection whose Key is missing from the new list is dropped. For
                    // example, region key 7 selected under one country, followed by a country
                    // whose regions are keys 1 to 5, gives SelectedIndex -1.
                    if (CountryRegion.SelectedItem != null && !string.IsNullOrEmpty(CountryRegion.SelectedItem.ToString()) &&
                        !(CountriesRegions.Any(x => x.Key == ((SimpleItemModel)CountryRegion.SelectedItem).Key)))
                    {
                        CountryRegion.SelectedIndex = -1;
                    }

                    CountryRegion.ItemsSource = CountriesRegions;

                    // In update mode the region is chosen from CurrentDoctor's stored id, which
                    // after a rollback is the original id again. With no match the selection
                    // becomes null.
                    if (!CurrentDoctor.IsNew())
                    {
                        // Update
                        var regionItem = CountriesRegions.FirstOrDefault(x => x.Key == CurrentDoctor.Fk_Id_EstadoProvinciaDepartamento);
                        CountryRegion.SelectedItem = regionItem;

                        // The region snapshot is taken only once, for the same reason as LoadedCountry.
                        if (LoadedCountryRegion == null)
                        {
                            LoadedCountryRegion = regionItem;
                        }
                    }

                    CountryRegion.IsEnabled = true;
                }
            }
            else
            {
                ResetCountryRegionsPicker(); // Empty picker
            }
        }

        /// <summary>
        /// Follows the region reload pattern, with extra rules. An existing doctor's currency is
        /// matched on Value against Divisa, a lone currency is selected automatically, and the
        /// picker is editable only when there is more than one currency to choose from.
        /// </summary>
        private async Task ReloadCurrenciesAsync()
        {
            PriceCurrency.IsEnabled = false;
            if (Country.SelectedItem is SimpleItemModel selectedItem)
            {
                var priceCurrencies = await ListsService.Instance.GetCurrenciesAsync(selectedItem.Key);

                if (priceCurrencies.Exception != null)
                {
                    ResetCountryCurrenciesPicker();
                    var message = string.IsNullOrEmpty(priceCurrencies.Exception.Message) ? ResValues.Error_CannotLoadCurrenciesForCountry : priceCurrencies.Exception.Message;
                    await DisplayAlert(ResValues.ErrorLabel, message, ResValues.ConfirmOK);
                }
                else
                {
                    // Refilled in place, and a selection whose Key is not in the new list is
                    // cleared before the picker is bound.
                    Currencies.Clear();
                    foreach (var item in priceCurrencies.Result)
                    {
                        Currencies.Add(item);
                    }

                    if (PriceCurrency.SelectedItem != null && !string.IsNullOrEmpty(PriceCurrency.SelectedItem.ToString()) &&
                       !(Currencies.Any(x => x.Key == ((SimpleItemModel)PriceCurrency.SelectedItem).Key)))
                    {
                        PriceCurrency.SelectedIndex = -1;
                    }

                    PriceCurrency.ItemsSource = Currencies;

                    if (!CurrentDoctor.IsNew())
                    {
                        var currencyItem = Currencies.FirstOrDefault(x => x.Value == CurrentDoctor.Divisa);
                        PriceCurrency.SelectedItem = currencyItem;
                        // Like the country and region snapshots, the currency snapshot is taken
                        // once, so a refused location change rolls back to it.
                        LoadedPriceCurrency ??= currencyItem;
                    }

                    // With exactly one currency and nothing selected, that currency is selected
                    // and also becomes the snapshot, replacing any earlier one.
                    if (PriceCurrency.SelectedItem == null && Currencies.Count == 1)
                    {
                        var currencyItem = Currencies.First();
                        PriceCurrency.SelectedItem = currencyItem;
                        LoadedPriceCurrency = currencyItem;
                    }

                    // A count of 0 or 1 leaves the picker disabled. For example, a single currency
                    // is preselected and locked, while 3 currencies stay editable.
                    PriceCurrency.IsEnabled = Currencies.Count > 1;
                }
            }
            else
            {
                ResetCountryCurrenciesPicker(); // Empty picker
            }
        }

        /// <summary>
        /// Empties the region list and selection, and also sets Country to no selection.
        /// </summary>
        private void ResetCountryRegionsPicker()
        {
            CountriesRegions.Clear();
            // Items is locked once ItemsSource is set; clearing the bound list empties the picker then.
            if (CountryRegion.ItemsSource == null) CountryRegion.Items?.Clear();
            CountryRegion.SelectedIndex = -1;
            Country.SelectedIndex = -1;
        }

        /// <summary>
        /// Currency counterpart of the region reset, with the same side effect of clearing the
        /// Country selection. With no bound ItemsSource, the picker's own Items are cleared
        /// instead.
        /// </summary>
        private void ResetCountryCurrenciesPicker()
        {
            Currencies.Clear();
            if (PriceCurrency.ItemsSource == null) PriceCurrency.Items?.Clear();
            PriceCurrency.SelectedIndex = -1;
            Country.SelectedIndex = -1;
        }
    }
}
