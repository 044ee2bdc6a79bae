using System;

namespace Pelnelio.Models
{
    /// <summary>
    /// The newest Android version code and the oldest one still allowed.
    /// </summary>
    public class AppVersions
    {
        public long Android { get; set; }
        public long MinAndroid { get; set; }
    }

    /// <summary>
    /// What the user answered when asked to rate the app.
    /// </summary>
    public class AppReviewChoice
    {
        public enum ReviewChoice { Rated, Later, Never }

        public ReviewChoice Choice { get; set; }
        public DateTime Date { get; set; }
        public int ProposalCount { get; set; }
    }

    public class PersonaModel
    {
    }

    public class DoctorModel
    {
        public string Cedula { get; set; }
    }

    public class PacienteModel
    {
        public string Cedula { get; set; }
    }

    public class AppointmentModel
    {
    }

    public class PromotionModel
    {
    }
}
