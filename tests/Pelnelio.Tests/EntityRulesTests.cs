/*
 * Checks the role, gender and licence rules of the doctor and patient entities in memory, with no
 * phone or server.
 */
using Pelnelio.Data.Core;
using Pelnelio.Data.Doctor;
using Pelnelio.Data.Paciente;
using Xunit;

namespace Pelnelio.Tests
{
    public class EntityRulesTests
    {
        [Fact]
        public void RoleGenderAndLicenceFollowTheEntityRules()
        {
            var doctor = new DoctorEntity { Prefijo = "Dra." };
            var patient = new PacienteEntity { UserType = UserType.Paciente, Genero = "Masculino" };

            Assert.True(doctor.IsDoctor());
            Assert.False(patient.IsDoctor());
            // A doctor's gender follows the prefix: Dra. is not male and Dr. is.
            Assert.False(doctor.IsMale());
            doctor.Prefijo = "Dr.";
            Assert.True(doctor.IsMale());
            Assert.True(patient.IsMale());
            // A patient's gender compares the exact text, so a lowercase value is not male.
            patient.Genero = "masculino";
            Assert.False(patient.IsMale());

            // No licence value and an empty one both read as not verified, while Pendiente reads
            // as verified.
            Assert.False(doctor.IsCedulaVerificada);
            doctor.CedulaVerificada = "";
            Assert.False(doctor.IsCedulaVerificada);
            doctor.CedulaVerificada = "Pendiente";
            Assert.True(doctor.IsCedulaVerificada);
        }
    }
}
