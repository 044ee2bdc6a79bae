/*
 * Builds the patient account form in code as one partial of PacienteAccount. A general section
 * holds names, gender, birth date, a password pair and a hidden referral field; a contact section
 * holds a locked email with an edit button, then phone, postal code, country, region and city.
 * Each input sits in an SfTextInputLayout styled from app resources and carries required or format
 * validation. The save item, edit button and country picker call handlers in the other partial.
 */
using Xamarin.Forms;
using Pelnelio.Services;
using Pelnelio.Models;
using Pelnelio.Views.Behaviors;
using Pelnelio.Views.Components;
using Xamarin.Essentials;
using Syncfusion.XForms.TextInputLayout;

namespace Pelnelio.Views.Paciente
{
    public partial class PacienteAccount : ContentPage
    {
        /// <summary>
        /// Assigned only inside InitializeComponent, so they stay null until it runs.
        /// </summary>
        private Label GeneralInformationSection, ContactInformationSection;
        private SfTextInputLayout FirstNameLayout, LastName1Layout, LastName2Layout, GenderLayout, DateOfBrithLayout, PasswordLayout, PasswordRepeatLayout, YouMeetPelnelioLayout, EmailLayout, PhoneAreaCodeLayout, PhoneLayout, PostalCodeLayout, CountryLayout, CountryRegionLayout, CityLayout;
        private Entry FirstName, LastName1, LastName2, PasswordEntry, PasswordEntryRepeat, YouMeetPelnelio, Email, PhoneAreaCode, Phone, PostalCode, City;
        private Picker Gender, Country, CountryRegion;
        private DatePicker DateOfBrith;
        private StackLayout StackYouMeetPelnelio, AdditionalInformationLayout;
        private FontAwesomeButton EditEmailButton;

