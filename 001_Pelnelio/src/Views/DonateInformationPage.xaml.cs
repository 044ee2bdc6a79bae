/*
 * Page that binds to itself and shows a busy state until it appears. Its donate button hands off
 * to the authenticated user's handler, with IsBusy raised while that call runs.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Pelnelio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DonateInformationPage : ContentPage
    {
        #region Constructor

        public DonateInformationPage()
        {
            // Binding to the page itself lets the XAML bind directly to page properties such as
            // IsBusy.
            BindingContext = this;

            InitializeComponent();

            // Stays busy until LoadAsync, started from OnAppearing, clears it.
            IsBusy = true;
        }

        #endregion

        #region UI

        protected override void OnAppearing()
        {
            base.OnAppearing();
            LoadAsync();
        }

        #endregion

        #region Methods

        private async Task LoadAsync()
        {

            IsBusy = false;
        }

        private async Task DonateAsync()
        {
            // Passes this page to the handler so that it can navigate from here.
            await App.AuthenticatedUser.GetUserHandler().GoToDonateAsync(this);
        }
        #endregion


        #region Handlers

        private async void DonateButton_Clicked(object sender, EventArgs e)
        {
            IsBusy = true;
            await DonateAsync();
            IsBusy = false;
        }
        #endregion
    }
}
