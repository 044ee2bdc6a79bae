/*
 * Builds the doctor search page in code as one partial of SearchDoctors. It has three mode tabs
 * with underlines; location, specialty, price and name panels; an appointment-type radio pair with
 * a search button; a collapse toggle; a no-results panel; and a results list. The panels start
 * hidden, and handlers in the other partial show them and switch the underlines. The results list
 * binds its items and load-more command to the binding context and passes itself as the command
 * parameter.
 */
namespace Pelnelio.Views
{
    using System.Collections.Generic;
    using Components;
    using Syncfusion.ListView.XForms;
    using Syncfusion.XForms.TextInputLayout;
    using Xamarin.Forms;
    using Xamarin.Forms.StyleSheets;
    using Xamarin.Forms.Xaml;

    public partial class SearchDoctors : ContentPage
    {
        private StackLayout SearchLayout, SearchFieldsLayout, AdvancedSearchFieldsLayout, SimpleSearchLayout, PriceRangeLayout, SearchByNameLayout, AppointmentTypeLayout, NoResultsLayout;
        private Grid SearchButtonsLayout;
        private Button SimpleSearchButton, AdvancedSearchButton, SearchByNameButton;
        private BoxView B_SimpleSearchButton, B_AdvancedSearchButton, B_SearchByNameButton;
        private Picker Country, CountryRegion, City, Specialty;
        private SfTextInputLayout CountryLayout, CountryRegionLayout, CityLayout, SpecialtyLayout, MinPriceLayout, MaxPriceLayout, FirstNameLayout, LastName1Layout, LastName2Layout;
        private Entry PriceMin, PriceMax, FirstName, LastName1, LastName2;
        /// <summary>
        /// All three search buttons are wired to the same ButtonSearch_Clicked handler.
        /// </summary>
        private FontAwesomeButton ButtonSearch, ButtonSearchByName, ButtonSearchAppointmentType, ShowCollapseSearchLayoutButton;
        private RadioButton VirtualChatRadio, ExternalChatOrPhysicalRadio;
        private Label VirtualChatLabel, ExternalChatOrPhysicalLabel;
        private SfListView ListViewResults;

        /// <summary>
        /// Resolves a localized string by invoking the markup extension directly, since this layout
        /// is built in code rather than XAML.
        /// </summary>
        private static string GetTranslatedText(string key)
        {
            return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }

