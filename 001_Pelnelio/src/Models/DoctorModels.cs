/*
 * Data shapes for doctor search results, ratings, consultation options, care days and document
 * status, as the API sends them.
 */
using Pelnelio.Data.Doctor;

namespace Pelnelio.Models
{
    /// <summary>
    /// A doctor found by a search, with the texts the result rows show.
    /// </summary>
    public class DoctorResultItem
    {
        /// <summary>
        /// The other members hold display texts for the row; prices are strings here, while
        /// DoctorChatOptions holds them as decimals.
        /// </summary>
        public DoctorEntity Doctor { get; set; }
        public string Specialties { get; set; }
        public RatingModel Rating { get; set; }
        public string Price { get; set; }
        public string VirtualPrice { get; set; }
        public string ExternalChatPrice { get; set; }
        public string VirtualPriceShort { get; set; }
        public string ExternalChatPriceShort { get; set; }
        public string Email { get; set; }
    }

    public class RatingModel
    {
        /// <summary>
        /// ExactBalance is a double, and UserListItem.Rating is a double too.
        /// </summary>
        public double ExactBalance { get; set; }
        public int VotesCount { get; set; }
    }

    public class PhotoModel
    {
        public int Id { get; set; }
    }

    /// <summary>
    /// Flags are "Si" or "No"; the consultation types are the localized texts.
    /// </summary>
    public class DoctorChatOptions
    {
        /// <summary>
        /// Compared as strings, not booleans; see the summary above for the values they take.
        /// </summary>
        public string AdmiteCitaFisica { get; set; }
        public string AdmiteChatExterno { get; set; }
        public string AdmiteCitaVirtual { get; set; }
        public string AdmiteCitaFisicaConPayPal { get; set; }
        public decimal PrecioDeCitaFisica { get; set; }
        public decimal PrecioDeChat { get; set; }
        public decimal PrecioDeCitaVirtual { get; set; }
        public string TipoDeConsulta { get; set; }
        public string TipoDeConsultaCitaVirtual { get; set; }
    }

    public class DoctorMedicalCareDays
    {
        /// <summary>
        /// One string per day, named as the API names them.
        /// </summary>
        public string At_Lunes { get; set; }
        public string At_Martes { get; set; }
        public string At_Miercoles { get; set; }
        public string At_Jueves { get; set; }
        public string At_Viernes { get; set; }
        public string At_Sabado { get; set; }
        public string At_Domingo { get; set; }
    }

    public class DocumentStatusModel
    {
        public DocumentSide DocumentSide { get; set; }
        public DocumentStatus Status { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>
    /// Has no members.
    /// </summary>
    public class DoctorPaymentInformation
    {
    }
}