        /// <summary>
        /// Resolves a localized string by calling the markup extension directly; ProvideValue
        /// receives a null service provider, so the extension must not rely on it.
        /// </summary>
        private static string Translate(string key)
        {
            return (string)((Xamarin.Forms.Xaml.IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }

        /// <summary>
        /// Builds the page in code; the repeat-password check binds to PasswordEntry's Text, so
        /// both entries must exist first.
        /// </summary>
        private void InitializeComponent()
        {
            var SaveToolbarItem = new FontIconToolbarItem();
            var IndicatorView = new ActivityIndicator();
            var ContainerGrid = new Grid();
            var ContainerScrollView = new ScrollView();
            var BodyContent = new StackLayout();
            var SectionGeneralInformationTitleHeaderLine = new BoxView();
            var LastName1Container = new StackLayout();
            var PasswordEntryRepeatValidationBehavior = new CompareValidationBehavior();
            var SectionContactInformationTitleHeaderLine = new BoxView();
            var EmailContainer = new StackLayout();
            var PhoneAreaCodeContainer = new StackLayout();

            GeneralInformationSection = new Label();
            FirstNameLayout = new SfTextInputLayout();
            FirstName = new Entry();
            LastName1Layout = new SfTextInputLayout();
            LastName1 = new Entry();
            LastName2Layout = new SfTextInputLayout();
            LastName2 = new Entry();
            GenderLayout = new SfTextInputLayout();
            Gender = new Picker();
            DateOfBrithLayout = new SfTextInputLayout();
            DateOfBrith = new DatePicker();
            PasswordLayout = new SfTextInputLayout();
            PasswordEntry = new Entry();
            PasswordRepeatLayout = new SfTextInputLayout();
            PasswordEntryRepeat = new Entry();
            StackYouMeetPelnelio = new StackLayout();
            YouMeetPelnelioLayout = new SfTextInputLayout();
            YouMeetPelnelio = new Entry();
            ContactInformationSection = new Label();
            EmailLayout = new SfTextInputLayout();
            Email = new Entry();
            EditEmailButton = new FontAwesomeButton();
            AdditionalInformationLayout = new StackLayout();
            PhoneAreaCodeLayout = new SfTextInputLayout();
            PhoneAreaCode = new Entry();
            PhoneLayout = new SfTextInputLayout();
            Phone = new Entry();
            PostalCodeLayout = new SfTextInputLayout();
            PostalCode = new Entry();
            CountryLayout = new SfTextInputLayout();
            Country = new Picker();
            CountryRegionLayout = new SfTextInputLayout();
            CountryRegion = new Picker();
            CityLayout = new SfTextInputLayout();
            City = new Entry();

            Title = Translate("PacienteAccountCreation_Title");

            SaveToolbarItem.FontIcon = "\uF00C";

            SaveToolbarItem.Clicked += SaveToolbarItem_Clicked;
            SaveToolbarItem.FontColor = (Color)Application.Current.Resources["NavigationPrimary"];

            ToolbarItems.Add(SaveToolbarItem);

            Grid.SetRow(IndicatorView, 0);
            IndicatorView.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
            IndicatorView.SetBinding(IsEnabledProperty, "IsBusy");
            IndicatorView.SetBinding(IsVisibleProperty, "IsBusy");

            IndicatorView.Color = Color.Accent;
            IndicatorView.VerticalOptions = LayoutOptions.Center;
            IndicatorView.HorizontalOptions = LayoutOptions.Center;

            ContainerGrid.Children.Add(IndicatorView);

            Grid.SetRow(ContainerScrollView, 0);

            BodyContent.Spacing = 20;
            BodyContent.Padding = new Thickness(15);

            #region GeneralInformation
            GeneralInformationSection.Text = Translate("GeneralInformationSectionTitle");
            GeneralInformationSection.FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label));
            GeneralInformationSection.TextColor = Color.Accent;
            GeneralInformationSection.FontAttributes = (FontAttributes)new FontAttributesConverter().ConvertFromInvariantString("Bold");
            GeneralInformationSection.Margin = new Thickness(0, 0, 0, 0);
            BodyContent.Children.Add(GeneralInformationSection);

            SectionGeneralInformationTitleHeaderLine.WidthRequest = 100;
            SectionGeneralInformationTitleHeaderLine.HeightRequest = 2;
            SectionGeneralInformationTitleHeaderLine.Color = Color.Accent;

            BodyContent.Children.Add(SectionGeneralInformationTitleHeaderLine);

            FirstNameLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            FirstNameLayout.Hint = Translate("AccountCreation_FirstName");
            FirstNameLayout.Style = (Style)Application.Current.Resources["SfTextInputLayout"];

            FirstName.TabIndex = 0;
            FirstName.Behaviors.Add(new IsRequiredValidationBehavior());

            FirstNameLayout.InputView = FirstName;

            BodyContent.Children.Add(FirstNameLayout);

            LastName1Container.Orientation = StackOrientation.Horizontal;

            LastName1Layout.HorizontalOptions = LayoutOptions.FillAndExpand;
            LastName1Layout.Hint = Translate("AccountCreation_LastName1");
            LastName1Layout.Style = (Style)Application.Current.Resources["SfTextInputLayout"];

            LastName1.TabIndex = 1;
            LastName1.Behaviors.Add(new IsRequiredValidationBehavior());

            LastName1Layout.InputView = LastName1;

            LastName1Container.Children.Add(LastName1Layout);

            LastName2Layout.HorizontalOptions = LayoutOptions.FillAndExpand;
            LastName2Layout.Hint = Translate("AccountCreation_LastName2");
            LastName2Layout.Style = (Style)Application.Current.Resources["SfTextInputLayout"];

            LastName2.TabIndex = 2;
            LastName2.Behaviors.Add(new IsRequiredValidationBehavior());

            LastName2Layout.InputView = LastName2;

            LastName1Container.Children.Add(LastName2Layout);

            BodyContent.Children.Add(LastName1Container);

            GenderLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            GenderLayout.Hint = Translate("AccountCreation_Gender");
            GenderLayout.Style = (Style)Application.Current.Resources["SfTextInputLayout"];

            Gender.Items.Add(Translate("AccountCreation_GenderMale"));
            Gender.Items.Add(Translate("AccountCreation_GenderFemale"));

            Gender.TabIndex = 3;
            Gender.Behaviors.Add(new IsRequiredPickerValidationBehavior());

            GenderLayout.InputView = Gender;

            BodyContent.Children.Add(GenderLayout);
           
            DateOfBrithLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            DateOfBrithLayout.Hint = Translate("AccountCreation_DateOfBirth");
            DateOfBrithLayout.Style = (Style)Application.Current.Resources["SfTextInputLayout"];

            DateOfBrith.Format = "dd/MM/yyyy";
            DateOfBrith.TabIndex = 4;
            DateOfBrith.Behaviors.Add(new IsRequiredDatePickerValidationBehavior());

            DateOfBrithLayout.InputView = DateOfBrith;


            BodyContent.Children.Add(DateOfBrithLayout);

            PasswordLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            PasswordLayout.Hint = Translate("AccountCreation_Password");
            PasswordLayout.Style = (Style)Application.Current.Resources["SfTextInputLayout"];

            PasswordEntry.TabIndex = 7;
            PasswordEntry.IsPassword = true;
            PasswordEntry.Behaviors.Add(new IsRequiredValidationBehavior());

            PasswordLayout.InputView = PasswordEntry;

            BodyContent.Children.Add(PasswordLayout);

            PasswordRepeatLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            PasswordRepeatLayout.Hint = Translate("AccountCreation_PasswordRepeat");
            PasswordRepeatLayout.Style = (Style)Application.Current.Resources["SfTextInputLayout"];

            PasswordEntryRepeat.IsPassword = true;
            PasswordEntryRepeat.TabIndex = 8;
            PasswordEntryRepeat.Behaviors.Add(new IsRequiredValidationBehavior());

            PasswordEntryRepeatValidationBehavior.BindingContext = PasswordEntry;
            PasswordEntryRepeatValidationBehavior.SetBinding(CompareValidationBehavior.TextProperty, "Text");
            PasswordEntryRepeat.Behaviors.Add(PasswordEntryRepeatValidationBehavior);

            PasswordRepeatLayout.InputView = PasswordEntryRepeat;

            BodyContent.Children.Add(PasswordRepeatLayout);

            StackYouMeetPelnelio.Orientation = StackOrientation.Horizontal;
            StackYouMeetPelnelio.IsVisible = false;

            YouMeetPelnelioLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            YouMeetPelnelioLayout.Hint = Translate("AccountCreation_YouMeetPelnelio");
            YouMeetPelnelioLayout.Style = (Style)Application.Current.Resources["SfTextInputLayout"];

            YouMeetPelnelio.TabIndex = 0;
            YouMeetPelnelio.Behaviors.Add(new IsRequiredValidationBehavior());

            YouMeetPelnelioLayout.InputView = YouMeetPelnelio;

            StackYouMeetPelnelio.Children.Add(YouMeetPelnelioLayout);

            BodyContent.Children.Add(StackYouMeetPelnelio);
            #endregion

            #region ContactInformation
            ContactInformationSection.Text = Translate("ContactInformationSectionTitle");
            ContactInformationSection.FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label));
            ContactInformationSection.TextColor = Color.Accent;
            ContactInformationSection.FontAttributes = (FontAttributes)new FontAttributesConverter().ConvertFromInvariantString("Bold");
            ContactInformationSection.Margin = new Thickness(0, 30, 0, 0);
            BodyContent.Children.Add(ContactInformationSection);

