/*
 * Loads a doctor's weekly care days from the user service into seven day switches, keeps at least
 * one switch on, and saves the switch states back. If loading fails, the page shows an alert and
 * goes to the user's default page. After a successful save it clears cached pages, replaces the
 * app's main page and pops this page. All seven toggle handlers share one check that reads every
 * switch, so the rule holds whichever day changes.
 */
using System;
using Pelnelio.Data.Doctor;
using Pelnelio.Models;
using Pelnelio.Services.Users;
using Pelnelio.ViewModels;
using Pelnelio.Views.Appointment;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.Languages;

namespace Pelnelio.Views.Components
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AbsentDayAppointment : ContentPage
    {
        /// <summary>
        /// Set from the service result only when loading succeeds; saving builds a new object from
        /// the switches instead of reading this field.
        /// </summary>
        DoctorMedicalCareDays _medicalCareDays;
        /// <summary>
        /// Casts the signed-in user, so this page needs a doctor to be logged in; the cast throws
        /// for any other user type.
        /// </summary>
        public DoctorEntity Doctor { get => (DoctorEntity)App.AuthenticatedUser.User; }

        public AbsentDayAppointment()
        {
            InitializeComponent();
            // Started without being awaited, so the page can appear before the switches are filled
            // from the service.
            LoadMedicalCaredaysAsync();
        }

        async System.Threading.Tasks.Task LoadMedicalCaredaysAsync()
        {
            IsBusy = true;

            var options = await UserService.Instance.GetDoctorMedicalCareDaysAsync();

            if (options.Exception != null)
            {
                // The alert and navigation run on the UI thread. The early return leaves the
                // switches at their XAML defaults.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert(ResValues.ErrorLabel, ResValues.Error_CannotLoadAbsentdays, ResValues.ConfirmOK);
                    await App.AuthenticatedUser.GetUserHandler().GoToDefaultPageAsync(Navigation, false);
                });
                return;
            }

            _medicalCareDays = options.Result;

            // Each stored day field sets its paired switch. Setting IsToggled can raise the
            // Toggled handlers below, which run the at-least-one check.
            Enable_Monday.IsToggled = _medicalCareDays.At_Lunes.ToBool();
            Enable_Tuesday.IsToggled = _medicalCareDays.At_Martes.ToBool();
            Enable_Wednesday.IsToggled = _medicalCareDays.At_Miercoles.ToBool();
            Enable_Thursday.IsToggled = _medicalCareDays.At_Jueves.ToBool();
            Enable_Friday.IsToggled = _medicalCareDays.At_Viernes.ToBool();
            Enable_Saturday.IsToggled = _medicalCareDays.At_Sabado.ToBool();
            Enable_Sunday.IsToggled = _medicalCareDays.At_Domingo.ToBool();

            IsBusy = false;
        }

        bool ValidateSwitch(Switch _switch)
        {
            // Runs after a switch has already changed, so the rule is kept by undoing the change.
            // Example: only Friday is on and the user turns it off, leaving all seven off, so
            // Friday is set on again and an alert appears. That reset raises Toggled once more,
            // and the check then passes because Friday is on.
            if (!Enable_Monday.IsToggled &&
                !Enable_Tuesday.IsToggled &&
                !Enable_Wednesday.IsToggled &&
                !Enable_Thursday.IsToggled &&
                !Enable_Friday.IsToggled &&
                !Enable_Saturday.IsToggled &&
                !Enable_Sunday.IsToggled)
            {
                _switch.IsToggled = true;
                // Not awaited, so the method returns false while the alert is still open.
                DisplayAlert(ResValues.InformationLabel, ResValues.Error_DisabledSwitch, ResValues.ConfirmOK);
                return false;
            }
            return true;
        }

        async void SaveMedicalCareDaysAsync(object sender, EventArgs e)
        {
            // bool.ToString gives "True" or "False", so each day is sent as that text.
            DoctorMedicalCareDays medicalCareDays = new DoctorMedicalCareDays
            {
                At_Lunes = Enable_Monday.IsToggled.ToString(),
                At_Martes = Enable_Tuesday.IsToggled.ToString(),
                At_Miercoles = Enable_Wednesday.IsToggled.ToString(),
                At_Jueves = Enable_Thursday.IsToggled.ToString(),
                At_Viernes = Enable_Friday.IsToggled.ToString(),
                At_Sabado = Enable_Saturday.IsToggled.ToString(),
                At_Domingo = Enable_Sunday.IsToggled.ToString()
            };

            var result = await UserService.Instance.UpdateMedicalCareDayAsync(medicalCareDays);
            if (result.Exception != null)
            {
                await DisplayAlert(ResValues.ErrorLabel, ResValues.Error_CannotUpdateAbsentdays, ResValues.ConfirmOK);
            }
            else
            {
                await DisplayAlert(ResValues.UpdateAccount_Title, ResValues.UpdateAccount_SuccessMessage, ResValues.ConfirmOK);
                // Cached pages are cleared before the main page is replaced.
                App.AuthenticatedUser.GetUserHandler().ClearPagesCache();

                //Here we move them into their default nav stack.
                Application.Current.MainPage = new NewAppointment(new DoctorDetailModel(Doctor), AppointmentType.Physical);
                Application.Current.MainPage = new MainPage();

                await Navigation.PopAsync();
            }
            // Posted to the UI thread, and reached after both a failed and a successful update.
            Device.BeginInvokeOnMainThread(() => { IsBusy = false; });
        }

        /// <summary>
        /// Each handler passes its own switch, so the check turns back on the switch the user just
        /// turned off.
        /// </summary>
        private void Enable_Monday_Toggled(object sender, ToggledEventArgs e)
        {
            ValidateSwitch(Enable_Monday);
        }

        private void Enable_Tuesday_Toggled(object sender, ToggledEventArgs e)
        {
            ValidateSwitch(Enable_Tuesday);
        }

        private void Enable_Wednesday_Toggled(object sender, ToggledEventArgs e)
        {
            ValidateSwitch(Enable_Wednesday);
        }

        private void Enable_Thursday_Toggled(object sender, ToggledEventArgs e)
        {
            ValidateSwitch(Enable_Thursday);
        }

        private void Enable_Friday_Toggled(object sender, ToggledEventArgs e)
        {
            ValidateSwitch(Enable_Friday);
        }

        private void Enable_Saturday_Toggled(object sender, ToggledEventArgs e)
        {
            ValidateSwitch(Enable_Saturday);
        }

        private void Enable_Sunday_Toggled(object sender, ToggledEventArgs e)
        {
            ValidateSwitch(Enable_Sunday);
        }

        void FontIconToolbarItem_Clicked(System.Object sender, System.EventArgs e)
        {
        }
    }
}
