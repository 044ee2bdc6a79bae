/*
 * Runs a patient search from the page's input controls and fills the result list. It validates the
 * whole page content first; on success it clears the results, builds a new search model from
 * whichever field layouts are visible, and logs the same criteria as an analytics event. It then
 * loads results through LoadMoreItemsAsync inside a BeginInit/EndInit pair on the list's data
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelnelio.Models;
using Pelnelio.Services.Analytics;
using Syncfusion.XForms.Buttons;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.Views.Behaviors;
using Xamarin.Essentials;
using Pelnelio.ViewModels;

namespace Pelnelio.Views
{
    public partial class SearchPatients : ContentPage
    {
        public async Task SearchAsync(bool autoToggleSearchLayout)
        {
            IsBusy = true;
          
            IEnumerable<ValidationResult> test = ValidationHelper.ValidateAll(Content);
            // Any validation result stops the search and leaves the current results untouched, so
            // IsBusy is cleared only in this branch.
            if (test.Any())
            {
                IsBusy = false;
            }
            else
            {
                ListViewResults.DataSource.BeginInit();

                if (autoToggleSearchLayout)
                {
                    await ToggleSearchLayoutAsync();
                }

                // Reset before the first load for the new criteria.
                canLoadMore = true;

                SearchResultItems.Clear();

                var analyticsParameters = new Dictionary<string, string>()
                {
                    {"AuthenticatedUser",App.AuthenticatedUser?.Identity }
                };

                // A new model is built on every search, so fields from a layout that is now hidden
                // keep their defaults.
                _lastSearchModel = new SearchModel();

                // by country
                if (AdvancedSearchFieldsLayout.IsVisible)
                {
                    var country = (SimpleItemModel)Country.SelectedItem;
                    var region = (SimpleItemModel)CountryRegion.SelectedItem;

                    // With nothing selected, the signed-in user's country is used, then
                    // Id_Pais_User if there is no user; region falls back to 0.
                    _lastSearchModel.Country = country?.Key ?? App.AuthenticatedUser?.User.Fk_Id_Pais ?? Id_Pais_User;
                    _lastSearchModel.Region = region?.Key ?? App.AuthenticatedUser?.User.Fk_Id_EstadoProvinciaDepartamento ?? 0;
                    _lastSearchModel.City = City.SelectedItem?.ToString() ?? string.Empty;

                    // Analytics get display values while the model gets keys.
                    analyticsParameters.Add("Country", country?.Value);
                    analyticsParameters.Add("Region", region?.Value);
                    analyticsParameters.Add("City", _lastSearchModel.City);
                }

                if (SearchByNameLayout.IsVisible)
                {
                    _lastSearchModel.FirstName = FirstName.Text;
                    _lastSearchModel.LastName1 = LastName1.Text;
                    _lastSearchModel.LastName2 = LastName2.Text;

                    analyticsParameters.Add("FirstName", FirstName.Text);
                    analyticsParameters.Add("LastName1", LastName1.Text);
                    analyticsParameters.Add("LastName2", LastName2.Text);
                }

                Analytics.TrackEvent("SearchPatients", analyticsParameters);

                await LoadMoreItemsAsync(ListViewResults);
                // The assignment inside the expression shows the list only when there are results
                // and sets the no-results layout to the opposite.
                NoResultsLayout.IsVisible = !(ListViewResults.IsVisible = SearchResultItems.Any());

                // Pairs with BeginInit, which runs only on this branch.
                ListViewResults.DataSource.EndInit();
            }
        }
    }
}
