/*
 * Shows a doctor's photo, name, specialities and rating, then the priced appointment kinds,
 * address and descriptions, skipping any line whose value is blank. Users who are not doctors also
 * get a booking button. The rating comes from the model passed in; when it has no votes,
 * OnAppearing fetches it from UserService, stores it back into the model, redraws the label and
 * clears IsBusy. Booking uses the appointment type given to the constructor, or asks for one, and
 * pushes NewAppointment with the same model.
 */
using System.Globalization;
using Pelnelio.Models;
using Pelnelio.Services.Users;
using Pelnelio.ViewModels;
using Pelnelio.Views.Appointment;
using Pelnelio.Languages;
using Xamarin.Forms;

namespace Pelnelio.Views.Doctor
{
    /// <summary>
    /// A doctor's data, and for patients the way to book an appointment.
    /// </summary>
    public class DoctorDetail : ContentPage
    {
        /// <summary>
        /// Null means the appointment type is asked for when booking.
        /// </summary>
        private readonly AppointmentType? _appointmentType;
        private readonly DoctorDetailModel _model;
        /// <summary>
        /// Kept as a field so ShowRating can rewrite it after the async load.
        /// </summary>
        private readonly Label _ratingLabel = new Label();

        public DoctorDetail(AppointmentType? appointmentType, DoctorDetailModel model)
        {
            _appointmentType = appointmentType;
            _model = model;
            var doctor = model.Doctor;
            Title = doctor.FullName;
            var layout = new StackLayout { Padding = 10 };
            layout.Children.Add(new Image { Source = UserService.Instance.GetCachedPhoto(doctor, false), HeightRequest = 120 });
            layout.Children.Add(new Label { Text = doctor.FullName, FontAttributes = FontAttributes.Bold });
            layout.Children.Add(new Label { Text = doctor.Specialities });
            ShowRating(model.Rating);
            layout.Children.Add(_ratingLabel);
            // When the doctor does not accept that kind the value is null and AddLine drops the
            // line; a cost of 500 with currency MXN becomes "500 MXN".
            AddLine(layout, ResValues.Physical, doctor.AceptaCitaFisica ? doctor.Costo + " " + doctor.Divisa : null);
            AddLine(layout, ResValues.Virtual, doctor.AceptaCitaVirtual ? doctor.PrecioDeCita + " " + doctor.Divisa : null);
            AddLine(layout, ResValues.ExternalChatPrice, doctor.AceptaChatExterno ? doctor.PrecioDeChat + " " + doctor.Divisa : null);
            AddLine(layout, ResValues.ConsultingRoom_Name, doctor.NombreConsultorio);
            // Null parts join as empty strings, and Trim turns an all-empty address into "", so
            // the line is skipped.
            AddLine(layout, ResValues.Address, string.Join(" ", doctor.Calle, doctor.NumeroExterior, doctor.CiudadCapitalDelegacion, doctor.Pais).Trim());
            AddLine(layout, ResValues.MedicalServiceDescription, doctor.DescripcionAtencionMedica);
            AddLine(layout, ResValues.AccountCreation_OutstandingExperience, doctor.ExperenciaDestacada);
            // A missing user makes the comparison null rather than false, so no button is added.
            if (App.AuthenticatedUser?.User?.IsDoctor() == false)
            {
                var bookButton = new Button { Text = ResValues.ScheduleAppointment };
                bookButton.Clicked += BookButton_Clicked;
                layout.Children.Add(bookButton);
            }
            Content = new ScrollView { Content = layout };
        }

        /// <summary>
        /// Runs the fetch on every appearance while the vote count stays zero, e.g. after a failed
        /// fetch or for a doctor with no votes.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Opened without the doctor's rating (from a message, say), the page loads it into the
            // model once shown, after its opener has set IsBusy.
            if (_model.Rating.VotesCount == 0) LoadRatingAsync(_model.Doctor.Id);
        }

        /// <summary>
        /// Vote count goes through the resource format; the balance keeps at most one decimal in
        /// the current culture, so 4.0 shows "4" and 3.67 shows "3.7".
        /// </summary>
        private void ShowRating(RatingModel rating) =>
            _ratingLabel.Text = string.Format(ResValues.RatingTotalVotesFormat, rating.VotesCount) + " " + rating.ExactBalance.ToString("0.#", CultureInfo.CurrentCulture);

        /// <summary>
        /// Only a result with no Exception and a non-null Result replaces the rating; IsBusy is
        /// cleared either way once the await returns.
        /// </summary>
        private async void LoadRatingAsync(int doctorId)
        {
            var rating = await UserService.Instance.GetDoctorRatingAsync(doctorId);
            // Storing into the model lets a later OnAppearing skip the fetch when the new count is
            // above zero.
            if (rating.Exception == null && rating.Result != null) ShowRating(_model.Rating = rating.Result);
            IsBusy = false;
        }

        private static void AddLine(StackLayout layout, string label, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                layout.Children.Add(new Label { Text = label + ": " + value });
        }

        private async void BookButton_Clicked(object sender, System.EventArgs e)
        {
            // A type given at construction skips the question; a null answer cancels booking.
            var appointmentType = _appointmentType ?? await App.AskForAppointmentTypeAsync(_model.Doctor);
            if (appointmentType != null)
                await Navigation.PushAsync(new NewAppointment(_model, appointmentType));
        }
    }
}
