using System;
using Pelnelio.Languages;

namespace Pelnelio.Models
{
    /// <summary>
    /// An inbox message; Type is relative to the reader (Sent or Received).
    /// </summary>
    public class MessageModel
    {
        public int Id { get; set; }
        public MessageType Type { get; set; }
        public string Message { get; set; }
        public string Sender { get; set; }
        public string Recipient { get; set; }
        public string Email { get; set; }
        public DateTime Date { get; set; }
        public int Fk_Id_Doctor { get; set; }
        public int Fk_Id_Paciente { get; set; }
        public bool CuentaActivada { get; set; }
        public bool AllowNewAppointment { get; set; }

        public string DisplayDate => Date.ToString("g");

        private static bool ReaderIsDoctor => App.AuthenticatedUser?.User?.IsDoctor() == true;

        /// <summary>The role of the other side of the conversation.</summary>
        public string RecipientTypeToDisplay => ReaderIsDoctor ? ResValues.Paciente : ResValues.Doctor;

        /// <summary>The other side: the API's Recipient of a received message, its Sender of a sent one.</summary>
        public string RecipientToDisplay => Type == MessageType.Received ? Recipient : Sender;

        public bool ShowDoctorPageButton => !ReaderIsDoctor;

        public bool DisplayNewAppointmentButton => !ReaderIsDoctor;

        public string NewAppointmentButtonColor => AllowNewAppointment ? AppColors.SuccessColor.ToHex() : AppColors.DisabledColor.ToHex();

        /// <summary>Only received messages are answered.</summary>
        public bool AllowAnswer => Type == MessageType.Received;
    }
}
