/*
 * Checks rules of the app core that need no running phone. ApiClient.CheckResponseMessageAsync
 * turns a status and a body into a MethodResultException with a localized text. A stored
 * AuthenticatedUserModel has to survive a JSON round trip. UserService derives an age and a photo
 * URL from a user entity. Each test builds its input in memory and asserts on the returned value,
 * so the tests share nothing but the UserService.Instance singleton.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Pelnelio.API;
using Pelnelio.Content;
using Pelnelio.Data.Core;
using Pelnelio.Data.Doctor;
using Pelnelio.Data.Paciente;
using Pelnelio.Models;
using Pelnelio.Services.Users;
using Pelnelio.Languages;
using Xunit;

namespace Pelnelio.Tests
{
    public class CoreRulesTests
    {
        /// <summary>
        /// Wraps the status and body in a fresh HttpResponseMessage with a StringContent, so each
        /// case tests only the mapping. The call returns null when the response carries no error;
        /// otherwise it returns the exception whose Message and StatusCode the tests compare.
        /// </summary>
        private static Task<MethodResultException> CheckAsync(HttpStatusCode status, string body, bool isLoginOut = false) =>
            ApiClient.CheckResponseMessageAsync(new HttpResponseMessage(status) { Content = new StringContent(body) }, false, isLoginOut);

        [Fact]
        public async Task ErrorKeysAndStatusesBecomeTheirTexts()
        {
            // A 200 whose body is the plain value true is a success and yields no exception.
            Assert.Null(await CheckAsync(HttpStatusCode.OK, "true"));
            // A 200 status alone does not mean success: a JSON body with an error key still maps
            // to that key's resource text.
            Assert.Equal(ResValues.Error_UNKNOWN_CREDENTIALS, (await CheckAsync(HttpStatusCode.OK, "{\"error\":\"UNKNOWN_CREDENTIALS\"}")).Message);
            // On 400 the body is the bare key rather than JSON, and it still maps to its text.
            Assert.Equal(ResValues.Error_TAKE_A_APPOINTMENT_FOR_MORE_MESSAGES_TO_DOCTORS, (await CheckAsync(HttpStatusCode.BadRequest, "TAKE_A_APPOINTMENT_FOR_MORE_MESSAGES_TO_DOCTORS")).Message);
            // An empty 404 body keeps status code 404 and takes the not-found text; both are
            // compared in one tuple.
            var notFound = await CheckAsync(HttpStatusCode.NotFound, "");
            Assert.Equal((404, ResValues.Error_NotFound), (notFound.StatusCode, notFound.Message));
            // A body that names no known key falls back to the generic unknown-error text.
            Assert.Equal(ResValues.UnknownErrorMessage, (await CheckAsync(HttpStatusCode.InternalServerError, "boom")).Message);
            // While logging out, an expired session is only an error, with no second logout.
            Assert.Equal(ResValues.UnknownErrorMessage, (await CheckAsync(HttpStatusCode.Unauthorized, "SESSION_EXPIRED", true)).Message);
        }

        [Fact]
        public void StoredSessionComesBackAsDoctorOrPatient()
        {
            // One session of each concrete user type; only the patient sets UserType explicitly.
            var doctorSession = new AuthenticatedUserModel { User = new DoctorEntity { Id = 7, Prefijo = "Dr." }, Identity = "doc@example.com" };
            var patientSession = new AuthenticatedUserModel { User = new PacienteEntity { Id = 8, UserType = UserType.Paciente, Genero = "Femenino" }, Identity = "ana@example.com" };

            // Reading back through UserEntityBaseClassConverter must restore the concrete entity
            // type, not just the base type, so that Prefijo and Genero survive the round trip.
            var doctor = JsonConvert.DeserializeObject<AuthenticatedUserModel>(JsonConvert.SerializeObject(doctorSession), new UserEntityBaseClassConverter());
            var patient = JsonConvert.DeserializeObject<AuthenticatedUserModel>(JsonConvert.SerializeObject(patientSession), new UserEntityBaseClassConverter());

            Assert.Equal("Dr.", Assert.IsType<DoctorEntity>(doctor.User).Prefijo);
            Assert.Equal("doc@example.com", doctor.Identity);
            Assert.Equal("Femenino", Assert.IsType<PacienteEntity>(patient.User).Genero);
            // A null user is read back as null rather than as an empty entity.
            Assert.Null(JsonConvert.DeserializeObject<AuthenticatedUserModel>("{\"User\":null}", new UserEntityBaseClassConverter()).User);
        }

        [Fact]
        public void AgeIsWholeYearsAndUnknownWithoutABirthDate()
        {
            var service = UserService.Instance;
            Assert.Equal("N/A", service.GetAge(new PacienteEntity()));
            // DateTime.MinValue counts as no birth date, the same as an unset one.
            Assert.Equal("N/A", service.GetAge(new PacienteEntity { FechaNacimiento = DateTime.MinValue }));
            // 10000 days is about 27.4 years (10000 / 365.25), so whole years give 27. The date is
            // taken relative to now, so the expected value never drifts.
            Assert.Equal("27", service.GetAge(new PacienteEntity { FechaNacimiento = DateTime.Now.AddDays(-10000) }));
        }

        [Fact]
        public void PhotoUrlPrefersStoredPhotoThenGoogleThenDefault()
        {
            var service = UserService.Instance;
            // With both a stored photo id and a Google image set, the stored id wins.
            var doctor = new DoctorEntity { FotoUrl = "abc", ImgGoogle = "https://google.example/p.png" };
            // Doctor and patient ids go to different image pages, with different query parameters.
            Assert.EndsWith("imagendoctor.php?id=abc&cache=yes", service.GetPhotoUrl(doctor));
            Assert.EndsWith("imagenpaciente.php?Id=abc", service.GetPhotoUrl(new PacienteEntity { UserType = UserType.Paciente, FotoUrl = "abc" }));
            doctor.FotoUrl = null;
            // Without a stored id, the Google image URL is returned unchanged.
            Assert.Equal("https://google.example/p.png", service.GetPhotoUrl(doctor));
            doctor.ImgGoogle = null;
            // With neither set, each type gets its own default image, and a null user gets the
            // patient default.
            Assert.Equal(ContentReader.DoctorDefaultImage, service.GetPhotoUrl(doctor));
            Assert.Equal(ContentReader.PacienteDefaultImage, service.GetPhotoUrl(null));
        }
    }
}
