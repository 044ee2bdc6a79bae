/*
 * Lets a user filter patients by country, region and city, shows the matches in a paged list, and
 * opens a new message to a chosen patient. The constructor selects the advanced-search tab and
 * starts two tasks without waiting for them: one resolves the user's country, and the other loads
 * the city and country lists. Loading countries preselects that resolved country and then loads
 * its regions, where the user's own region is preselected. A search reads the three pickers into a
 * SearchModel, fetches the first page, replaces the rows and keeps the model. The list's load-more
 * command reuses that model with an offset equal to the rows already shown. Service calls report
 * failure through an Exception on their result, which the page turns into an alert.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.Data.Core;
using Pelnelio.Data.Paciente;
using Pelnelio.Services;
using Pelnelio.Services.Lists;
using Pelnelio.Services.Search;
using Pelnelio.Services.Users;
using Pelnelio.Models;
using Pelnelio.ViewModels;
using Pelnelio.Views.Helpers;
using Pelnelio.Views.Messages;
using Syncfusion.ListView.XForms;
using Pelnelio.Languages;

namespace Pelnelio.Views
{
    public partial class SearchPatients : ContentPage
    {
        #region Overrides

        /// <summary>
        /// Exposes the public searchResultItems collection that the list binds to; the setter
        /// replaces the collection and raises a property change.
        /// </summary>
        public ObservableCollection<UserListItem> SearchResultItems
        {
            get {
                return this.searchResultItems;
            }
            set {
                this.searchResultItems = value;
                this.OnPropertyChanged(nameof(searchResultItems));
            }
        }
        /// <summary>
        /// Bound to the list's load-more action; its parameter is the SfListView itself, which
        /// LoadMoreItemsAsync reads and updates.
        /// </summary>
        public Command<object> LoadMoreItemsCommand { get; set; }
        public bool ShowInformationButton { get; set; }

        #endregion Overrides
        #region Fields

        /// <summary>
        /// Criteria of the last search that succeeded, reused unchanged by every load-more request;
        /// null until the first search succeeds.
        /// </summary>
        SearchModel _lastSearchModel;
        /// <summary>
        /// Rows asked for per request, both for a new search and for each further page.
        /// </summary>
        const int SearchResultsPageSize = 10;

        #endregion Fields

        #region Properties
        /// <summary>
        /// Country key used to preselect the country picker; 0 means no preselection.
        /// </summary>
        public int Id_Pais_User = 0;
        public ObservableCollection<SimpleItemModelString> Cities { get; set; } = new ObservableCollection<SimpleItemModelString>();
        public ObservableCollection<SimpleItemModel> Countries { get; set; } = new ObservableCollection<SimpleItemModel>();
        public ObservableCollection<SimpleItemModel> CountriesRegions { get; set; } = new ObservableCollection<SimpleItemModel>();
        public ObservableCollection<UserListItem> searchResultItems { get; set; } = new ObservableCollection<UserListItem>();
        #endregion Properties
        #region Methods
        public SearchPatients()
        {
            // The page is its own binding context, so XAML bindings resolve against the properties
            // above.
            BindingContext = this;
            ShowInformationButton = false;
            LoadMoreItemsCommand = new Command<object>(async x => await LoadMoreItemsAsync(x), CanLoadMoreItems);
            InitializeComponent();

            SearchLayout.IsVisible = true;
            SearchButtonsLayout.IsVisible = true;
            SetAdvancedSerach();
            // IdCountry and ReloadPageAsync run concurrently, so LoadCountries preselects using
            // whatever Id_Pais_User holds when the country list arrives.
            IdCountry();
            ReloadPageAsync();
        }

        bool canLoadMore = true;

        /// <summary>
        /// Further pages are offered only after a search has succeeded and the most recent page was
        /// not empty.
        /// </summary>
        bool CanLoadMoreItems(object obj) => canLoadMore && this._lastSearchModel != null;


        async Task ReloadPageAsync()
        {
            await this.LoadCities();
            await this.LoadCountries();
        }

        async Task IdCountry()
        {
            // Only a user with no stored country (key 0) triggers the geolocation lookup;
            // otherwise the stored country is used directly.
            if(App.AuthenticatedUser.User.Fk_Id_Pais == 0)
            {
                var countryIds = await UserService.Instance.GetIdCountryGeoAsync();
                // If several keys come back, the last one wins. If none come back, or the request
                // fails, Id_Pais_User stays 0 and no country is preselected.
                foreach (var idCountry in countryIds.Result ?? Enumerable.Empty<SimpleItemModel>())
                {
                    Id_Pais_User = idCountry.Key;
                }
                if (countryIds.Exception != null)
                {
                    await DisplayAlert(ResValues.InformationLabel, ResValues.Error_Location_Not_Registered, ResValues.ConfirmOK);
                }
            }
            else
            {
                Id_Pais_User = App.AuthenticatedUser.User.Fk_Id_Pais;
            }
        }
        async void ButtonSearch_Clicked(object sender, EventArgs e)
        {
            await this.SearchAsync(true);
        }

        /// <summary>
        /// On failure the error handler shows an alert but does not touch _lastSearchModel or the
        /// rows, so load-more keeps paging the previous search.
        /// </summary>
        async Task PerformSearchAsync(bool autoToggleSearchLayout)
        {
            // A picker with nothing selected sends the empty value of its blank first entry.
            var newModel = new SearchModel()
            {
                Country = ((SimpleItemModel)this.Country.SelectedItem)?.Key ?? 0,
                Region = ((SimpleItemModel)this.CountryRegion.SelectedItem)?.Key ?? 0,
                City = ((SimpleItemModelString)this.City.SelectedItem)?.Key ?? string.Empty,
            };

            // Offset 0 asks for the first page of SearchResultsPageSize rows.
            var result = await SearchService.Instance.SearchPatientsAsync(newModel, SearchResultsPageSize, 0);
            if (result.Exception != null)
            {
                // Falls back to the generic search-error text when the exception carries no
                // message.
                string message = String.IsNullOrEmpty(result.Exception.Message) ? ResValues.Error_CannotPerformDoctorsSearch : result.Exception.Message;
                Device.BeginInvokeOnMainThread(async () => {
                    IsBusy = false;
                    await DisplayAlert(ResValues.ErrorLabel, message, ResValues.ConfirmOK);
                    this.UpdateSearchResults(Enumerable.Empty<PacienteEntity>());
                });
                return;
            }

            _lastSearchModel = newModel;

            // An empty first page turns paging off at once; a non-empty one leaves it on until a
            // later page comes back empty.
            canLoadMore = result.Result.Any();

            // A new search replaces the rows of the last one, so paging counts only its own rows.
            SearchResultItems.Clear();
            this.UpdateSearchResults(result.Result);
            IsBusy = false;

            // After a search the field area is toggled, which collapses it when it was open so the
            // results get the space.
            if (autoToggleSearchLayout)
                await ToggleSearchLayoutAsync();
        }

        async Task LoadMoreItemsAsync(object obj)
        {
            if(_lastSearchModel == null)
                return;

            // Reads the list from the command parameter so its busy indicator and current item
            // count are available.
            SfListView listView = obj as SfListView;

            listView.IsBusy = true;

            var lastItems = (ObservableCollection<UserListItem>)listView.ItemsSource;

            // The offset is the number of rows already shown. With 10 rows present, the request
            // asks for rows 10 to 19. If it returns 4 rows, paging stays on, and the next request,
            // at offset 14, comes back empty and turns it off.
            MethodResult<IEnumerable<PacienteEntity>> result = await SearchService.Instance.SearchPatientsAsync(_lastSearchModel, SearchResultsPageSize, lastItems.Count);
            if (result.Exception != null)
            {
                string message = String.IsNullOrEmpty(result.Exception.Message) ? ResValues.Error_CannotPerformDoctorsSearch : result.Exception.Message;
                Device.BeginInvokeOnMainThread(async () => {
                    listView.IsBusy = false;
                    IsBusy = false;
                    await DisplayAlert(ResValues.ErrorLabel, message, ResValues.ConfirmOK);
                    this.UpdateSearchResults(Enumerable.Empty<PacienteEntity>());
                });
                return;
            }

            canLoadMore = result.Result.Any();

            this.UpdateSearchResults(result.Result);
            listView.IsBusy = false;
            IsBusy = false;
        }

        void UpdateSearchResults(IEnumerable<PacienteEntity> patientResultItems)
        {
            // Refresh starts at the last existing row. With 10 rows present and 10 added, rows 9
            // to 19 are refreshed; with an empty list and nothing added, the range passed is 0 to
            // -1.
            int startIndex = this.SearchResultItems.Any() ? this.SearchResultItems.Count - 1 : 0;

            foreach (var s in patientResultItems)
            {
                UserListItem listItem = new UserListItem()
                {
                    User = s,
                    UserId = s.Id,
                    UserFullName = s.FullName,
                    ShortDescription = PacienteHelper.GetDetallesUbicacion(s),
                }; 

                // The second argument to GetCachedPhoto is passed as true for every row.
                listItem.PhotoImage = UserService.Instance.GetCachedPhoto(s, true);

                this.SearchResultItems.Add(listItem);
			}

            this.ListViewResults.RefreshListViewItem(startIndex, this.SearchResultItems.Count - 1, true);
		}

        /// <summary>
        /// On failure this shows an alert and leaves the page, so Cities keeps its previous
        /// contents.
        /// </summary>
        async Task LoadCities()
        {
            Task<MethodResult<IEnumerable<SimpleItemModelString>>> citiesTask = ListsService.Instance.GetCitiesAsync();

            MethodResult<IEnumerable<SimpleItemModelString>> cities = await citiesTask;

            if (cities.Exception != null)
            {
                Device.BeginInvokeOnMainThread(async() =>
                {
                    await DisplayAlert(ResValues.ErrorLabel, ResValues.Error_CannotLoadCities, ResValues.ConfirmOK);
                    await Navigation.PopAsync();
                });

                return;
            }

            await Device.InvokeOnMainThreadAsync(() => {
                //limpiamos los campos
                Cities.Clear();
                // The blank first entry lets the user choose no city, which the search then sends
                // as an empty key.
                Cities.Add(new SimpleItemModelString { Key = string.Empty, Value = string.Empty });

                foreach (var c in cities.Result)
                {
                    Cities.Add(c);
                }

                // Picker changes run on the main thread because the list arrives after an await.
                City.ItemsSource = Cities;
            });

        }

        async Task LoadCountries()
        {
            Task<MethodResult<IEnumerable<CountrySimpleItemModel>>> countriesTask = ListsService.Instance.GetCountriesAsync();

            MethodResult<IEnumerable<CountrySimpleItemModel>> countries = await countriesTask;

            if (countries.Exception != null)
            {
                Device.BeginInvokeOnMainThread(async() =>
                {
                    await DisplayAlert(ResValues.ErrorLabel, ResValues.Error_CannotLoadCountries, ResValues.ConfirmOK);
                    await Navigation.PopAsync();
                });

                return;
            }

            await Device.InvokeOnMainThreadAsync(() => {
                //limpiamos los campos
                Countries.Clear();
                // The blank entry with key 0 stands for no country in the search model.
                Countries.Add(new CountrySimpleItemModel { Key = 0, Value = string.Empty });

                foreach (var c in countries.Result)
                {
                    Countries.Add(c);
                }

                Country.ItemsSource = Countries;

                if (Id_Pais_User != 0)
                {
                    // FirstOrDefault yields null when the resolved country is not in the list,
                    // which leaves the picker without a selection.
                    SimpleItemModel selectedItem = Countries.FirstOrDefault(x => x.Key == Id_Pais_User);
                    Country.SelectedItem = selectedItem;
                }
            });

            // Regions are loaded here only when a country ended up selected; otherwise the region
            // picker is left as it is.
            if (Country.SelectedItem != null)
            {
                await CountryChangedAsync();
            }
        }

        async void Country_SelectedIndexChanged(object sender, EventArgs e)
        {
            await CountryChangedAsync();
        }

        async Task CountryChangedAsync()
        {
            var selectedCountrySelectedItem = Country.SelectedItem;
            // Any entry from the list, the blank one included, casts to CountrySimpleItemModel;
            // only an empty selection gives null and resets the regions.
            CountrySimpleItemModel selectedCountry = selectedCountrySelectedItem as CountrySimpleItemModel;

            if (selectedCountry == null)
            {
                ResetCountryRegionsPicker();
                return;
            }

            Task<MethodResult<IEnumerable<SimpleItemModel>>> getRegionsTask = ListsService.Instance.GetCountryRegionsAsync(selectedCountry.Key);

            MethodResult<IEnumerable<SimpleItemModel>> countryRegions = await getRegionsTask;

            // On failure the region picker and the country selection are both cleared before the
            // message is shown.
            if (countryRegions.Exception != null)
            {
                ResetCountryRegionsPicker();

                Device.BeginInvokeOnMainThread(async() =>
                {
                    // Falls back to the generic region-error text when the exception message is
                    // blank.
                    string msg = string.IsNullOrWhiteSpace(countryRegions.Exception.Message) ? ResValues.Error_CannotLoadRegionsForCountry : countryRegions.Exception.Message;

                    await DisplayAlert(ResValues.ErrorLabel, msg, ResValues.ConfirmOK);
                });
            }
            else
            {
                await Device.InvokeOnMainThreadAsync(() => {
                    //limpiamos los campos
                    CountriesRegions.Clear();

                    // Unlike cities and countries, regions get no blank entry, so the region key
                    // is 0 only when nothing is selected.
                    foreach (var c in countryRegions.Result)
                    {
                        CountriesRegions.Add(c);
                    }

                    if (CountryRegion.SelectedItem != null)
                    {
                        // A region kept from an earlier country is dropped when its key is not
                        // among the new country's regions.
                        if (!string.IsNullOrEmpty(CountryRegion.SelectedItem.ToString()) && !CountriesRegions.Any(x => x.Key == ((SimpleItemModel)CountryRegion.SelectedItem).Key))
                        {
                            CountryRegion.SelectedIndex = -1;
                        }
                    }

                    CountryRegion.ItemsSource = CountriesRegions;

                    // A user with a stored region gets it preselected, or no selection if that key
                    // is not in this country's list. A user without one gets the first region, or
                    // nothing when the list is empty.
                    if (App.AuthenticatedUser?.User.Fk_Id_EstadoProvinciaDepartamento != 0)
                    {
                        SimpleItemModel selectedItem = CountriesRegions.FirstOrDefault(x => x.Key == App.AuthenticatedUser?.User.Fk_Id_EstadoProvinciaDepartamento);

                        CountryRegion.SelectedItem = selectedItem;
                    }
                    else
                    {
                        var firstOrDefault = CountriesRegions.FirstOrDefault();

                        CountryRegion.SelectedItem = firstOrDefault;
                    }
                });
            }
        }

        void ResetCountryRegionsPicker()
        {
            // Runs on the main thread because it is also called after awaited service calls.
            Device.BeginInvokeOnMainThread(() => {
                CountriesRegions.Clear();
                // Items is cleared directly only when no ItemsSource is bound; with a bound
                // source, clearing CountriesRegions already empties the picker.
                if (CountryRegion.ItemsSource == null) CountryRegion.Items?.Clear();
                CountryRegion.SelectedIndex = -1;
                Country.SelectedIndex = -1;
            });
        }

        void SetActiveButton(Button activeButton, BoxView activeBoxView)
        {
            // First resets both tab buttons and their underline boxes to the inactive look, then
            // marks only the given pair with the accent colour.
            Color nonActiveColor = AdvancedSearchButton.TextColor = SearchByNameButton.TextColor = Color.FromHex("#B2BABB");

            AdvancedSearchButton.BackgroundColor = SearchByNameButton.BackgroundColor = Color.White;
            AdvancedSearchButton.BorderColor = SearchByNameButton.BorderColor = Color.White;
            AdvancedSearchButton.BorderWidth = SearchByNameButton.BorderWidth = 0;
            AdvancedSearchButton.CornerRadius = SearchByNameButton.CornerRadius = 0;
            B_AdvancedSearchButton.Color = B_SearchByNameButton.Color = B_AdvancedSearchButton.BackgroundColor = B_SearchByNameButton.BackgroundColor = Color.White;

            activeButton.BackgroundColor = Color.White;
            activeButton.TextColor = Color.FromHex("#30abd0");
            activeBoxView.Color = Color.FromHex("#30abd0");
        }

        void AdvancedSearchButton_Clicked(object sender, EventArgs e)
        {
            SetAdvancedSerach();
        }
        /// <summary>
        /// The advanced fields and the by-name field are shown one at a time; this shows the
        /// advanced ones and marks their tab.
        /// </summary>
        void SetAdvancedSerach()
        {
            SearchByNameLayout.IsVisible = false;
            AdvancedSearchFieldsLayout.IsVisible = true;

            SetActiveButton(AdvancedSearchButton, B_AdvancedSearchButton);
        }

        void SearchByNameButton_Clicked(object sender, EventArgs e)
        {
            // Mirror of SetAdvancedSerach for the by-name tab.
            AdvancedSearchFieldsLayout.IsVisible = false;
            SearchByNameLayout.IsVisible = true;

            SetActiveButton(SearchByNameButton, B_SearchByNameButton);
        }

        async void ShowCollapseSearchLayoutButton_Clicked(object sender, EventArgs e)
        {
            await ToggleSearchLayoutAsync();
        }

        async Task ToggleSearchLayoutAsync()
        {
            // The button stays disabled during the 250 ms rotation, so overlapping toggles cannot
            // mix up its state.
            ShowCollapseSearchLayoutButton.IsEnabled = false;
            // The fields are made visible before the animation and hidden, if needed, only after
            // it ends.
            SearchFieldsLayout.IsVisible = true;

            // RotationX 0 means the fields are open. The first call rotates to 180 and hides them
            // with margin 10; the next call sees 180, rotates back to 0 and shows them with margin
            // 3.
            bool hide = ShowCollapseSearchLayoutButton.RotationX == 0;

            await ShowCollapseSearchLayoutButton.RotateXTo(hide ? 180 : 0, 250);

            await Device.InvokeOnMainThreadAsync(() =>
            {
                ShowCollapseSearchLayoutButton.Margin = hide ? 10 : 3;
                SearchFieldsLayout.IsVisible = !hide;
                ShowCollapseSearchLayoutButton.IsEnabled = true;
            });
        }
        async void NewMessageButton_Clicked(object sender, EventArgs e)
        {
            IsBusy = true;

            // The tapped button sits inside a list row; the row's data item is the patient it
            // belongs to.
            var senderElement = (Element)sender;
            var listViewItem = ListViewHelper.GetParent<ListViewItem>(senderElement);
            var userItem = ListViewHelper.GetDataItem<UserListItem>(listViewItem);

            // The signed-in user goes in as the doctor, the row's patient as recipient, and the
            // send time is the current local time.
            MessageModel newMessageModel = new MessageModel()
            {
                Fk_Id_Doctor = App.AuthenticatedUser.User.Id,
                Recipient = userItem.UserFullName,
                Email = userItem.User.Email,
                Fk_Id_Paciente = userItem.UserId,
                Date = DateTime.Now
            };

            NewMessagePage newMessagePage = new NewMessagePage(newMessageModel, false);

            newMessagePage.Content.BackgroundColor = newMessagePage.BackgroundColor = Color.White;
            // The page is wrapped in a NavigationPage so the modal has its own navigation stack;
            // busy is cleared once the push completes.
            await Navigation.PushModalAsync(new NavigationPage(newMessagePage));

            IsBusy = false;
        }
		#endregion Methods
	}
}
