/*
 * Builds the patient search page in code and wires its controls to click and selection handlers. A
 * tab row switches between a location search (country, region and city pickers) and a name search
 * (three text entries). Both searches share one search handler. Below the fields sit a collapse
 * button, a no-results panel and a results list. The list binds to SearchResultItems,
 * LoadMoreItemsCommand and IsBusy on the binding context, and draws its rows with
 * ResultItemTemplate.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.Services;
using Pelnelio.Views.Components;
using Xamarin.Essentials;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using Xamarin.Forms.StyleSheets;
using Syncfusion.XForms.TextInputLayout;
using Syncfusion.ListView.XForms;

namespace Pelnelio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchPatients : ContentPage
    {
        /// <summary>
        /// Holds the tab row, both field areas and the collapse button, and sits above the
        /// no-results panel and the list.
        /// </summary>
        private StackLayout SearchLayout;
        private Grid SearchButtonsLayout;
        private Button AdvancedSearchButton;
        /// <summary>
        /// A 2-unit accent underline drawn under the location tab.
        /// </summary>
        private BoxView B_AdvancedSearchButton;
        private Button SearchByNameButton;
        private BoxView B_SearchByNameButton;
        private StackLayout SearchFieldsLayout;
        private StackLayout AdvancedSearchFieldsLayout;
        private SfTextInputLayout CountryLayout;
        /// <summary>
        /// The only picker with a selection handler; like the other pickers, it shows each item's
        /// Value property.
        /// </summary>
        private Picker Country;
        private SfTextInputLayout CountryRegionLayout;
        private Picker CountryRegion;
        private SfTextInputLayout CityLayout;
        private Picker City;
        /// <summary>
        /// Shares ButtonSearch_Clicked with ButtonSearchByName.
        /// </summary>
        private FontAwesomeButton ButtonSearch;
        private StackLayout SearchByNameLayout;
        private SfTextInputLayout FirstNameLayout;
        /// <summary>
        /// TabIndex values 0, 1 and 2 move focus from first name to the first and then the second
        /// last name.
        /// </summary>
        private Entry FirstName;
        private SfTextInputLayout LastName1Layout;
        private Entry LastName1;
        private SfTextInputLayout LastName2Layout;
        private Entry LastName2;
        private FontAwesomeButton ButtonSearchByName;
        private FontAwesomeButton ShowCollapseSearchLayoutButton;
        private StackLayout NoResultsLayout;
        /// <summary>
        /// Allows multiple selection, and loads more rows only on request at the bottom, passing
        /// itself as the command parameter.
        /// </summary>
        private SfListView ListViewResults;

        /// <summary>
        /// Builds the page in code: one grid cell holds the busy indicator and the results stack,
        /// so both share row 0 and overlap. Both field areas start hidden; the tab handlers decide
        /// which one shows.
        /// </summary>
        private void InitializeComponent()
        {
            Title = Translate("SearchPatients_Title");
            Resources.Add(StyleSheet.FromResource("Styles/base.css", typeof(SearchPatients).GetTypeInfo().Assembly));

            var pageGrid = new Grid();

            var busyIndicator = new ActivityIndicator
            {
                Color = Color.Accent,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            Grid.SetRow(busyIndicator, 0);
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
            busyIndicator.SetBinding(VisualElement.IsEnabledProperty, "IsBusy");
            busyIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");
            pageGrid.Children.Add(busyIndicator);

            var resultsLayout = new StackLayout { Padding = new Thickness(0) };
            Grid.SetRow(resultsLayout, 0);

            SearchLayout = new StackLayout
            {
                Spacing = 2,
                Margin = new Thickness(0)
            };

            // Tabs switching between the search by location and the search by name
            SearchButtonsLayout = new Grid
            {
                HeightRequest = 45,
                ColumnSpacing = 0
            };
            SearchButtonsLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(45) });
            SearchButtonsLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            SearchButtonsLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var advancedSearchTab = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White
            };
            Grid.SetRow(advancedSearchTab, 0);
            Grid.SetColumn(advancedSearchTab, 0);

            AdvancedSearchButton = new Button
            {
                IsVisible = true,
                Text = Translate("SearchByLocation"),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.End,
                HeightRequest = 25,
                BackgroundColor = Color.White,
                TextColor = Color.Accent,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                BorderWidth = 0,
                CornerRadius = 0,
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                StyleClass = new List<string> { "Original-text" }
            };
            Grid.SetRow(AdvancedSearchButton, 0);
            Grid.SetColumn(AdvancedSearchButton, 0);
            AdvancedSearchButton.Clicked += AdvancedSearchButton_Clicked;
            advancedSearchTab.Children.Add(AdvancedSearchButton);

            var advancedSearchUnderline = new StackLayout
            {
                Margin = new Thickness(45, 0, 45, 0),
                BackgroundColor = Color.White
            };
            B_AdvancedSearchButton = new BoxView
            {
                VerticalOptions = LayoutOptions.EndAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                WidthRequest = 100,
                HeightRequest = 2,
                Color = Color.Accent
            };
            Grid.SetRow(B_AdvancedSearchButton, 0);
            Grid.SetColumn(B_AdvancedSearchButton, 0);
            Grid.SetColumnSpan(B_AdvancedSearchButton, 2);
            advancedSearchUnderline.Children.Add(B_AdvancedSearchButton);
            advancedSearchTab.Children.Add(advancedSearchUnderline);
            SearchButtonsLayout.Children.Add(advancedSearchTab);

            var searchByNameTab = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White
            };
            Grid.SetRow(searchByNameTab, 0);
            Grid.SetColumn(searchByNameTab, 1);

            SearchByNameButton = new Button
            {
                IsVisible = true,
                Text = Translate("SearchByName"),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.End,
                HeightRequest = 25,
                BackgroundColor = Color.White,
                TextColor = Color.Accent,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                BorderWidth = 0,
                CornerRadius = 0,
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                StyleClass = new List<string> { "Original-text" }
            };
            Grid.SetRow(SearchByNameButton, 0);
            Grid.SetColumn(SearchByNameButton, 1);
            SearchByNameButton.Clicked += SearchByNameButton_Clicked;
            searchByNameTab.Children.Add(SearchByNameButton);

            var searchByNameUnderline = new StackLayout
            {
                Margin = new Thickness(45, 0, 45, 0),
                BackgroundColor = Color.White
            };
            B_SearchByNameButton = new BoxView
            {
                VerticalOptions = LayoutOptions.EndAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                WidthRequest = 100,
                HeightRequest = 2,
                Color = Color.Accent
            };
            Grid.SetRow(B_SearchByNameButton, 0);
            Grid.SetColumn(B_SearchByNameButton, 0);
            Grid.SetColumnSpan(B_SearchByNameButton, 2);
            searchByNameUnderline.Children.Add(B_SearchByNameButton);
            searchByNameTab.Children.Add(searchByNameUnderline);
            SearchButtonsLayout.Children.Add(searchByNameTab);

            var tabsSeparator = new BoxView
            {
                VerticalOptions = LayoutOptions.EndAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 1,
                Color = Color.FromHex("#D6DBDF")
            };
            Grid.SetRow(tabsSeparator, 0);
            Grid.SetColumn(tabsSeparator, 0);
            Grid.SetColumnSpan(tabsSeparator, 2);
            SearchButtonsLayout.Children.Add(tabsSeparator);
            SearchLayout.Children.Add(SearchButtonsLayout);

            SearchFieldsLayout = new StackLayout
            {
                Padding = new Thickness(15),
                Spacing = 0
            };

            // Search by location
            AdvancedSearchFieldsLayout = new StackLayout
            {
                IsVisible = false,
                Spacing = 0
            };

            Country = new Picker { ItemDisplayBinding = new Binding("Value") };
            Country.SelectedIndexChanged += Country_SelectedIndexChanged;
            CountryLayout = new SfTextInputLayout
            {
                Hint = Translate("AccountCreation_Country"),
                Style = GetStaticStyle("SfTextInputLayout"),
                InputView = Country
            };
            AdvancedSearchFieldsLayout.Children.Add(CountryLayout);

            CountryRegion = new Picker { ItemDisplayBinding = new Binding("Value") };
            CountryRegionLayout = new SfTextInputLayout
            {
                Hint = Translate("AccountCreation_CountryRegion"),
                Style = GetStaticStyle("SfTextInputLayout"),
                InputView = CountryRegion
            };
            AdvancedSearchFieldsLayout.Children.Add(CountryRegionLayout);

            var cityRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            City = new Picker { ItemDisplayBinding = new Binding("Value") };
            CityLayout = new SfTextInputLayout
            {
                Hint = Translate("Search_City"),
                Style = GetStaticStyle("SfTextInputLayout"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                InputView = City
            };
            cityRow.Children.Add(CityLayout);

            ButtonSearch = new FontAwesomeButton
            {
                Text = "\uF002",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                CornerRadius = 50,
                WidthRequest = 40,
                HeightRequest = 40,
                StyleClass = new List<string> { "btn-primary" }
            };
            ButtonSearch.Clicked += ButtonSearch_Clicked;
            cityRow.Children.Add(ButtonSearch);
            AdvancedSearchFieldsLayout.Children.Add(cityRow);
            SearchFieldsLayout.Children.Add(AdvancedSearchFieldsLayout);

            // Search by name
            SearchByNameLayout = new StackLayout
            {
                IsVisible = false,
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            FirstName = new Entry { TabIndex = 0 };
            FirstNameLayout = new SfTextInputLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Hint = Translate("AccountCreation_FirstName"),
                Style = GetStaticStyle("SfTextInputLayout"),
                InputView = FirstName
            };
            SearchByNameLayout.Children.Add(FirstNameLayout);

            var lastNamesRow = new StackLayout { Orientation = StackOrientation.Horizontal };

            LastName1 = new Entry { TabIndex = 1 };
            LastName1Layout = new SfTextInputLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Hint = Translate("AccountCreation_LastName1"),
                Style = GetStaticStyle("SfTextInputLayout"),
                InputView = LastName1
            };
            lastNamesRow.Children.Add(LastName1Layout);

            var lastName2Row = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            LastName2 = new Entry { TabIndex = 2 };
            LastName2Layout = new SfTextInputLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Hint = Translate("AccountCreation_LastName2"),
                Style = GetStaticStyle("SfTextInputLayout"),
                InputView = LastName2
            };
            lastName2Row.Children.Add(LastName2Layout);

            ButtonSearchByName = new FontAwesomeButton
            {
                Text = "\uF002",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                CornerRadius = 50,
                WidthRequest = 40,
                HeightRequest = 40,
                StyleClass = new List<string> { "btn-primary" }
            };
            ButtonSearchByName.Clicked += ButtonSearch_Clicked;
            lastName2Row.Children.Add(ButtonSearchByName);
            lastNamesRow.Children.Add(lastName2Row);
            SearchByNameLayout.Children.Add(lastNamesRow);
            SearchFieldsLayout.Children.Add(SearchByNameLayout);
            SearchLayout.Children.Add(SearchFieldsLayout);

            ShowCollapseSearchLayoutButton = new FontAwesomeButton
            {
                BackgroundColor = Color.Transparent,
                TextColor = Color.Accent,
                Margin = new Thickness(3),
                FontSize = 30,
                Text = "\uF0D8"
            };
            ShowCollapseSearchLayoutButton.Clicked += ShowCollapseSearchLayoutButton_Clicked;
            SearchLayout.Children.Add(ShowCollapseSearchLayoutButton);
            resultsLayout.Children.Add(SearchLayout);

            // Shown when the search finds no patient
            NoResultsLayout = new StackLayout
            {
                IsVisible = false,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(15)
            };
            NoResultsLayout.Children.Add(new Image
            {
                Source = ImageSource.FromFile("avatar_doctor.webp"),
                HeightRequest = 200,
                WidthRequest = 200,
                Margin = new Thickness(20),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            });
            NoResultsLayout.Children.Add(new Label
            {
                Text = Translate("NoResults"),
                TextColor = Color.Accent,
                FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label)),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            });
            resultsLayout.Children.Add(NoResultsLayout);

            ListViewResults = new SfListView
            {
                SelectionMode = Syncfusion.ListView.XForms.SelectionMode.Multiple,
                ItemSpacing = new Thickness(0),
                ItemSize = 95,
                IsScrollBarVisible = false,
                LoadMoreOption = LoadMoreOption.Manual,
                LoadMorePosition = LoadMorePosition.Bottom
            };
            ListViewResults.SetValue(Xamarin.Forms.Layout.PaddingProperty, new Thickness(15, 0, 15, 0));
            ListViewResults.SetBinding(SfListView.LoadMoreCommandProperty, "LoadMoreItemsCommand");
            ListViewResults.SetBinding(SfListView.LoadMoreCommandParameterProperty, new Binding(".", source: ListViewResults));
            ListViewResults.SetBinding(SfListView.ItemsSourceProperty, "SearchResultItems");

            var resultItemTemplate = new DataTemplate();
            var resultItemTemplateLoader = new ResultItemTemplate
            {
                parentValues = new object[] { resultItemTemplate, ListViewResults, resultsLayout, pageGrid, this },
                root = this
            };
            ((Xamarin.Forms.Internals.IDataTemplate)resultItemTemplate).LoadTemplate = resultItemTemplateLoader.LoadDataTemplate;
            ListViewResults.ItemTemplate = resultItemTemplate;
            resultsLayout.Children.Add(ListViewResults);

            pageGrid.Children.Add(resultsLayout);
            Content = pageGrid;
        }

        private static string Translate(string key)
        {
            // ProvideValue is called with no service provider, so the extension must not need one
            // here.
            return (string)new TranslateExtension { Text = key }.ProvideValue(null);
        }

        private static Style GetStaticStyle(string key)
        {
            // Returns null when there is no running application or the key is missing, leaving the
            // input layout with its default style.
            return Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value) ? value as Style : null;
        }
    }

    #region classes Helpers

    /// <summary>
    /// One row of the results list; ItemsSource binds to SearchResultItems, and items are drawn
    /// through ResultItemTemplate.
    /// </summary>
    public class SearchResultItemViewModel
    {
        /// <summary>
        /// Plain auto-properties with no change notification, so a bound row does not refresh when
        /// they are changed later.
        /// </summary>
        public int PatientId { get; set; }
        public string FullName { get; set; }
        public int ProductTypeId { get; set; }
        public string HealthCardName { get; set; }
        public string HealthCardNumber { get; set; }
        public string FileNumber { get; set; }
        public int GenderId { get; set; }
        public string City { get; set; }
        public int Age { get; set; }
        public string Phone { get; set; }
        public int NationalityAlphacode2Id { get; set; }
    }

    #endregion
}