            SectionContactInformationTitleHeaderLine.WidthRequest = 100;
            SectionContactInformationTitleHeaderLine.HeightRequest = 2;
            SectionContactInformationTitleHeaderLine.Color = Color.Accent;

            BodyContent.Children.Add(SectionContactInformationTitleHeaderLine);

            EmailContainer.Orientation = StackOrientation.Horizontal;

            EmailLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            EmailLayout.Hint = Translate("AccountCreation_Email");
            EmailLayout.Style = (Style)Application.Current.Resources["SfTextInputLayout"];

            Email.Keyboard = (Keyboard)new KeyboardTypeConverter().ConvertFromInvariantString("Email");
            Email.TabIndex = 5;
            Email.IsEnabled = false;
            Email.Behaviors.Add(new IsRequiredValidationBehavior());
            Email.Behaviors.Add(new EmailValidationBehavior());

            EmailLayout.InputView = Email;

            EmailContainer.Children.Add(EmailLayout);

            EditEmailButton.Clicked += EditEmailButton_Clicked;
            EditEmailButton.VerticalOptions = LayoutOptions.Center;
            EditEmailButton.HorizontalOptions = LayoutOptions.End;
            EditEmailButton.Margin = new Thickness(0);
            EditEmailButton.HeightRequest = 50;
            EditEmailButton.WidthRequest = 40;
            EditEmailButton.Padding = new Thickness(0);
            EditEmailButton.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Button));
            EditEmailButton.Text = "\uF303";
            EditEmailButton.BackgroundColor = Color.Transparent;
            EditEmailButton.TextColor = Color.Accent;

            EmailContainer.Children.Add(EditEmailButton);

            BodyContent.Children.Add(EmailContainer);

            AdditionalInformationLayout.Spacing = 0;
            AdditionalInformationLayout.Padding = new Thickness(0);

            PhoneAreaCodeContainer.Orientation = StackOrientation.Horizontal;

            PhoneAreaCodeLayout.WidthRequest = 120;
            PhoneAreaCodeLayout.HorizontalOptions = LayoutOptions.Fill;
            PhoneAreaCodeLayout.Hint = Translate("AccountCreation_PhoneAreaCode");
            PhoneAreaCodeLayout.Style = (Style)Application.Current.Resources["SfTextInputLayout"];

            PhoneAreaCode.WidthRequest = 120;
            PhoneAreaCode.HorizontalOptions = LayoutOptions.Fill;
            PhoneAreaCode.Keyboard = (Keyboard)new KeyboardTypeConverter().ConvertFromInvariantString("Numeric");
            PhoneAreaCode.TabIndex = 5;
            PhoneAreaCode.Behaviors.Add(new IsRequiredValidationBehavior());

            PhoneAreaCodeLayout.InputView = PhoneAreaCode;

            PhoneAreaCodeContainer.Children.Add(PhoneAreaCodeLayout);

            PhoneLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            PhoneLayout.Hint = Translate("AccountCreation_Phone");
            PhoneLayout.Style = (Style)Application.Current.Resources["SfTextInputLayout"];

            Phone.HorizontalOptions = LayoutOptions.FillAndExpand;
            Phone.Keyboard = (Keyboard)new KeyboardTypeConverter().ConvertFromInvariantString("Telephone");
            Phone.TabIndex = 6;
            Phone.Behaviors.Add(new IsRequiredValidationBehavior());

            PhoneLayout.InputView = Phone;

            PhoneAreaCodeContainer.Children.Add(PhoneLayout);

            AdditionalInformationLayout.Children.Add(PhoneAreaCodeContainer);

            PostalCodeLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            PostalCodeLayout.Hint = Translate("AccountCreation_PostalCode");
            PostalCodeLayout.Style = (Style)Application.Current.Resources["SfTextInputLayout"];

            PostalCode.Keyboard = (Keyboard)new KeyboardTypeConverter().ConvertFromInvariantString("Numeric");
            PostalCode.TabIndex = 9;
            PostalCode.Behaviors.Add(new IsRequiredValidationBehavior());

            PostalCodeLayout.InputView = PostalCode;

            AdditionalInformationLayout.Children.Add(PostalCodeLayout);

            CountryLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            CountryLayout.Hint = Translate("AccountCreation_Country");
            CountryLayout.Style = (Style)Application.Current.Resources["SfTextInputLayout"];

            Country.IsEnabled = false;
            Country.ItemDisplayBinding = new Binding("Value");
            Country.SelectedIndexChanged += Country_SelectedIndexChanged;
            Country.TabIndex = 10;
            Country.Behaviors.Add(new IsRequiredPickerValidationBehavior());

            CountryLayout.InputView = Country;

            AdditionalInformationLayout.Children.Add(CountryLayout);

            CountryRegionLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            CountryRegionLayout.Hint = Translate("AccountCreation_CountryRegion");
            CountryRegionLayout.Style = (Style)Application.Current.Resources["SfTextInputLayout"];

            CountryRegion.ItemDisplayBinding = new Binding("Value");
            CountryRegion.IsEnabled = false;
            CountryRegion.TabIndex = 11;
            CountryRegion.Behaviors.Add(new IsRequiredPickerValidationBehavior());

            CountryRegionLayout.InputView = CountryRegion;

            AdditionalInformationLayout.Children.Add(CountryRegionLayout);

            CityLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            CityLayout.Hint = Translate("AccountCreation_City");
            CityLayout.Style = (Style)Application.Current.Resources["SfTextInputLayout"];

            City.TabIndex = 12;
            City.Behaviors.Add(new IsRequiredValidationBehavior());

            CityLayout.InputView = City;

            AdditionalInformationLayout.Children.Add(CityLayout);

            BodyContent.Children.Add(AdditionalInformationLayout);
            #endregion

            ContainerScrollView.Content = BodyContent;

            ContainerGrid.Children.Add(ContainerScrollView);

            Content = ContainerGrid;
        }
    }
}
