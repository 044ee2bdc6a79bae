/*
 * Drives the doctor search page's controls. It switches between simple, advanced and by-name
 * search modes, keeps the virtual and physical radios mutually exclusive, and reloads a country's
 * regions and price-filter currency when the country or appointment kind changes. It also
 * collapses the search fields and opens a doctor's detail on tap. The handlers share the Country
 * and CountryRegion pickers, the CountriesRegions collection, VirtualChatRadio and
 * _lastSearchModel. LoadPriceFilter reads AdvancedSearchFieldsLayout.IsVisible, so mode switches
 * set visibility before calling it.
 */
using Pelnelio.Models;
using Pelnelio.Languages;
using Pelnelio.Services;
using Pelnelio.Services.Lists;
using Pelnelio.Services.Users;
using Pelnelio.ViewModels;
using Pelnelio.Views.Doctor;
using Newtonsoft.Json;
using Syncfusion.ListView.XForms;
using Syncfusion.XForms.TextInputLayout;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Pelnelio.Views
{
    public partial class SearchDoctors : ContentPage
    {
		/// <summary>
		/// With no country selected, hides the price range and clears both pickers; otherwise
		/// refreshes the price hints and fetches the selected country's regions, whose wrapper
		/// carries either an Exception or a Result.
		/// </summary>
		private async Task CountryChangedAsync()
        {

            var selectedItem = Country.SelectedItem as CountrySimpleItemModel;

            if (selectedItem == null)
            {
                PriceRangeLayout.IsVisible = false;
                ResetCountryRegionsPicker();
                return;
            }

            LoadPriceFilter();
            var countryRegions = await ListsService.Instance.GetCountryRegionsAsync(selectedItem.Key);

            if (countryRegions.Exception != null)
            {
				ResetCountryRegionsPicker();
				Device.BeginInvokeOnMainThread(async () =>
				{
					// A blank exception message falls back to the localized generic error.
					var message = string.IsNullOrWhiteSpace(countryRegions.Exception.Message) ? ResValues.Error_CannotLoadRegionsForCountry : countryRegions.Exception.Message;
					await DisplayAlert(ResValues.ErrorLabel, message, ResValues.ConfirmOK);
				});
			} else
            {
				await Device.InvokeOnMainThreadAsync(() =>
				{
					// The list is rebuilt on every call; in virtual mode an entry with Key 0 is
					// put first, so region choices differ between virtual and physical.
					CountriesRegions.Clear();
					// Add by defautl
					if (VirtualChatRadio.IsChecked)
					{
						var key = DefaultCountrieRegionKey;
						CountriesRegions.Add(new SimpleItemModel { Key = 0, Value = key });
					}

					foreach (var countryRegion in countryRegions.Result)
					{
						CountriesRegions.Add(countryRegion);
					}

					// A previous selection whose key is absent from the new list is dropped, so it
					// does not stay pointing at another country's region.
					if (CountryRegion.SelectedItem != null && !string.IsNullOrEmpty(CountryRegion.SelectedItem.ToString()) && !CountriesRegions.Any(x => x.Key == (CountryRegion.SelectedItem as SimpleItemModel).Key))
					{
						CountryRegion.SelectedIndex = -1;
					}


					CountryRegion.ItemsSource = CountriesRegions;




					// In physical mode with a non-zero user region, that region is preselected.
					// Otherwise the Key 0 entry is chosen, which exists only in virtual mode. With
					// no authenticated user, the null-conditional gives null, which is not equal
					// to 0, so the first branch runs.
					if (App.AuthenticatedUser?.User.Fk_Id_EstadoProvinciaDepartamento != 0 &&  !VirtualChatRadio.IsChecked)
					{
						CountryRegion.SelectedItem = CountriesRegions.FirstOrDefault(x => x.Key == App.AuthenticatedUser?.User.Fk_Id_EstadoProvinciaDepartamento);
					} else
					{
						CountryRegion.SelectedItem = CountriesRegions.FirstOrDefault(x => x.Key == 0);
					}

				});
			}
        }

        private void LoadPriceFilter()
        {
            if (AdvancedSearchFieldsLayout.IsVisible && Country.SelectedItem is CountrySimpleItemModel selectedItem)
            {
                // Virtual appointments in a country that does not accept the PayPal currency are
                // priced in the default currency; all other cases use the country's own currency.
                var divisa = (VirtualChatRadio.IsChecked && !selectedItem.AceptaDivisaPayPal) ? GlobalHelpers.DefaultDivisa : selectedItem.Divisa;

                this.MinPriceLayout.Hint = ResValues.MinPrice + $" ({divisa})";
                this.MaxPriceLayout.Hint = ResValues.MaxPrice + $" ({divisa})";
                // The price range shows only in advanced search with a country, in its currency.
                this.PriceRangeLayout.IsVisible = true;
            }
            else
            {
                this.PriceRangeLayout.IsVisible = false;
            }

        }

		/// <summary>
		/// Posted to the main thread without waiting, so it runs after the caller has already
		/// returned.
		/// </summary>
		private void ResetCountryRegionsPicker()
		{
            Device.BeginInvokeOnMainThread(() =>
            {
                this.CountriesRegions.Clear();
                // Items is edited directly only when no ItemsSource is bound.
                if (this.CountryRegion.ItemsSource == null) this.CountryRegion.Items?.Clear();
                this.CountryRegion.SelectedIndex = -1;
                this.Country.SelectedIndex = -1;
            }
            );
        }

        /// <summary>
        /// Stamps the tapped doctor with the page's TitleSearch and raises DoctorSelected with the
        /// search mode and last appointment type. A subscriber can set PreventDefault to stop the
        /// built-in navigation; with no subscriber the page always opens DoctorDetail.
        /// </summary>
        private async void ListViewResults_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            if (e.ItemData == null)
                return;

            var doctorListItem = (UserListItem)e.ItemData;
			doctorListItem.DoctorResultItem.Doctor.TitleSearch = this.TitleSearch;
			if (this.DoctorSelected != null)
            {
                var args = new DoctorSelectedEventArgs(doctorListItem, this._searchMode, this._lastSearchModel?.AppointmentType);
                this.DoctorSelected?.Invoke(this, args);

                if (!args.PreventDefault)
                {
                    await this.Navigation.PushAsync(new DoctorDetail(GetAppointmentType(), new DoctorDetailModel(doctorListItem.DoctorResultItem.Doctor, doctorListItem.DoctorResultItem.Rating)));
                }
            }
            else await this.Navigation.PushAsync(new DoctorDetail(GetAppointmentType(), new DoctorDetailModel(doctorListItem.DoctorResultItem.Doctor, doctorListItem.DoctorResultItem.Rating)));
        }

        /// <summary>
        /// Every tab is reset to grey text and a white underline first, then only the active one is
        /// coloured; reversing the order would leave the active tab grey.
        /// </summary>
        private void SetActiveButton(Button activeButton, BoxView activeBoxView)
        {
            var boxViews = new[]
            {
                this.B_SimpleSearchButton,
                this.B_AdvancedSearchButton,
                this.B_SearchByNameButton
            };

            var allButtons = new[]
            {
                this.SimpleSearchButton,
                this.AdvancedSearchButton,
                this.SearchByNameButton
            }.ToList();

            foreach (var btn in allButtons)
            {
                btn.TextColor = Color.FromHex("#B2BABB"); 
                btn.BackgroundColor = Color.White;
                btn.BorderColor = Color.White;
                btn.BorderWidth = 0;
                btn.CornerRadius = 0;
            }

            foreach (var box in boxViews)
            {
                box.Color = Color.White;
            }

            activeButton.BackgroundColor = Color.White;
            activeButton.TextColor = Color.FromHex("#30abd0");
            activeBoxView.Color = Color.FromHex("#30abd0");
        }

        private void SimpleSearchButton_Clicked(object sender, EventArgs e)
        {
            SetSimpleSearchMode();
        }

        /// <summary>
        /// Simple mode hides the advanced, by-name and price sections and shows the
        /// appointment-type search button in place of the general search button.
        /// </summary>
        private void SetSimpleSearchMode()
        {
            this.PriceRangeLayout.IsVisible = this.SearchByNameLayout.IsVisible = this.AdvancedSearchFieldsLayout.IsVisible = false;
            this.SimpleSearchLayout.IsVisible = true;
            this.AppointmentTypeLayout.IsVisible = true;
            this.ButtonSearchAppointmentType.IsVisible = true;
            this.ButtonSearch.IsVisible = false;

            SetActiveButton(this.SimpleSearchButton, this.B_SimpleSearchButton);
        }

        private void AdvancedSearchButton_Clicked(object sender, EventArgs e)
        {
            this.SearchByNameLayout.IsVisible = false;
            // Advanced mode shows the simple fields plus the advanced ones; LoadPriceFilter runs
            // after this so it sees the advanced layout as visible and can show the price range.
            this.SimpleSearchLayout.IsVisible = this.AdvancedSearchFieldsLayout.IsVisible = true;
            this.AppointmentTypeLayout.IsVisible = true;
            this.ButtonSearchAppointmentType.IsVisible = true;
            this.ButtonSearch.IsVisible = false;

            this.LoadPriceFilter();

            SetActiveButton(this.AdvancedSearchButton, this.B_AdvancedSearchButton);
        }

        private void SearchByNameButton_Clicked(object sender, EventArgs e)
        {
            // By-name search hides every other section, including the appointment-type button.
            this.PriceRangeLayout.IsVisible = this.AdvancedSearchFieldsLayout.IsVisible = this.AppointmentTypeLayout.IsVisible = this.SimpleSearchLayout.IsVisible = false;
            this.SearchByNameLayout.IsVisible = true;
            this.ButtonSearchAppointmentType.IsVisible = false;

            SetActiveButton(this.SearchByNameButton, this.B_SearchByNameButton);
        }

        private async void ShowCollapseSearchLayoutButton_Clicked(object sender, EventArgs e)
        {
            await ToggleSearchLayoutAsync();
        }

        /// <summary>
        /// The button is disabled for the duration of the animation so taps cannot overlap.
        /// RotationX 0 means expanded, so a tap collapses: the button rotates to 180 over 250 ms,
        /// its margin becomes SearchResultsPageSize, and the fields are hidden. The next tap
        /// rotates back to 0 with margin 3.
        /// </summary>
        private async Task ToggleSearchLayoutAsync()
        {
            this.ShowCollapseSearchLayoutButton.IsEnabled = false;
            this.SearchFieldsLayout.IsVisible = true; // Always make the search layout visible so the collapse can be made

            bool hide = this.ShowCollapseSearchLayoutButton.RotationX == 0;
            await this.ShowCollapseSearchLayoutButton.RotateXTo(hide ? 180 : 0, 250);

            await Device.InvokeOnMainThreadAsync(() =>
            {
                this.ShowCollapseSearchLayoutButton.Margin = hide ? SearchResultsPageSize : 3;
                this.SearchFieldsLayout.IsVisible = !hide; // Make the layout visible or hide it depending on the expand or collapse state
                this.ShowCollapseSearchLayoutButton.IsEnabled = true;
            });
        }

        private void Specialty_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Reruns the search only after one has already been made, refreshing whether load-more
            // can execute.
            if (_lastSearchModel != null)
            {
                LoadMoreItemsCommand.ChangeCanExecute();
                this.ButtonSearch_Clicked(this.ButtonSearch, EventArgs.Empty);
            }
        }

        private void ExternalChatOrPhysicalRadio_CheckedChanged(object sender, EventArgs e)
        {
            // Setting the other radio to the opposite value fires that radio's handler, keeping
            // exactly one checked.
            this.VirtualChatRadio.IsChecked = !this.ExternalChatOrPhysicalRadio.IsChecked;
            this.LoadPriceFilter();

            if(ExternalChatOrPhysicalLabel.Text == ResValues.PhysicalAppointmentChoice && ExternalChatOrPhysicalRadio.IsChecked)
            {
                // Regions are reloaded because the virtual-only Key 0 entry must be added or
                // removed; the task is not awaited.
                this.CountryChangedAsync();
            }
        }

        private void VirtualChatRadio_CheckedChanged(object sender, EventArgs e)
        {
            this.ExternalChatOrPhysicalRadio.IsChecked = !this.VirtualChatRadio.IsChecked;
            this.LoadPriceFilter();

            if (VirtualChatLabel.Text == ResValues.Virtual && VirtualChatRadio.IsChecked)
            {
                this.CountryChangedAsync();
            }
        }
        private void VirtualTapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // Tapping the label checks the radio, which fires its CheckedChanged handler when the
            // value changes; the price hints are then refreshed again.
            VirtualChatRadio.IsChecked = true;
            LoadPriceFilter();
        }

        private void ExternalChatOrPhysicalTapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            ExternalChatOrPhysicalRadio.IsChecked = true;
            LoadPriceFilter();
        }
    }
}