        /// <summary>
        /// Builds the page in code; the busy indicator and main layout share grid row 0, so the
        /// indicator overlays the content.
        /// </summary>
        private void InitializeComponent()
        {
            this.Title = GetTranslatedText("SearchDoctors_Title");
            this.Resources.Add(StyleSheet.FromResource("Styles/base.css", typeof(SearchDoctors).Assembly));

            Style textInputLayoutStyle = (Style)Application.Current.Resources["SfTextInputLayout"];

            Grid rootGrid = new Grid();

            ActivityIndicator busyIndicator = new ActivityIndicator
            {
                Color = Color.Accent,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            Grid.SetRow(busyIndicator, 0);
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
            busyIndicator.SetBinding(VisualElement.IsEnabledProperty, "IsBusy");
            busyIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");
            rootGrid.Children.Add(busyIndicator);

            StackLayout mainLayout = new StackLayout
            {
                Padding = new Thickness(0)
            };
            Grid.SetRow(mainLayout, 0);

            SearchLayout = new StackLayout
            {
                Spacing = 2,
                Margin = new Thickness(0)
            };

            // Search mode tabs
            SearchButtonsLayout = new Grid
            {
                HeightRequest = 40,
                ColumnSpacing = 0
            };
            SearchButtonsLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            SearchButtonsLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            SearchButtonsLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            SearchButtonsLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            StackLayout simpleSearchColumn = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White
            };
            Grid.SetRow(simpleSearchColumn, 0);
            Grid.SetColumn(simpleSearchColumn, 0);
            SimpleSearchButton = new Button
            {
                IsVisible = true,
                Text = GetTranslatedText("SimpleSearch"),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.End,
                HeightRequest = 25,
                BackgroundColor = Color.Accent,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                BorderWidth = 0,
                CornerRadius = 0,
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                StyleClass = new List<string> { "Original-text" }
            };
            Grid.SetRow(SimpleSearchButton, 0);
            Grid.SetColumn(SimpleSearchButton, 0);
            SimpleSearchButton.Clicked += this.SimpleSearchButton_Clicked;
            simpleSearchColumn.Children.Add(SimpleSearchButton);
            StackLayout simpleSearchUnderlineLayout = new StackLayout
            {
                Margin = new Thickness(10, 0, 10, 0),
                BackgroundColor = Color.White
            };
            B_SimpleSearchButton = new BoxView
            {
                VerticalOptions = LayoutOptions.EndAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                WidthRequest = 100,
                HeightRequest = 2,
                Color = Color.Accent
            };
            Grid.SetRow(B_SimpleSearchButton, 0);
            Grid.SetColumn(B_SimpleSearchButton, 0);
            Grid.SetColumnSpan(B_SimpleSearchButton, 2);
            simpleSearchUnderlineLayout.Children.Add(B_SimpleSearchButton);
            simpleSearchColumn.Children.Add(simpleSearchUnderlineLayout);
            SearchButtonsLayout.Children.Add(simpleSearchColumn);

            StackLayout advancedSearchColumn = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White
            };
            Grid.SetRow(advancedSearchColumn, 0);
            Grid.SetColumn(advancedSearchColumn, 1);
            AdvancedSearchButton = new Button
            {
                IsVisible = true,
                Text = GetTranslatedText("AdvancedSearch"),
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
            Grid.SetColumn(AdvancedSearchButton, 1);
            AdvancedSearchButton.Clicked += this.AdvancedSearchButton_Clicked;
            advancedSearchColumn.Children.Add(AdvancedSearchButton);
            StackLayout advancedSearchUnderlineLayout = new StackLayout
            {
                Margin = new Thickness(10, 0, 10, 0),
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
            advancedSearchUnderlineLayout.Children.Add(B_AdvancedSearchButton);
            advancedSearchColumn.Children.Add(advancedSearchUnderlineLayout);
            SearchButtonsLayout.Children.Add(advancedSearchColumn);

            StackLayout searchByNameColumn = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White
            };
            Grid.SetRow(searchByNameColumn, 0);
            Grid.SetColumn(searchByNameColumn, 2);
            SearchByNameButton = new Button
            {
                IsVisible = true,
                Text = GetTranslatedText("SearchByName"),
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
            Grid.SetColumn(SearchByNameButton, 2);
            SearchByNameButton.Clicked += this.SearchByNameButton_Clicked;
            searchByNameColumn.Children.Add(SearchByNameButton);
            StackLayout searchByNameUnderlineLayout = new StackLayout
            {
                Margin = new Thickness(10, 0, 10, 0),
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
            searchByNameUnderlineLayout.Children.Add(B_SearchByNameButton);
            searchByNameColumn.Children.Add(searchByNameUnderlineLayout);
            SearchButtonsLayout.Children.Add(searchByNameColumn);

            BoxView searchButtonsSeparator = new BoxView
            {
                VerticalOptions = LayoutOptions.EndAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 1,
                Color = Color.FromHex("#D6DBDF")
            };
            Grid.SetRow(searchButtonsSeparator, 0);
            Grid.SetColumn(searchButtonsSeparator, 0);
            Grid.SetColumnSpan(searchButtonsSeparator, 3);
            SearchButtonsLayout.Children.Add(searchButtonsSeparator);
            SearchLayout.Children.Add(SearchButtonsLayout);

            // Search fields
            SearchFieldsLayout = new StackLayout
            {
                Padding = new Thickness(15),
                Spacing = 0
            };

            AdvancedSearchFieldsLayout = new StackLayout
            {
                IsVisible = false,
                Spacing = 0
            };
            Country = new Picker
            {
                ItemDisplayBinding = new Binding("Value")
            };
            Country.SelectedIndexChanged += this.Country_SelectedIndexChanged;
            CountryLayout = new SfTextInputLayout
            {
                Hint = GetTranslatedText("AccountCreation_Country"),
                Style = textInputLayoutStyle,
                InputView = Country
            };
            AdvancedSearchFieldsLayout.Children.Add(CountryLayout);
            CountryRegion = new Picker
            {
                ItemDisplayBinding = new Binding("Value")
            };
            CountryRegionLayout = new SfTextInputLayout
            {
                Hint = GetTranslatedText("AccountCreation_CountryRegion"),
                Style = textInputLayoutStyle,
                InputView = CountryRegion
            };
            AdvancedSearchFieldsLayout.Children.Add(CountryRegionLayout);
            City = new Picker
            {
                ItemDisplayBinding = new Binding("Value")
            };
            CityLayout = new SfTextInputLayout
            {
                Hint = GetTranslatedText("Search_City"),
                Style = textInputLayoutStyle,
                IsVisible = false,
                InputView = City
            };
            AdvancedSearchFieldsLayout.Children.Add(CityLayout);
            SearchFieldsLayout.Children.Add(AdvancedSearchFieldsLayout);

            SimpleSearchLayout = new StackLayout
            {
                IsVisible = false,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Specialty = new Picker
            {
                ItemDisplayBinding = new Binding("Value")
            };
            Specialty.SelectedIndexChanged += this.Specialty_SelectedIndexChanged;
            SpecialtyLayout = new SfTextInputLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Hint = GetTranslatedText("Specialties"),
                Style = textInputLayoutStyle,
                InputView = Specialty
            };
            SimpleSearchLayout.Children.Add(SpecialtyLayout);
            ButtonSearch = new FontAwesomeButton
            {
                Text = "\uF002",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                CornerRadius = 50,
                WidthRequest = 40,
                HeightRequest = 40,
                StyleClass = new List<string> { "btn-primary" }
            };
            ButtonSearch.Clicked += this.ButtonSearch_Clicked;
            SimpleSearchLayout.Children.Add(ButtonSearch);
            SearchFieldsLayout.Children.Add(SimpleSearchLayout);

            PriceRangeLayout = new StackLayout
            {
                IsVisible = false,
                Orientation = StackOrientation.Horizontal
            };
            PriceMin = new Entry
            {
                Keyboard = Keyboard.Numeric
            };
            MinPriceLayout = new SfTextInputLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Hint = GetTranslatedText("MinPrice"),
                Style = textInputLayoutStyle,
                InputView = PriceMin
            };
            PriceRangeLayout.Children.Add(MinPriceLayout);
            PriceMax = new Entry
            {
                Keyboard = Keyboard.Numeric
            };
            MaxPriceLayout = new SfTextInputLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Hint = GetTranslatedText("MaxPrice"),
                Style = textInputLayoutStyle,
                InputView = PriceMax
            };
            PriceRangeLayout.Children.Add(MaxPriceLayout);
            SearchFieldsLayout.Children.Add(PriceRangeLayout);

            SearchByNameLayout = new StackLayout
            {
                IsVisible = false,
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            FirstName = new Entry
            {
                TabIndex = 0
            };
            FirstNameLayout = new SfTextInputLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Hint = GetTranslatedText("AccountCreation_FirstName"),
                Style = textInputLayoutStyle,
                InputView = FirstName
            };
            SearchByNameLayout.Children.Add(FirstNameLayout);
            StackLayout lastNamesLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };
            LastName1 = new Entry
            {
                TabIndex = 1
            };
            LastName1Layout = new SfTextInputLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Hint = GetTranslatedText("AccountCreation_LastName1"),
                Style = textInputLayoutStyle,
                InputView = LastName1
            };
            lastNamesLayout.Children.Add(LastName1Layout);
            StackLayout lastName2AndSearchLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            LastName2 = new Entry
            {
                TabIndex = 2
            };
            LastName2Layout = new SfTextInputLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Hint = GetTranslatedText("AccountCreation_LastName2"),
                Style = textInputLayoutStyle,
                InputView = LastName2
            };
            lastName2AndSearchLayout.Children.Add(LastName2Layout);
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
            ButtonSearchByName.Clicked += this.ButtonSearch_Clicked;
            lastName2AndSearchLayout.Children.Add(ButtonSearchByName);
            lastNamesLayout.Children.Add(lastName2AndSearchLayout);
            SearchByNameLayout.Children.Add(lastNamesLayout);
            SearchFieldsLayout.Children.Add(SearchByNameLayout);

            AppointmentTypeLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            StackLayout virtualChatLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };
            VirtualChatRadio = new RadioButton
            {
                IsChecked = true
            };
            VirtualChatRadio.CheckedChanged += this.VirtualChatRadio_CheckedChanged;
            virtualChatLayout.Children.Add(VirtualChatRadio);
            VirtualChatLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                Text = GetTranslatedText("Virtual")
            };
            TapGestureRecognizer virtualTapGestureRecognizer = new TapGestureRecognizer();
            virtualTapGestureRecognizer.Tapped += this.VirtualTapGestureRecognizer_Tapped;
            VirtualChatLabel.GestureRecognizers.Add(virtualTapGestureRecognizer);
            virtualChatLayout.Children.Add(VirtualChatLabel);
            AppointmentTypeLayout.Children.Add(virtualChatLayout);
            StackLayout externalChatOrPhysicalLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };
            ExternalChatOrPhysicalRadio = new RadioButton
            {
                IsChecked = false
            };
            ExternalChatOrPhysicalRadio.CheckedChanged += this.ExternalChatOrPhysicalRadio_CheckedChanged;
            externalChatOrPhysicalLayout.Children.Add(ExternalChatOrPhysicalRadio);
            ExternalChatOrPhysicalLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                Text = GetTranslatedText("ExternalChatChoice")
            };
            TapGestureRecognizer externalChatOrPhysicalTapGestureRecognizer = new TapGestureRecognizer();
            externalChatOrPhysicalTapGestureRecognizer.Tapped += this.ExternalChatOrPhysicalTapGestureRecognizer_Tapped;
            ExternalChatOrPhysicalLabel.GestureRecognizers.Add(externalChatOrPhysicalTapGestureRecognizer);
            externalChatOrPhysicalLayout.Children.Add(ExternalChatOrPhysicalLabel);
            AppointmentTypeLayout.Children.Add(externalChatOrPhysicalLayout);
            ButtonSearchAppointmentType = new FontAwesomeButton
            {
                Text = "\uF002",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                CornerRadius = 50,
                WidthRequest = 40,
                HeightRequest = 40,
                StyleClass = new List<string> { "btn-primary" },
                Margin = new Thickness(2, 2, 10, 2)
            };
            ButtonSearchAppointmentType.Clicked += this.ButtonSearch_Clicked;
            AppointmentTypeLayout.Children.Add(ButtonSearchAppointmentType);
            SearchFieldsLayout.Children.Add(AppointmentTypeLayout);
            SearchLayout.Children.Add(SearchFieldsLayout);

            ShowCollapseSearchLayoutButton = new FontAwesomeButton
            {
                BackgroundColor = Color.Transparent,
                TextColor = Color.Accent,
                Margin = new Thickness(3),
                FontSize = 30,
                Text = "\uF0D8"
            };
            ShowCollapseSearchLayoutButton.Clicked += this.ShowCollapseSearchLayoutButton_Clicked;
            SearchLayout.Children.Add(ShowCollapseSearchLayoutButton);
            mainLayout.Children.Add(SearchLayout);

            // No results
            NoResultsLayout = new StackLayout
            {
                IsVisible = false,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(15)
            };
            NoResultsLayout.Children.Add(new Image
            {
                Source = "avatar_doctor.webp",
                HeightRequest = 200,
                WidthRequest = 200,
                Margin = new Thickness(20),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            });
            NoResultsLayout.Children.Add(new Label
            {
                Text = GetTranslatedText("NoResults"),
                TextColor = Color.Accent,
                FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label)),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            });
            mainLayout.Children.Add(NoResultsLayout);

            // Results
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
            ListViewResults.ItemTemplate = CreateResultItemTemplate();
            ListViewResults.SetBinding(SfListView.LoadMoreCommandProperty, "LoadMoreItemsCommand");
            ListViewResults.SetBinding(SfListView.LoadMoreCommandParameterProperty, new Binding { Source = ListViewResults });
            ListViewResults.SetBinding(SfListView.ItemsSourceProperty, "SearchResultItems");
            ListViewResults.ItemTapped += this.ListViewResults_ItemTapped;
            mainLayout.Children.Add(ListViewResults);

            rootGrid.Children.Add(mainLayout);
            // The busy indicator shares the cell with the layout and is drawn over it.
            rootGrid.RaiseChild(busyIndicator);
            this.Content = rootGrid;
        }
    }
}
