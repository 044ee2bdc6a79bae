/*
 * Holds the doctor account page's state: the doctor being edited, the collections behind its
 * pickers, and the values captured at load so pickers can be rolled back. The view reloads on
 * every appearance, and editing the email closes this page before passing navigation to the
 * signed-in user's handler.
 */
using System;
using System.Collections.ObjectModel;
using Pelnelio.Data.Doctor;
using Pelnelio.Models;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

namespace Pelnelio.Views.Doctor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DoctorAccount : ContentPage
    {
        /// <summary>
        /// Filled on the first read of CurrentDoctor; the cast throws if the signed-in user is not
        /// a DoctorEntity.
        /// </summary>
        private DoctorEntity _currentDoctor;

        /// <summary>
        /// The signed-in doctor, or a new one while registering.
        /// </summary>
        private DoctorEntity CurrentDoctor => _currentDoctor ?? (_currentDoctor = (DoctorEntity)App.AuthenticatedUser?.User ?? new DoctorEntity());

        public ObservableCollection<SimpleItemModel> Countries { get; set; } = new ObservableCollection<SimpleItemModel>();
        public ObservableCollection<SimpleItemModel> CountriesRegions { get; set; } = new ObservableCollection<SimpleItemModel>();
        public ObservableCollection<SimpleItemModel> Currencies { get; set; } = new ObservableCollection<SimpleItemModel>();
        public ObservableCollection<SimpleItemModelString> Specialties { get; set; } = new ObservableCollection<SimpleItemModelString>();

        /// <summary>
        /// The location values as loaded, to roll the pickers back when a change is refused.
        /// </summary>
        private SimpleItemModel LoadedCountry, LoadedCountryRegion, LoadedPriceCurrency;
        private int LoadedCountryId, LoadedRegionId;
        /// <summary>
        /// Nullable, so having no position differs from a real coordinate such as 0,0.
        /// </summary>
        private Position? _currentLocationToSave;

        public DoctorAccount()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, so returning from another page refreshes the fields.
            LoadView();
        }

        private async void EditEmailButton_Clicked(object sender, EventArgs e)
        {
            // Popped first, so the change-email page is pushed onto the stack this page has left.
            await Navigation.PopAsync();
            await App.AuthenticatedUser.GetUserHandler().GoToChangeEmailAsync(Navigation, EmailType.Main);
        }
    }
}
