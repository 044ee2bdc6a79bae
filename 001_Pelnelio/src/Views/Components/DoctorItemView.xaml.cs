/*
 * Shows a doctor list item. Only when the current page is a SearchDoctors page with
 * ShowInformationButton set can a button or a photo tap open the doctor's detail page. Both go
 * through one shared async helper that marks both pages busy during navigation.
 */
using Pelnelio.Models;
using Pelnelio.ViewModels;
using Pelnelio.Views.Components;
using Pelnelio.Views.Doctor;
using System;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Markup;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Pelnelio.Views.Components
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DoctorItemView : Grid
    {
        public DoctorItemView()
        {
            InitializeComponent();
            // Any other current page, or none, gives false and hides the button.
            ShowDoctorPage.IsVisible = (App.GetCurrentPage() as SearchDoctors)?.ShowInformationButton ?? false;

            if (ShowDoctorPage.IsVisible)
            {
                PhotoImage.GestureRecognizers.Clear();
                PhotoImage.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => ShowDoctorDetailPageAsync()) });
            }

            // Without the button, the inner grid spans both columns to fill its space.
            grid.ColumnSpan(ShowDoctorPage.IsVisible ? 1 : 2);
        }

        private async void ShowDoctorPage_Clicked(object sender, EventArgs e)
        {
            await ShowDoctorDetailPageAsync();
        }

        private async Task ShowDoctorDetailPageAsync()
        {
            Page currentPage = App.GetCurrentPage();
            currentPage.IsBusy = true;

            // The BindingContext must be a UserListItem, or this cast throws.
            var item = (UserListItem)BindingContext;
            DoctorDetail doctorDetailPage = new DoctorDetail(null, new DoctorDetailModel(item.DoctorResultItem.Doctor, item.DoctorResultItem.Rating)) { IsBusy = true };

            await App.RootPage.Detail.Navigation.PushAsync(doctorDetailPage);
            
            currentPage.IsBusy = false;
            doctorDetailPage.IsBusy = false;
        }
    }
}
