using System;
using Pelnelio.Data.Core;

namespace Pelnelio.Models
{
    /// <summary>
    /// One message of a chat between a doctor and a patient.
    /// </summary>
    public class ChatMessageModel
    {
        public int Id { get; set; }
        public int Fk_Id_Doctor { get; set; }
        public int Fk_Id_Paciente { get; set; }
        public string Message { get; set; }
        public UserType SenderType { get; set; }
        public DateTime SendDate { get; set; }
        public MessageStatus RecipientStatus { get; set; }
        public ChatType ChatType { get; set; }
    }
}
