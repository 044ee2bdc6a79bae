/*
 * A doctor search page with three behaviours, picked by the search mode passed to the constructor.
 * MyDoctors mode hides the search controls and lists the patient's own doctors. Chat mode, and any
 * other mode, load the city, specialty and country lists, and Chat mode then runs a first search.
 * Every result set is turned into UserListItem rows that are appended to SearchResultItems.
 * LoadMoreItemsCommand pages further results ten at a time, using _lastSearchModel and the current
 * row count as the offset. The constructor starts the async loads without awaiting them, and the
 * list loads apply their changes on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Pelnelio.Models;
using Pelnelio.Services.Lists;
using Pelnelio.Services.Search;
using Pelnelio.Services.Users;
using Pelnelio.ViewModels;
using Pelnelio.Languages;
using Syncfusion.ListView.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Pelnelio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchDoctors : ContentPage
    {
        /// <summary>
        /// Holds the model of the last search, if any. While it is null, CanLoadMoreItems refuses
        /// paging, LoadMoreItemsAsync returns at once and GetAppointmentType gives null.
        /// </summary>
        private SearchModel _lastSearchModel;

        public ObservableCollection<SimpleItemModelString> Cities { get; set; } = new ObservableCollection<SimpleItemModelString>();
        public ObservableCollection<SimpleItemModelString> Specialties { get; set; } = new ObservableCollection<SimpleItemModelString>();
        public ObservableCollection<SimpleItemModel> Countries { get; set; } = new ObservableCollection<SimpleItemModel>();
        public ObservableCollection<SimpleItemModel> CountriesRegions { get; set; } = new ObservableCollection<SimpleItemModel>();

        /// <summary>
        /// SearchResultItems reads and writes this backing collection. Rows are only ever appended
        /// to it, never replaced, by UpdateSearchResults.
        /// </summary>
        public ObservableCollection<UserListItem> searchResultItems { get; set; } = new ObservableCollection<UserListItem>();

        public ObservableCollection<UserListItem> SearchResultItems
        {
            get { return searchResultItems; }
            set
            {
                searchResultItems = value;
                OnPropertyChanged(nameof(searchResultItems));
            }
        }

        public Command<object> LoadMoreItemsCommand { get; set; }
        /// <summary>
        /// Starts false, so paging is blocked until it is set true. LoadMoreItemsAsync sets it to
        /// whether the page it just fetched held any rows, so the first empty page stops further
        /// paging.
        /// </summary>
        private bool canLoadMore = false;
        /// <summary>
        /// Number of rows requested per page. The offset sent with each request is the number of
        /// rows already shown.
        /// </summary>
        private const int SearchResultsPageSize = 10;
        /// <summary>
        /// A value of 0 means no country is known. IdCountry fills this field, and LoadCountries
        /// reads it to preselect a country; while it is still 0 there, no country is preselected.
        /// </summary>
        public int Id_Pais_User = 0;
        private string DefaultSpeciality;
        private string DefaultCountrieRegionKey;
        /// <summary>
        /// Holds the numeric value of the search mode, set once in the constructor.
        /// </summary>
        public int TitleSearch = 0;

        /// <summary>
        /// Indica si se muestra el botón de información al lado de las tarifas de los doctores.
        /// </summary>
        public bool ShowInformationButton { get; set; }

        public event EventHandler<DoctorSelectedEventArgs> DoctorSelected;
        private readonly SearchMode _searchMode;

        #region AppointmentType
        /// <summary>
        /// Maps the last search's type to an appointment type. No search, or no type, gives null;
        /// Physical gives Physical; any other value gives Virtual.
        /// </summary>
        private AppointmentType? GetAppointmentType()
        {
            return _lastSearchModel?.AppointmentType == null ? (AppointmentType?)null : _lastSearchModel.AppointmentType == SearchAppointmentType.Physical ? AppointmentType.Physical : AppointmentType.Virtual;
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Pelnelio.Views.SearchDoctors" /> class.
        /// </summary>
        /// <param name="searchMode">Search mode.</param>
        /// <param name="onlyLastMonth">Only last month.</param>
        /// <param name="preselectVirtual">Preselect virtual.</param>
        public SearchDoctors(SearchMode searchMode, bool onlyLastMonth, bool preselectVirtual = true)
        {
            // The page is its own binding source, so XAML bindings resolve against the collections
            // and properties declared here.
            BindingContext = this;
            ShowInformationButton = false;

            // The list view passes itself as the command parameter. Execution goes to
            // LoadMoreItemsAsync, which needs that SfListView, and can-execute is
            // CanLoadMoreItems.
            LoadMoreItemsCommand = new Command<object>(async (x) => await LoadMoreItemsAsync(x), (b) => { return CanLoadMoreItems(b); });

            InitializeComponent();
            _searchMode = searchMode;
            TitleSearch = (int)_searchMode;
            IdCountry();

            if (preselectVirtual)
            {
                VirtualChatRadio.IsChecked = true;
                ExternalChatOrPhysicalRadio.IsChecked = false;
            }
            else
            {
                VirtualChatRadio.IsChecked = false;
                ExternalChatOrPhysicalRadio.IsChecked = true;
            }

            // MyDoctors mode shows a fixed list, so the search layout is hidden and paging is
            // turned off with LoadMoreOption.None.
            if (_searchMode == SearchMode.MyDoctors)
            {
                Title = ResValues.HomeMenuItemType_MyDoctors;
                SearchLayout.IsVisible = false;
                IsBusy = true;
                Padding = new Thickness(0, 20, 0, 0);
                ListViewResults.LoadMoreOption = LoadMoreOption.None;
                // Not awaited inside the constructor; IsBusy stays true until UpdateDoctorsList
                // clears it, or until a failed load shows its error.
                LoadMyDoctors(onlyLastMonth);
            }
            else
            {
                // Chat and the other search modes differ in three ways: whether the search buttons
                // are shown, which label names the non-virtual choice, and whether a first search
                // runs after the lists load.
                if (_searchMode == SearchMode.Chat)
                {
                    SearchLayout.IsVisible = true;
                    SearchButtonsLayout.IsVisible = false;
                    SetSimpleSearchMode();
                    AppointmentTypeLayout.IsVisible = true;
                    ButtonSearchAppointmentType.IsVisible = true;
                    ButtonSearch.IsVisible = false;
                    ExternalChatOrPhysicalLabel.Text = ResValues.ExternalChatChoice;
                    // Warns a non-doctor user whose profile has no country. The alert is not
                    // awaited, so the list loading below starts at the same time.
                    if (App.AuthenticatedUser?.User.Fk_Id_Pais == 0 && App.AuthenticatedUser?.User.IsDoctor() == false)
                    {
                        DisplayAlert(ResValues.InformationLabel, ResValues.Error_Location_Not_Registered, ResValues.ConfirmOK);
                    }

                    // Started without awaiting, like ReloadPageAsync in the other branch; any
                    // exception it throws is not observed here.
                    ReloadPageForChatAsync();
                }
                else
                {
                    SearchLayout.IsVisible = true;
                    SearchButtonsLayout.IsVisible = true;
                    SetSimpleSearchMode();
                    AppointmentTypeLayout.IsVisible = true;
                    ButtonSearchAppointmentType.IsVisible = true;
                    ButtonSearch.IsVisible = false;
                    ExternalChatOrPhysicalLabel.Text = ResValues.PhysicalAppointmentChoice;
                    ReloadPageAsync();
                }
            }
        }

        /// <summary>
        /// Detaches the specialty handler while the lists load and the first search runs, so the
        /// default specialty that LoadSpecialties selects does not fire it. The handler is attached
        /// again only after both awaits finish.
        /// </summary>
        private async Task ReloadPageForChatAsync()
        {
            Specialty.SelectedIndexChanged -= Specialty_SelectedIndexChanged;
            await ReloadPageAsync();
            // Runs a search with false, where the search button passes true.
            await SearchAsync(false);
            Specialty.SelectedIndexChanged += Specialty_SelectedIndexChanged;
        }

        /// <summary>
        /// A null Result counts as failure. The error alert shows the exception message when there
        /// is one, otherwise a generic text, and IsBusy is cleared first so the busy indicator is
        /// gone while the alert is shown.
        /// </summary>
        private async Task LoadMyDoctors(bool onlyLastMonth)
        {
            var result = await SearchService.Instance.GetDoctorsForPatientAsync(onlyLastMonth);
            if (result.Result == null)
            {
                IsBusy = false;
                await DisplayAlert(ResValues.ErrorLabel, string.IsNullOrEmpty(result.Exception?.Message) ? ResValues.CannotLoadDoctors : result.Exception.Message, ResValues.ConfirmOK);
                return;
            }

            UpdateDoctorsList(result);
        }

        /// <summary>
        /// Full mode, not limited to the last month, and with the virtual option preselected by the
        /// default argument.
        /// </summary>
        public SearchDoctors() : this(SearchMode.Full, false)
        {
        }

        /// <summary>
        /// Both conditions must hold: a stored search to repeat, and a previous page that was not
        /// empty.
        /// </summary>
        private bool CanLoadMoreItems(object obj)
        {
            return canLoadMore && _lastSearchModel != null;
        }

        /// <summary>
        /// The lists are loaded one after another, with countries last. LoadCountries may then call
        /// CountryChangedAsync once the other lists have finished loading.
        /// </summary>
        private async Task ReloadPageAsync()
        {
            await LoadCities();
            await LoadSpecialties();
            await LoadCountries();
        }

        private async void ButtonSearch_Clicked(object sender, EventArgs e)
        {
            await SearchAsync(true);
        }

        /// <summary>
        /// Result must not be null here; LoadMyDoctors returns before this call when it is.
        /// </summary>
        private void UpdateDoctorsList(MethodResult<IEnumerable<DoctorResultItem>> result)
        {
            UpdateSearchResults(result.Result);
            // The inner assignment sets list visibility to whether any doctor came back, and
            // NoResultsLayout takes the opposite. With zero doctors, for example, the list is
            // hidden and the no-results layout is shown.
            NoResultsLayout.IsVisible = !(ListViewResults.IsVisible = result.Result.Any());
            IsBusy = false;
        }

        /// <summary>
        /// Fetches the next page of the last search and appends it to the rows already shown.
        /// </summary>
        private async Task LoadMoreItemsAsync(object obj)
        {
            if (_lastSearchModel == null)
                return;

            var listView = obj as SfListView;
            listView.IsBusy = true;
            var lastItems = (ObservableCollection<UserListItem>)listView.ItemsSource;

            // The offset is the count already shown. With 20 rows on screen, for example, this
            // asks for 10 rows starting at 20.
            var result = await SearchService.Instance.SearchDoctorsAsync(_lastSearchModel, SearchResultsPageSize, lastItems.Count);
            if (result.Exception != null)
            {
                var message = string.IsNullOrEmpty(result.Exception.Message) ? ResValues.Error_CannotPerformDoctorsSearch : result.Exception.Message;
                // On failure, the busy flags are cleared and the alert is shown on the main
                // thread. The empty update adds no rows, but it still refreshes the list, and
                // canLoadMore keeps its previous value.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    listView.IsBusy = false;
                    this.IsBusy = false;
                    await this.DisplayAlert(ResValues.ErrorLabel, message, ResValues.ConfirmOK);
                    UpdateSearchResults(Enumerable.Empty<DoctorResultItem>());
                });
                return;
            }

            // An empty page sets canLoadMore to false, which stops further paging until it is set
            // true again.
            this.canLoadMore = result.Result.Any();
            UpdateSearchResults(result.Result);
            listView.IsBusy = false;
            this.IsBusy = false;
        }

        /// <summary>
        /// Converts doctor results to rows, appends them, then refreshes only the affected range of
        /// the list view.
        /// </summary>
        private void UpdateSearchResults(IEnumerable<DoctorResultItem> doctorResultItems)
        {
            // The refresh starts at the last existing row, or at 0 for an empty list. With 10
            // rows, for example, startIndex is 9 and, after 10 more are added, rows 9 to 19 are
            // refreshed.
            var startIndex = this.SearchResultItems.Any() ? this.SearchResultItems.Count - 1 : 0;

            foreach (var item in doctorResultItems)
            {
                var listItem = new UserListItem
                {
                    DoctorResultItem = item,
                    UserFullName = item.Doctor.FullName,
                    ShortDescription = item.Specialties,
                    Rating = item.Rating.ExactBalance,
                    RatingDescription = string.Format(ResValues.RatingTotalVotesFormat, item.Rating.VotesCount)
                };

                // When the name search is hidden, each row gets one price that matches the chosen
                // appointment type: the virtual radio wins, then Chat mode's external chat price,
                // then the physical price.
                if (!SearchByNameLayout.IsVisible)
                {
                    listItem.Price = VirtualChatRadio.IsChecked ? item.VirtualPriceShort : _searchMode == SearchMode.Chat ? item.ExternalChatPriceShort : item.Price;
                }
                else
                {
                    // With the name search shown, all three prices are filled, except in Chat
                    // mode, where all three are null.
                    listItem.Price = _searchMode == SearchMode.Chat ? null : item.Price;
                    listItem.VirtualPrice = _searchMode == SearchMode.Chat ? null : item.VirtualPrice;
                    listItem.ExternalChatPrice = _searchMode == SearchMode.Chat ? null : item.ExternalChatPrice;
                }

                listItem.PhotoImage = UserService.Instance.GetCachedPhoto(item.Doctor, true);
                SearchResultItems.Add(listItem);
            }

            this.ListViewResults.RefreshListViewItem(startIndex, SearchResultItems.Count - 1, true);
        }

        /// <summary>
        /// A failed load shows an error and then closes the page, but only if it is still on the
        /// navigation stack. The alert is queued without awaiting, so this method returns at once
        /// and the caller goes on to the next list.
        /// </summary>
        private async Task LoadCities()
        {
            var result = await ListsService.Instance.GetCitiesAsync();
            var cities = result;
            if (cities.Exception != null)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await this.DisplayAlert(ResValues.ErrorLabel, ResValues.Error_CannotLoadCities, ResValues.ConfirmOK);
                    if (this.Navigation.NavigationStack.Contains(this)) await this.Navigation.PopAsync();
                });
            }
            else
            {
                // Awaited, so the rebuilt list and the picker's ItemsSource are set before the
                // next list starts loading.
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    // Limpio la lista para permitir recargarla de nuevo
                    Cities.Clear();
                    // Index 0 always holds an empty-key entry, so fetched cities start at index 1.
                    Cities.Add(new SimpleItemModelString
                    {
                        Key = string.Empty,
                        Value = string.Empty
                    });
                    foreach (var item in cities.Result)
                    {
                        Cities.Add(item);
                    }

                    City.ItemsSource = Cities;
                });
            }
        }

        private async Task LoadSpecialties()
        {
            var result = await ListsService.Instance.GetSpecialtiesAsync();
            var specialties = result;
            if (specialties.Exception != null)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await this.DisplayAlert(ResValues.ErrorLabel, ResValues.Error_CannotLoadSpecialties, ResValues.ConfirmOK);
                    if (this.Navigation.NavigationStack.Contains(this)) await this.Navigation.PopAsync();
                });
            }
            else
            {
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    // Limpio la lista para permitir recargarla de nuevo
                    Specialties.Clear();

                    // The first entry uses DefaultSpeciality as both key and value, and it is the
                    // entry selected when nothing is selected yet.
                    var defaultSpecialtyKey = DefaultSpeciality;

                    Specialties.Add(new SimpleItemModelString
                    {
                        Key = defaultSpecialtyKey,
                        Value = defaultSpecialtyKey
                    });

                    // Chat mode adds an entry that accepts any specialty, placed directly after
                    // the default entry and before the fetched ones.
                    if (_searchMode == SearchMode.Chat)
                    {
                        Specialties.Add(new SimpleItemModelString
                        {
                            Key = ResValues.ChatAppointmentAnyoneType,
                            Value = ResValues.ChatAppointmentAnyoneType
                        });
                    }

                    foreach (var item in specialties.Result)
                        Specialties.Add(item);

                    Specialty.ItemsSource = Specialties;
                    // An existing selection is kept across reloads, and only an empty selection
                    // falls back to the default entry.
                    if (Specialty.SelectedItem == null)
                    {
                        Specialty.SelectedItem = Specialties.FirstOrDefault(x => x.Key == defaultSpecialtyKey);
                    }
                });
            }
        }

        //Obtenemos el IdCountry del Usuario
        private async Task IdCountry()
        {
            // A profile with no country falls back to a location-based lookup. If that lookup
            // fails, Id_Pais_User stays 0 and an information alert is shown.
            if (App.AuthenticatedUser.User.Fk_Id_Pais == 0)
            {
                var countryIds = await UserService.Instance.GetIdCountryGeoAsync();

                // If several entries come back, the last key wins; a failed request brings none.
                foreach (var item in countryIds.Result ?? Enumerable.Empty<SimpleItemModel>())
                    Id_Pais_User = item.Key;

                if (countryIds.Exception != null)
                {
                    await this.DisplayAlert(ResValues.InformationLabel, ResValues.Error_Location_Not_Registered, ResValues.ConfirmOK);
                }
            }
            else
            {
                // Users whose profile has a country use that country directly, with no lookup.
                Id_Pais_User = App.AuthenticatedUser.User.Fk_Id_Pais;
            }
        }

        /// <summary>
        /// Loads the countries with a Key 0 blank entry first, and preselects the user's country
        /// when it is known.
        /// </summary>
        private async Task LoadCountries()
        {

            var result = await ListsService.Instance.GetCountriesAsync();
            var countries = result;
            if (countries.Exception != null)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await this.DisplayAlert(ResValues.ErrorLabel, ResValues.Error_CannotLoadCountries, ResValues.ConfirmOK);
                    if (this.Navigation.NavigationStack.Contains(this)) await this.Navigation.PopAsync();
                });
            }
            else
            {
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    // Limpio la lista para permitir recargarla de nuevo
                    Countries.Clear();
                    Countries.Add(new CountrySimpleItemModel
                    {
                        Key = 0,
                        Value = string.Empty
                    });

                    foreach (var item in countries.Result)
                    {
                        Countries.Add(item);
                    }

                    Country.ItemsSource = this.Countries;

                    //  Default Country.-->
                    if (Id_Pais_User != 0)
                    {
                        // If no loaded country has the user's key, FirstOrDefault returns null and
                        // the picker is left with no selection.
                        SimpleItemModel q = Countries.Where(x => x.Key == Id_Pais_User).FirstOrDefault();
                        Country.SelectedItem = q;
                    }
                });
            }
            // Runs after the main-thread block has been awaited, so a preselected country is
            // visible here. On the error path, any selection from an earlier load still triggers
            // the update.
            if (Country.SelectedItem != null)
            {
                await CountryChangedAsync();
            }
        }

        /// <summary>
        /// Event handlers must return void, so this handler awaits the shared country update, which
        /// LoadCountries also calls.
        /// </summary>
        private async void Country_SelectedIndexChanged(object sender, EventArgs e)
        {
            await CountryChangedAsync();
        }
    }
}
