using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Pelnelio.Views.Doctor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DoctorAccount : ContentPage
    {
        public DoctorAccount()
        {
            // Builds the compiled XAML layout; named controls exist only afterwards.
            InitializeComponent();
        }
    }
}
