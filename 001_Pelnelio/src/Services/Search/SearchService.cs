/*
 * Searches doctors and patients by POSTing a SearchModel with paging in the query string. It also
 * fetches, by GET, the doctor list for a patient and the patient list for a doctor. Doctor results
 * deserialize into DoctorResultItem and patient results into PacienteEntity, each wrapped in
 * MethodResult by ApiClient.
 */
using Pelnelio.API;
using Pelnelio.Data.Paciente;
using Pelnelio.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Pelnelio.Services.Search
{
    public class SearchService : ServiceBase<SearchService>
    {
        private static readonly string SearchController = "Busqueda/SearchController.php?ActionName=";
        /// <summary>
        /// Placeholders are skip then take, while the search methods receive take before skip, so
        /// their string.Format calls swap them back into this order.
        /// </summary>
        private static readonly string SearchDoctorUrlFormat = SearchController + "searchDoctor&skip={0}&take={1}";
        private static readonly string SearchPatientUrlFormat = SearchController + "searchPaciente&skip={0}&take={1}";

        private static readonly string DoctorController = "Doctor/DoctorController.php?ActionName=";
        /// <summary>
        /// string.Format renders a bool as "True" or "False", so the URL carries onlyLastMonth=True
        /// or onlyLastMonth=False.
        /// </summary>
        private static readonly string DoctorsForPatientUrlFormat = DoctorController + "doctorsForPatient&onlyLastMonth={0}";

        private static readonly string PacienteController = "Paciente/PacienteController.php?ActionName=";
        /// <summary>
        /// Has no placeholders and is used unformatted.
        /// </summary>
        private static readonly string PatientsForDoctorUrlFormat = PacienteController + "getPatientsForDoctor";

        public async Task<MethodResult<IEnumerable<DoctorResultItem>>> SearchDoctorsAsync(SearchModel searchDoctorModel, int take, int skip)
        {
            string searchUrl = string.Format(SearchDoctorUrlFormat, skip, take);
            // The first type argument is the response type and the second the request body, so
            // searchDoctorModel is sent as the body and the reply is read as doctor items.
            return await ApiClient.Instance.PostAsync<IEnumerable<DoctorResultItem>, SearchModel>(searchUrl, searchDoctorModel);
        }

        public async Task<MethodResult<IEnumerable<PacienteEntity>>> SearchPatientsAsync(SearchModel searchPatientModel, int take, int skip)
        {
            string searchUrl = string.Format(SearchPatientUrlFormat, skip, take);
            // Same shape as the doctor search, with the reply read as PacienteEntity items.
            return await ApiClient.Instance.PostAsync<IEnumerable<PacienteEntity>, SearchModel>(searchUrl, searchPatientModel);
        }

        public async Task<MethodResult<IEnumerable<DoctorResultItem>>> GetDoctorsForPatientAsync(bool onlyLastMonth)
        {
            return await ApiClient.Instance.GetAsync<IEnumerable<DoctorResultItem>>(string.Format(DoctorsForPatientUrlFormat, onlyLastMonth), false);
        }

        public async Task<MethodResult<IEnumerable<PacienteEntity>>> GetPatientsForDoctorAsync()
        {
            return await ApiClient.Instance.GetAsync<IEnumerable<PacienteEntity>>(PatientsForDoctorUrlFormat, false);
        }
    }
}
