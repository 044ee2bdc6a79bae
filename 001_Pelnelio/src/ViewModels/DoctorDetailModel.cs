using Pelnelio.Data.Doctor;
using Pelnelio.Models;

namespace Pelnelio.ViewModels
{
    /// <summary>
    /// A doctor with the rating the detail page shows.
    /// </summary>
    public class DoctorDetailModel
    {
        public DoctorDetailModel(DoctorEntity doctor, RatingModel rating)
        {
            Doctor = doctor;
            Rating = rating ?? new RatingModel();
        }

        public DoctorDetailModel(DoctorEntity doctor) : this(doctor, null)
        {
        }

        public DoctorEntity Doctor { get; }
        public RatingModel Rating { get; set; }
    }
}
