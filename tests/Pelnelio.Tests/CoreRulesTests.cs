using System;
using Newtonsoft.Json;
using Pelnelio.Content;
using Pelnelio.Data.Core;
using Pelnelio.Data.Doctor;
using Pelnelio.Data.Paciente;
using Pelnelio.Models;
using Pelnelio.Services.Users;
using Xunit;

namespace Pelnelio.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void StoredSessionComesBackAsDoctorOrPatient()
        {
            var doctorSession = new AuthenticatedUserModel { User = new DoctorEntity { Id = 7, Prefijo = "Dr." }, Identity = "doc@example.com" };
            var patientSession = new AuthenticatedUserModel { User = new PacienteEntity { Id = 8, UserType = UserType.Paciente, Genero = "Femenino" }, Identity = "ana@example.com" };

            var doctor = JsonConvert.DeserializeObject<AuthenticatedUserModel>(JsonConvert.SerializeObject(doctorSession), new UserEntityBaseClassConverter());
            var patient = JsonConvert.DeserializeObject<AuthenticatedUserModel>(JsonConvert.SerializeObject(patientSession), new UserEntityBaseClassConverter());

            Assert.Equal("Dr.", Assert.IsType<DoctorEntity>(doctor.User).Prefijo);
            Assert.Equal("doc@example.com", doctor.Identity);
            Assert.Equal("Femenino", Assert.IsType<PacienteEntity>(patient.User).Genero);
            Assert.Null(JsonConvert.DeserializeObject<AuthenticatedUserModel>("{\"User\":null}", new UserEntityBaseClassConverter()).User);
        }

        [Fact]
        public void AgeIsWholeYearsAndUnknownWithoutABirthDate()
        {
            var service = UserService.Instance;
            Assert.Equal("N/A", service.GetDateOfBirth(new PacienteEntity()));
            Assert.Equal("N/A", service.GetDateOfBirth(new PacienteEntity { FechaNacimiento = DateTime.MinValue }));
            Assert.Equal("27", service.GetDateOfBirth(new PacienteEntity { FechaNacimiento = DateTime.Now.AddDays(-10000) }));
        }

        [Fact]
        public void PhotoUrlPrefersStoredPhotoThenGoogleThenDefault()
        {
            var service = UserService.Instance;
            var doctor = new DoctorEntity { FotoUrl = "abc", ImgGoogle = "https://google.example/p.png" };
            Assert.EndsWith("imagendoctor.php?id=abc&cache=yes", service.GetPhotoUrl(doctor));
            Assert.EndsWith("imagenpaciente.php?Id=abc", service.GetPhotoUrl(new PacienteEntity { UserType = UserType.Paciente, FotoUrl = "abc" }));
            doctor.FotoUrl = null;
            Assert.Equal("https://google.example/p.png", service.GetPhotoUrl(doctor));
            doctor.ImgGoogle = null;
            Assert.Equal(ContentReader.DoctorDefaultImage, service.GetPhotoUrl(doctor));
            Assert.Equal(ContentReader.PacienteDefaultImage, service.GetPhotoUrl(null));
        }
    }
}
