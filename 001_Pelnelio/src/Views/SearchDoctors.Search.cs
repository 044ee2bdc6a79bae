/*
 * Runs a doctor search from whichever sections of the SearchDoctors page are visible, and supplies
 * the template for the result rows. SearchAsync validates the page, clears the old results, builds
 * a new _lastSearchModel from the visible layouts, sends the same values as an analytics event,
 * then loads results through LoadMoreItemsAsync. canLoadMore and _lastSearchModel are set here
 * before that loader runs. The list's data source is held between BeginInit and EndInit while the
 * results are replaced.
 */
using System;
using Pelnelio.Models;
using Pelnelio.ViewModels;
using System.Collections.Generic;
using System.Linq;
using Pelnelio.Views.Behaviors;
using Pelnelio.Views.Components;
using Xamarin.Forms;
using Syncfusion.ListView.XForms;
using Pelnelio.Services.Analytics;
using System.Threading.Tasks;

namespace Pelnelio.Views
{
    public partial class SearchDoctors
    {
        /// <summary>
        /// Wraps the awaitable loader in a method that returns nothing, so it can be passed where
        /// no task is expected. The caller cannot await it, and an exception is not handed back as
        /// a faulted task.
        /// </summary>
        private async void LoadMoreItems(object obj)
        {
            await LoadMoreItemsAsync(obj);
        }

        public class DoctorSelectedEventArgs : EventArgs
        {
            public DoctorSelectedEventArgs(UserListItem selectedDoctor,
                                           SearchMode searchMode,
                                           SearchAppointmentType? appointmentType)
            {
                SelectedDoctor  = selectedDoctor;
                SearchMode      = searchMode;
                AppointmentType = appointmentType;
            }

            public UserListItem SelectedDoctor  { get; private set; }
            /// <summary>
            /// This is the only property a handler can change; the other three are fixed by the
            /// constructor.
            /// </summary>
            public bool         PreventDefault  { get; set; }
            public SearchMode   SearchMode      { get; private set; }
            public SearchAppointmentType? AppointmentType { get; private set; }
        }

        public enum SearchMode
        {
            Full        = 1,
            MyDoctors   = 2,
            Chat        = 3
        }
        public enum SearchAppointmentType
        {
            /// <summary>
            /// Only Physical has an explicit value, so Virtual is 2 and ExternalChat is 3.
            /// </summary>
            Physical = 1,
            Virtual,
            ExternalChat
        }

        public async Task SearchAsync(bool autoToggleSearchLayout = true)
        {
            IsBusy = true;

            // Returning here, before BeginInit, leaves the current results untouched and needs no
            // matching EndInit.
            var validationResults = ValidationHelper.ValidateAll(Content);

            if (validationResults.Any())
            {
                IsBusy = false;
                return;
            }

            ListViewResults.DataSource.BeginInit();

            if (autoToggleSearchLayout)
                await ToggleSearchLayoutAsync();

            // Loading is re-enabled and the old items cleared before the first page of this search
            // is loaded.
            canLoadMore = true;
            SearchResultItems.Clear();

            var telemetryProperties = new Dictionary<string, string>
            {
                { "AuthenticatedUser", App.AuthenticatedUser?.Identity },
                { "SearchMode",        _searchMode.ToString() },
            };

            _lastSearchModel = new SearchModel { SearchMode = _searchMode };

            if (AppointmentTypeLayout.IsVisible)
            {
                // Virtual wins whenever its radio is checked. If it is unchecked, Chat mode gives
                // ExternalChat and every other mode gives Physical.
                _lastSearchModel.AppointmentType = VirtualChatRadio.IsChecked
                    ? SearchAppointmentType.Virtual
                    : _searchMode == SearchMode.Chat ? SearchAppointmentType.ExternalChat : SearchAppointmentType.Physical;

                // Each key is added at most once per search, which matters because Dictionary.Add
                // throws on a duplicate key.
                telemetryProperties.Add("AppointmentType", _lastSearchModel.AppointmentType?.ToString());
            }

            if (SimpleSearchLayout.IsVisible)
            {
                _lastSearchModel.Speciality = Specialty.SelectedItem?.ToString() ?? string.Empty;
                telemetryProperties.Add("Speciality", _lastSearchModel.Speciality);
            }

            if (AdvancedSearchFieldsLayout.IsVisible)
            {
                var country = (SimpleItemModel)Country.SelectedItem;
                var region  = (SimpleItemModel)CountryRegion.SelectedItem;

                // Each value falls back in turn: the picked country, then the signed-in user's
                // country, then Id_Pais_User. Region falls back to the user's region, then 0.
                _lastSearchModel.Country = country?.Key ?? App.AuthenticatedUser?.User.Fk_Id_Pais ?? Id_Pais_User;
                _lastSearchModel.Region  = region?.Key  ?? App.AuthenticatedUser?.User.Fk_Id_EstadoProvinciaDepartamento ?? 0;
                _lastSearchModel.City    = City.SelectedItem?.ToString() ?? string.Empty;

                telemetryProperties.Add("Country", country?.Value);
                telemetryProperties.Add("Region",  region?.Value);
                telemetryProperties.Add("City",    _lastSearchModel.City);
            }

            if (SearchByNameLayout.IsVisible)
            {
                _lastSearchModel.FirstName  = FirstName.Text;
                _lastSearchModel.LastName1  = LastName1.Text;
                _lastSearchModel.LastName2  = LastName2.Text;

                telemetryProperties.Add("FirstName",  FirstName.Text);
                telemetryProperties.Add("LastName1",  LastName1.Text);
                telemetryProperties.Add("LastName2",  LastName2.Text);
            }

            if (PriceRangeLayout.IsVisible)
            {
                // Empty text, or text that is not a number, means no bound.
                _lastSearchModel.MinPrice = decimal.TryParse(PriceMin.Text, out var minPrice) ? minPrice : (decimal?)null;
                // For example, "abc" or "" gives null and "150.5" gives 150.5. The raw texts, not
                // the parsed values, go to telemetry.
                _lastSearchModel.MaxPrice = decimal.TryParse(PriceMax.Text, out var maxPrice) ? maxPrice : (decimal?)null;

                telemetryProperties.Add("MinPrice", PriceMin.Text);
                telemetryProperties.Add("MaxPrice", PriceMax.Text);
            }

            Analytics.TrackEvent(nameof(SearchDoctors), telemetryProperties);

            await LoadMoreItemsAsync(ListViewResults);
            // As in UpdateDoctorsList: the no-results panel shows instead of an empty list.
            NoResultsLayout.IsVisible = !(ListViewResults.IsVisible = SearchResultItems.Any());

            // This runs only after the list and no-results visibility have been set from the
            // loaded items.
            ListViewResults.DataSource.EndInit();
        }

        private static DataTemplate CreateResultItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var itemView = new DoctorItemView();
                // Binding to "." gives each row view the whole result item as its BindingContext.
                itemView.SetBinding(BindableObject.BindingContextProperty, new Binding("."));

                var cell = new ViewCell { View = itemView };

                return cell;
            });
        }
    }
}
