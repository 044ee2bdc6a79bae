/*
 * Books an appointment with a doctor. The type may come with the page or is asked for when the
 * button is pressed; a modal picker then supplies the slot, and SlotChosenAsync works out the
 * payment type, page title and cancel warning from the type. The payment flow ends by calling
 * OnPaymentCompleted or OnPaymentCancelled, which navigate away.
 */
using System;
using System.Threading.Tasks;
using Pelnelio.Models;
using Pelnelio.ViewModels;
using Pelnelio.Views.Components;
using Pelnelio.Views.Helpers;
using Pelnelio.Languages;
using Xamarin.Forms;

namespace Pelnelio.Views.Appointment
{
    /// <summary>
    /// Books an appointment with a doctor: the type, the slot, then the payment page.
    /// </summary>
    public class NewAppointment : ContentPage
    {
        private readonly DoctorDetailModel _model;
        /// <summary>
        /// May start null; it is set at the first click and is not asked for again after that.
        /// </summary>
        private AppointmentType? _appointmentType;
        private readonly Label _typeLabel = new Label();
        private readonly Label _slotLabel = new Label();

        public NewAppointment(DoctorDetailModel model, AppointmentType? appointmentType)
        {
            _model = model;
            _appointmentType = appointmentType;
            Title = ResValues.ScheduleAppointment;
            var scheduleButton = new Button { Text = ResValues.ScheduleAppointment };
            scheduleButton.Clicked += ScheduleButton_Clicked;
            Content = new StackLayout
            {
                Padding = 10,
                Children = { new Label { Text = model?.Doctor?.FullName, FontAttributes = FontAttributes.Bold }, _typeLabel, _slotLabel, scheduleButton }
            };
            ShowAppointmentType();
        }

        /// <summary>
        /// Looks up the resource named after the enum value in the current culture; with no type
        /// yet, only the label prefix shows.
        /// </summary>
        private void ShowAppointmentType() =>
            _typeLabel.Text = ResValues.AppointmentType + ": " + (_appointmentType == null ? string.Empty : ResValues.ResourceManager.GetString(_appointmentType.ToString(), ResValues.Culture));

        private async void ScheduleButton_Clicked(object sender, EventArgs e)
        {
            // Asks only when no type is set; if the user gives none, the method stops before the
            // picker opens.
            _appointmentType ??= await App.AskForAppointmentTypeAsync(_model.Doctor);
            ShowAppointmentType();
            if (_appointmentType == null) return;
            await Navigation.PushModalAsync(new NavigationPage(new DateRangePicker(SlotChosenAsync, DateTime.Now)));
        }

        /// <summary>
        /// Takes the chosen slot and opens the payment page; the picker then closes.
        /// </summary>
        private async Task<bool> SlotChosenAsync(DateTime start, DateTime end)
        {
            // The start shows date and time, the end time only.
            _slotLabel.Text = ResValues.AddAppointmentDate + ": " + start.ToString("g") + " - " + end.ToString("t");
            var isExternalChat = _appointmentType == AppointmentType.ExternalChat;
            // Physical and ExternalChat map directly; any other type pays as a virtual
            // appointment.
            var paymentType = _appointmentType == AppointmentType.Physical ? PaymentType.PhysicalAppointment
                : isExternalChat ? PaymentType.ExternalChat : PaymentType.VirtualAppointment;
            var title = _appointmentType == AppointmentType.Physical ? ResValues.PhysicalAppointmentPaymentPageTitle
                : isExternalChat ? ResValues.ExternalChatAppointmentPaymentPageTitle : ResValues.VirtualAppointmentPaymentPageTitle;
            var cancelWarning = isExternalChat ? ResValues.ConfirmCloseExternalChatPaymentPage : ResValues.ConfirmCloseAppointmentPaymentPage;
            // Queued on the main thread so this callback returns true to the picker before the
            // payment page is pushed.
            Device.BeginInvokeOnMainThread(async () =>
                await this.GoToPaymentPageAsync(_model.Doctor, paymentType, title, cancelWarning, OnPaymentCompleted, OnPaymentCancelled));
            return await Task.FromResult(true);
        }

        private async void OnPaymentCompleted()
        {
            await DisplayAlert(ResValues.NewAppointmentDialogTitle, ResValues.NewAppointmentDialog_CreateSuccess, ResValues.ConfirmOK);
            // Returns to the start of the stack, leaving the booking and payment pages behind.
            await Navigation.PopToRootAsync();
        }

        private async void OnPaymentCancelled()
        {
            // Pops one page, then shows the cancellation message as a toast.
            await Navigation.PopAsync();
            DependencyService.Get<IToast>().Show(ResValues.Appointment_Cancel_From_Paypal);
        }
    }
}
