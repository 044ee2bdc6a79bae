/*
 * Holds the signed-in user's account record, role models and token. It does not store the
 * appointment, message and promotion lists; it reads them from shared handlers. Which role model
 * is set decides the handler that GetUserHandler returns, and the Identity text used in analytics.
 * SetProperty and RaisePropertyChanged provide change notification for bound views.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Pelnelio.Data.Core;

namespace Pelnelio.Models
{
    public class AuthenticatedUserModel : INotifyPropertyChanged
    {
        public UserEntityBase User { get; set; }
        public int UserId { get; set; }
        public UserType UserType { get; set; }
        public PersonaModel Persona { get; set; }
        public DoctorModel Doctor { get; set; }
        public PacienteModel Paciente { get; set; }
        public string Token { get; set; }

        private string _identity;

        /// <summary>
        /// The login e-mail. Without one, Paciente or Doctor must be set, or reading Identity
        /// throws; a patient takes priority if both are set, e.g. "Paciente(123)".
        /// </summary>
        public string Identity { get => _identity ?? (Paciente != null
            ? "Paciente(" + Paciente.Cedula + ")"
            : "Doctor(" + Doctor.Cedula + ")"); set => _identity = value; }

        /// <summary>
        /// These are public fields rather than properties, so assigning them never raises
        /// PropertyChanged.
        /// </summary>
        public bool CanDoAction = true;
        public DateTime? ReminderModalLastDatetime;

        /// <summary>
        /// Each list getter reads a static member of its handler on every access, so the data is
        /// not held by this instance and all instances see the same lists.
        /// </summary>
        public IReadOnlyList<AppointmentModel> Appointments { get { return AppointmentsHandler.Appointments; } }
        public IReadOnlyList<AppointmentModel> AppointmentsActive { get { return AppointmentsHandler.AppointmentsActive; } }
        public IReadOnlyList<AppointmentModel> AppointmentsCompleted { get { return AppointmentsHandler.AppointmentsCompleted; } }
        public IReadOnlyList<MessageModel> Messages { get { return MessagesHandler.Messages; } }
        public IReadOnlyList<MessageModel> MessagesStarred { get { return MessagesHandler.MessagesStarred; } }
        public IReadOnlyList<PromotionModel> Promotions { get { return PromotionsPagesHandler.Promotions; } }

        /// <summary>
        /// The patient is checked before the doctor, the same priority Identity uses. Returns null
        /// when neither role model is set, so callers reach the handler with ?. as LoginPage does.
        /// </summary>
        public IUserHandler GetUserHandler()
        {
            if (Paciente != null)
                return Handlers.PacienteHandler.Instance;
            if (Doctor != null)
                return Handlers.DoctorHandler.Instance;
            return null;
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Uses the default equality comparer, so an equal value returns false with no event.
        /// Otherwise the value is stored, onChanged runs, and then the event is raised with the
        /// caller's member name.
        /// </summary>
        public bool SetProperty<T>(ref T backingStore, T value,
            [CallerMemberName] string propertyName = "",
            Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            RaisePropertyChanged(propertyName);

            return true;
        }

        public void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(
                this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
