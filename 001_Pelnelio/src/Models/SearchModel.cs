/*
 * Carries the criteria of a doctor search, including the mode and optional appointment type from
 * SearchDoctors.
 */
using Pelnelio.Views;

namespace Pelnelio.Models
{
    /// <summary>
    /// Search criteria; the empty ones do not filter.
    /// </summary>
    public class SearchModel
    {
        /// <summary>
        /// The same mode enum that PacienteHandler uses to open the MyDoctors page.
        /// </summary>
        public SearchDoctors.SearchMode SearchMode { get; set; }
        public SearchDoctors.SearchAppointmentType? AppointmentType { get; set; }
        public string Speciality { get; set; }
        public int Country { get; set; }
        public int Region { get; set; }
        public string City { get; set; }
        public string FirstName { get; set; }
        public string LastName1 { get; set; }
        public string LastName2 { get; set; }
        /// <summary>
        /// Nullable so a missing bound stays apart from a bound of zero.
        /// </summary>
        public decimal? MinPrice { get; set; }
        public decimal? MaxPrice { get; set; }
    }
}
